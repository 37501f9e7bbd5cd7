/*
 * Covers sign-in, sign-out, the dashboard counts, the language switch, the token endpoint, the
 * error page and the GenerateQueryString extension. Login returns both the client and the raw
 * response, so a test can inspect a redirect Location or the re-rendered login form. SignIn
 * returns only the ready client. The token test posts straight to the fixture's StubUrl, and the
 * query-string test calls the extension with no HTTP at all.
 */
using ExtensionMethods;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;
using static backstage.Tests.BackstageFixture;

namespace backstage.Tests
{
    /// <summary>
    /// Sign-in, sign-out, dashboard, language, token, error page, query strings.
    /// </summary>
    [Collection("backstage")]
    public class SignInTests
    {
        private readonly BackstageFixture _fixture;

        public SignInTests(BackstageFixture fixture) => _fixture = fixture;

        /// <summary>
        /// Reads the number in the elements with the ids departmentCount, vaultCount and
        /// totalEntry, in that order. If an id is missing, the group is empty and int.Parse throws
        /// a FormatException.
        /// </summary>
        private static int[] Counts(string dashboard) => new[] { "departmentCount", "vaultCount", "totalEntry" }
            .Select(id => int.Parse(Regex.Match(dashboard, $"id=\"{id}\">(\\d+)<").Groups[1].Value)).ToArray();

        [Fact]
        public async Task AdminSignInReachesDashboardWithCounts()
        {
            var (client, response) = await _fixture.Login("theone", TokenVaultStub.Store.SeedPassword);
            Assert.Equal("/", response.Headers.Location.OriginalString);
            // The counts are compared before and after rather than as absolute values, because the
            // fixture is shared and other tests' data is already present.
            int[] before = Counts(await Page(client, "/Home/Index"));

            var (merchant, vault) = await _fixture.CreateVault(client);
            await _fixture.CreateField(client, merchant, vault, "card");
            await _fixture.CreateField(client, merchant, vault, "phone");

            // One CreateVault adds a department and a vault, and the two fields add two entries.
            // For example, 3, 4, 10 before becomes 4, 5, 12 after.
            Assert.Equal(new[] { before[0] + 1, before[1] + 1, before[2] + 2 }, Counts(await Page(client, "/Home/Index")));
        }

        [Fact]
        public async Task EmptyFieldsAreRefused()
        {
            var (_, response) = await _fixture.Login("", "");
            string page = await Text(response);
            Assert.Contains("帳號不得空白", page);
            Assert.Contains("密碼不得空白", page);
        }

        [Fact]
        public async Task WrongPasswordShowsBackendMessage()
        {
            var (client, response) = await _fixture.Login("theone", "wrong");
            Assert.Contains("wrong username or password", await Text(response));
            // A failed login leaves no session, so the dashboard still redirects away.
            Assert.Equal(HttpStatusCode.Redirect, (await client.GetAsync("/Home/Index")).StatusCode);
        }

        [Fact]
        public async Task SignOutEndsTheSession()
        {
            HttpClient client = await _fixture.SignIn();
            var response = await client.GetAsync("/User/Logout");
            Assert.Equal("/User/Login", response.Headers.Location.OriginalString);
            response = await client.GetAsync("/Home/Index");
            // Logout redirects to a relative path, while the later protected page redirects to an
            // absolute login URL. StartsWith allows anything appended after that path.
            Assert.StartsWith("http://localhost/User/Login", response.Headers.Location.OriginalString);
        }

        [Fact]
        public async Task LanguageSwitchTurnsMessagesToEnglish()
        {
            HttpClient client = await _fixture.SignIn();
            var response = await client.GetAsync("/Home/ChangeLanguage?lang=en-US&returnUrl=/User/Logout");
            Assert.Equal("/User/Logout", response.Headers.Location.OriginalString);
            // A protocol-relative URL to another host is not followed; the redirect falls back to
            // the site root.
            response = await client.GetAsync("/Home/ChangeLanguage?lang=en-US&returnUrl=//example.com/");
            Assert.Equal("/", response.Headers.Location.OriginalString);
            await client.GetAsync("/User/Logout");

            (_, response) = await _fixture.Login("", "x", client);
            Assert.Contains("Username can't be empty.", await Text(response));
        }

        [Fact]
        public async Task TokenIsTheSignedInBackendToken()
        {
            HttpClient client = await _fixture.SignIn();
            string token = await client.GetStringAsync("/Home/token");

            // A plain HttpClient, not one from the app factory, because the request goes to
            // StubUrl rather than to the app.
            var backend = new HttpClient();
            var answer = await backend.PostAsync(_fixture.StubUrl + "/user/list", new FormUrlEncodedContent(new[] { KeyValuePair.Create("token", token) }));
            // An r of 0 is the reply the test accepts as proof that the token is valid at the
            // backend.
            Assert.Equal(0, JsonDocument.Parse(await answer.Content.ReadAsStringAsync()).RootElement.GetProperty("r").GetInt32());
        }

        [Fact]
        public async Task ErrorPageIsShown()
        {
            HttpClient client = await _fixture.SignIn();
            Assert.Contains("An error occurred", await Page(client, "/Home/Error"));
        }

        [Fact]
        public void QueryStringLeavesNullsOutAndEncodesValues()
        {
            var query = new { name = "a b&c", empty = (string)null, id = 7 }.GenerateQueryString();
            // The null property is left out, the space becomes +, & becomes %26, and the
            // properties keep their declared order.
            Assert.Equal("?name=a+b%26c&id=7", query);
        }
    }
}
