/*
 * Shared harness for the app's integration tests. It starts the in-memory Token Vault stub on a
 * loopback port the OS picks, then hosts the app through WebApplicationFactory with the app's IP
 * setting set to the stub's address. The helpers sign in through the real login form, post forms,
 * follow redirects, and read ids back out of rendered HTML with regular expressions. xUnit builds
 * one instance for the "backstage" collection, so every test class in it shares one stub and its
 * state, and Unique names keep their records apart.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TokenVaultStub;
using Xunit;

namespace backstage.Tests
{
    /// <summary>
    /// Starts the Token Vault stub on a free loopback port and the app pointed at it, once for all
    /// tests, and drives the app's pages as a browser would.
    /// </summary>
    public class BackstageFixture : IAsyncLifetime
    {
        public WebApplication Stub { get; private set; }
        public string StubUrl { get; private set; }
        public WebApplicationFactory<Program> App { get; private set; }

        public async Task InitializeAsync()
        {
            // Port 0 lets the OS choose a free port, so the actual address is only known after
            // StartAsync and is read from Stub.Urls afterwards.
            Stub = Backend.Create(new[] { "--urls", "http://127.0.0.1:0" });
            await Stub.StartAsync();
            StubUrl = Stub.Urls.First();
            App = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b.UseSetting("IP", StubUrl));
        }

        public async Task DisposeAsync()
        {
            App.Dispose();
            await Stub.StopAsync();
        }

        /// <summary>
        /// Eight hex digits of a fresh GUID keep names distinct among tests that share one stub,
        /// giving names such as user3f9a12bc.
        /// </summary>
        public static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// Signs in through the login form, in a new client unless one is given.
        /// </summary>
        public async Task<(HttpClient, HttpResponseMessage)> Login(string username, string password, HttpClient client = null)
        {
            // Redirects are not followed, so callers can assert the 302 that a good login gives
            // and read its Location themselves.
            client ??= App.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
            string page = await client.GetStringAsync("/User/Login");
            // The hidden antiforgery token is scraped from the login page and posted back with the
            // credentials. The client keeps the matching cookie from the GET.
            string token = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
            var response = await Post(client, "/User/Login", ("__RequestVerificationToken", token), ("username", username), ("pwd", password));
            return (client, response);
        }

        /// <summary>
        /// Defaults to the stub's seeded admin account; any login that does not answer with a
        /// redirect fails the test.
        /// </summary>
        public async Task<HttpClient> SignIn(string username = "theone", string password = Store.SeedPassword)
        {
            var (client, response) = await Login(username, password);
            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            return client;
        }

        public static Task<HttpResponseMessage> Post(HttpClient client, string url, params (string, string)[] form) =>
            client.PostAsync(url, new FormUrlEncodedContent(form.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2))));

        /// <summary>
        /// Posts to an action that answers a ResultModel and returns its JSON.
        /// </summary>
        public static async Task<JsonElement> PostResult(HttpClient client, string url, params (string, string)[] form)
        {
            var response = await Post(client, url, form);
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        }

        /// <summary>
        /// Pages are HTML-decoded so that tests can match names containing characters such as &lt;
        /// or &amp; as plain text.
        /// </summary>
        public static async Task<string> Page(HttpClient client, string url) =>
            WebUtility.HtmlDecode(await client.GetStringAsync(url));

        /// <summary>
        /// Follows a redirect and returns the page it leads to.
        /// </summary>
        public static async Task<string> Follow(HttpClient client, HttpResponseMessage response)
        {
            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            return await Page(client, response.Headers.Location.OriginalString);
        }

        public static async Task<string> Text(HttpResponseMessage response) =>
            WebUtility.HtmlDecode(await response.Content.ReadAsStringAsync());

        /// <summary>
        /// Parses group 1 of the first match. If the pattern does not match, the group is empty and
        /// int.Parse throws, which fails the test.
        /// </summary>
        public static int Id(string page, string pattern) => int.Parse(Regex.Match(page, pattern).Groups[1].Value);

        public async Task<(int uid, string username)> CreateUser(HttpClient admin)
        {
            string username = Unique("user");
            await Post(admin, "/User/CreateUser", ("username", username), ("name", username), ("password", "pw1"));
            // The reply to the create post is not inspected. The new uid is read from the
            // user-list row whose name cell equals the generated username.
            return (Id(await Page(admin, "/User/ListUsers"), $"GetUser/(\\d+)\">\\d+</a></td>\\s*<td>{username}</td>"), username);
        }

        public async Task<int> CreateDepartment(HttpClient admin)
        {
            string name = Unique("dept");
            await Post(admin, "/User/CreateDepartment", ("name", name));
            return Id(await Page(admin, "/User/ListDepartments"), $"GetDepartment/(\\d+)\">\\d+</a></td>\\s*<td>{name}</td>");
        }

        public async Task<(int merchant, int vault)> CreateVault(HttpClient admin)
        {
            int merchant = await CreateDepartment(admin);
            string name = Unique("vault");
            // A vault needs a merchant, so a department is created first and its id is posted as
            // merchant_id.
            await Post(admin, "/TokenVault/CreateTokenVault", ("merchant_id", merchant.ToString()), ("name", name), ("description", "d"), ("type", "1"), ("url", ""));
            var rows = await Post(admin, "/TokenVault/ListTokenVaultAjax", ("merchantId", merchant.ToString()));
            // The vault id comes from the ListTokenVaultAjax fragment, from the data-vaultid
            // attribute next to the unique vault name.
            return (merchant, Id(await Text(rows), $"data-vaultid=\"(\\d+)\" >{name}<"));
        }

        public async Task<int> CreateField(HttpClient admin, int merchant, int vault, string name)
        {
            await Post(admin, "/TokenVault/CreateField", ("merchant_id", merchant.ToString()), ("vault_id", vault.ToString()), ("name", name));
            // The stub refuses duplicate field names only within one vault, so the id is read from
            // this vault's field list, from the row carrying that name.
            return Id(await Page(admin, $"/TokenVault/ListFields?Merchant_id={merchant}&vault_id={vault}"), $"<td>(\\d+)</td>\\s*<td>{name}</td>");
        }
    }

    /// <summary>
    /// Every class marked with this collection gets the same BackstageFixture instance, and xUnit
    /// does not run those classes in parallel with one another.
    /// </summary>
    [CollectionDefinition("backstage")]
    public class BackstageCollection : ICollectionFixture<BackstageFixture>
    {
    }
}
