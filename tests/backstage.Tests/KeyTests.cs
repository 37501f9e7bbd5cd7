/*
 * Drives the key pages through signed-in clients from the shared backstage fixture and checks both
 * the JSON results and the rendered ListKeys page. Each test signs in on its own and creates what
 * it needs under a name from Unique. It then finds rows again by matching that name in the list
 * HTML. CreateKey is the shared setup: it creates a key and returns the same admin client together
 * with the key id read back from the list.
 */
using Microsoft.AspNetCore.Mvc.Testing;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;
using static backstage.Tests.BackstageFixture;

namespace backstage.Tests
{
    /// <summary>
    /// Encryption keys.
    /// </summary>
    [Collection("backstage")]
    public class KeyTests
    {
        private readonly BackstageFixture _fixture;

        public KeyTests(BackstageFixture fixture) => _fixture = fixture;

        /// <summary>
        /// Returns the admin client as well as the id, so the caller keeps using the session that
        /// created the key.
        /// </summary>
        private async Task<(HttpClient, int)> CreateKey(string name)
        {
            HttpClient admin = await _fixture.SignIn();
            // Only key_name is sent here, without the key1 and key2 parts that the image test
            // posts.
            await PostResult(admin, "/Key/CreateKey", ("key_name", name));
            // The id is captured from the table cell just before the name input. Because the name
            // goes into the pattern unescaped, it must not contain regex metacharacters.
            return (admin, Id(await Page(admin, "/Key/ListKeys"), $"<td>(\\d+)</td>\\s*<td><input id=\"name\\d+\" value=\"{name}\" />"));
        }

        [Fact]
        public async Task CreateKeySavesBothImagesAndListsTheKey()
        {
            HttpClient admin = await _fixture.SignIn();
            string name = Unique("key");
            var result = await PostResult(admin, "/Key/CreateKey", ("key_name", name), ("key1", "part-one"), ("key2", "part-two"));
            Assert.Equal("新增鑰匙成功", result.GetProperty("message").GetString());

            // The data array is expected to hold one image path for each of the two parts sent.
            string[] paths = result.GetProperty("data").EnumerateArray().Select(p => p.GetString()).ToArray();
            Assert.Equal(2, paths.Length);
            // A fresh client that has not signed in and does not follow redirects, so a protected
            // path shows up as a bare 302.
            var anonymous = _fixture.App.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
            foreach (string path in paths)
            {
                Assert.Equal(HttpStatusCode.Redirect, (await anonymous.GetAsync(path)).StatusCode);
                byte[] image = await admin.GetByteArrayAsync(path);
                // The first four bytes are the start of the PNG signature, which shows that the
                // path serves a PNG image.
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, image.Take(4));
                // Fetching the same path a second time gives 404, so each image can be downloaded
                // only once.
                Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync(path)).StatusCode);
            }
            Assert.Contains($"value=\"{name}\"", await Page(admin, "/Key/ListKeys"));
        }

        [Fact]
        public async Task KeyIsRenamedAndSetActive()
        {
            var (admin, id) = await CreateKey(Unique("key"));
            string renamed = Unique("renamed");

            var result = await PostResult(admin, "/Key/EditKey", ("keyId", id.ToString()), ("name", renamed), ("active", "1"));
            Assert.Equal("編輯鑰匙成功", result.GetProperty("message").GetString());
            // The lazy match spans from the renamed input to the first selected option with value
            // 1 and the label Primary after it. This checks that active 1 took effect.
            Assert.Matches($"value=\"{renamed}\" />\\s*</td>(.|\\s)*?<option value=\"1\" selected=\"selected\">Primary", await Page(admin, "/Key/ListKeys"));
        }

        [Fact]
        public async Task KeyIsDeleted()
        {
            string name = Unique("key");
            var (admin, id) = await CreateKey(name);

            var result = await PostResult(admin, "/Key/DeleteKey", ("keyId", id.ToString()));
            Assert.Equal("鑰匙刪除成功", result.GetProperty("message").GetString());
            Assert.DoesNotContain(name, await Page(admin, "/Key/ListKeys"));
            // Deleting the same id again is refused with the backend's message rather than
            // succeeding twice.
            result = await PostResult(admin, "/Key/DeleteKey", ("keyId", id.ToString()));
            Assert.Equal("key does not exist", result.GetProperty("message").GetString());
        }

        [Fact]
        public async Task EmptyKeyNameIsRefused()
        {
            HttpClient admin = await _fixture.SignIn();
            var result = await PostResult(admin, "/Key/CreateKey", ("key_name", ""));
            // An empty name fails with isSuccess false, not with an HTTP error.
            Assert.False(result.GetProperty("isSuccess").GetBoolean());
            Assert.Equal("鑰匙名稱不得為空", result.GetProperty("message").GetString());
        }
    }
}
