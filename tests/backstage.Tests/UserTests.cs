/*
 * Tests user administration: the user list, the edit form, password changes, creating users, the
 * admin and enabled flags, access denial for non-admins, and departments. Tests sign in as theone
 * and create throwaway users through the fixture; these users sign in with pw1. Effects are
 * confirmed by signing in as the user or by reading the list after following the post's redirect.
 * One test blanks a username directly at StubUrl and then requires the user page to answer within
 * ten seconds.
 */
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;
using static backstage.Tests.BackstageFixture;

namespace backstage.Tests
{
    /// <summary>
    /// Users, admin rights, passwords and departments.
    /// </summary>
    [Collection("backstage")]
    public class UserTests
    {
        private readonly BackstageFixture _fixture;

        public UserTests(BackstageFixture fixture) => _fixture = fixture;

        [Fact]
        public async Task ListUsersShowsAdminFlagsAndCounts()
        {
            HttpClient admin = await _fixture.SignIn();
            var (uid, username) = await _fixture.CreateUser(admin);

            string page = await Page(admin, "/User/ListUsers");
            // Both the username and name cells read theone, followed by 1 and True for the admin
            // flag.
            Assert.Matches("<td>theone</td>\\s*<td>theone</td>\\s*<td>1</td>\\s*<td>True</td>", page);
            // A user made by CreateUser shows False, so it starts without admin rights.
            Assert.Matches($"<td>{username}</td>\\s*<td>{username}</td>\\s*<td>1</td>\\s*<td>False</td>", page);
            var counts = Regex.Match(page, "Users: (\\d+), admins: (\\d+)\\.");
            // The user count must equal the number of GetUser links, which means one link per
            // listed user.
            Assert.Equal(Regex.Matches(page, "/User/GetUser/").Count.ToString(), counts.Groups[1].Value);
            Assert.NotEqual("0", counts.Groups[2].Value);
        }

        [Fact]
        public async Task GetUserShowsAndEditsTheUser()
        {
            HttpClient admin = await _fixture.SignIn();
            var (uid, username) = await _fixture.CreateUser(admin);
            Assert.Contains($"value=\"{username}\"", await Page(admin, $"/User/GetUser/{uid}"));

            string renamed = Unique("renamed");
            // Supplying password and newPassword changes the password in the same edit as the
            // rename.
            var response = await Post(admin, "/User/GetUser", ("uid", uid.ToString()), ("name", "New name"), ("username", renamed),
                ("password", "pw1"), ("newPassword", "pw2"));
            string page = await Follow(admin, response);
            Assert.Contains("編輯成功", page);
            Assert.Matches($"<td>{renamed}</td>\\s*<td>New name</td>", page);
            // Signing in with the new username and pw2 confirms both changes at once.
            await _fixture.SignIn(renamed, "pw2");

            // A backend user without a username is looked up under each type once, not forever.
            await Post(new HttpClient(), _fixture.StubUrl + "/user/mod", ("token", await admin.GetStringAsync("/Home/token")), ("data", $"{{\"uid\":{uid},\"username\":\"\"}}"));
            var shown = admin.GetAsync($"/User/GetUser/{uid}");
            // The request is started without being awaited and raced against a ten-second delay.
            // If the page never returns, the test fails instead of hanging.
            Assert.Same(shown, await Task.WhenAny(shown, Task.Delay(10000)));
            Assert.Equal(HttpStatusCode.OK, (await shown).StatusCode);
        }

        [Fact]
        public async Task UsernameTakenByAnotherUserIsRefusedOnEdit()
        {
            HttpClient admin = await _fixture.SignIn();
            var (uid, _) = await _fixture.CreateUser(admin);
            var (_, other) = await _fixture.CreateUser(admin);

            var response = await Post(admin, "/User/GetUser", ("uid", uid.ToString()), ("name", "x"), ("username", other));
            // A duplicate username re-renders the form with status 200 rather than redirecting.
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("重複", await Text(response));
        }

        [Fact]
        public async Task ChangePasswordChangesOnesOwnPassword()
        {
            HttpClient admin = await _fixture.SignIn();
            var (_, username) = await _fixture.CreateUser(admin);
            HttpClient user = await _fixture.SignIn(username, "pw1");
            Assert.Contains("Change password of " + username, await Page(user, $"/User/ChangePassword?username={username}&returnUrl=/Home/Index"));

            // An empty new password re-renders the page with status 200 and the validation
            // message.
            var response = await Post(user, "/User/ChangePassword", ("password", "pw1"), ("newPassword", ""), ("returnUrl", "/Home/Index"));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("不能為空", await Text(response));

            // The result is not checked here; the two logins below prove that the change happened.
            await Post(user, "/User/ChangePassword", ("password", "pw1"), ("newPassword", "pw9"), ("returnUrl", "/Home/Index"));

            var (_, refused) = await _fixture.Login(username, "pw1");
            Assert.Contains("wrong username or password", await Text(refused));
            await _fixture.SignIn(username, "pw9");
        }

        [Fact]
        public async Task CreateUserAddsTheUserOrShowsTheRefusal()
        {
            HttpClient admin = await _fixture.SignIn();
            string username = Unique("new");
            string page = await Follow(admin, await Post(admin, "/User/CreateUser", ("username", username), ("name", "N"), ("password", "p")));
            Assert.Contains("新增使用者成功", page);
            Assert.Contains($"<td>{username}</td>", page);

            // The username is fresh, so the missing name alone is what gets refused.
            var response = await Post(admin, "/User/CreateUser", ("username", Unique("new")), ("password", "p"));
            Assert.Contains("名稱不得空白", await Text(response));
        }

        [Fact]
        public async Task AdminRightsAreGrantedAndTakenBack()
        {
            HttpClient admin = await _fixture.SignIn();
            var (uid, username) = await _fixture.CreateUser(admin);

            var result = await PostResult(admin, "/User/AdminAddAjax", ("uid", uid.ToString()), ("isAdmin", "1"));
            Assert.Equal("權限調整成功", result.GetProperty("message").GetString());
            // Each check signs in anew rather than reusing a client from before the change.
            HttpClient user = await _fixture.SignIn(username, "pw1");
            Assert.Equal(HttpStatusCode.OK, (await user.GetAsync("/User/ListUsers")).StatusCode);

            result = await PostResult(admin, "/User/AdminAddAjax", ("uid", uid.ToString()), ("isAdmin", "0"));
            Assert.True(result.GetProperty("isSuccess").GetBoolean());
            user = await _fixture.SignIn(username, "pw1");
            // After admin rights are removed, the admin-only list redirects instead of answering
            // 200.
            Assert.Equal(HttpStatusCode.Redirect, (await user.GetAsync("/User/ListUsers")).StatusCode);
        }

        [Fact]
        public async Task DisabledUserCannotSignIn()
        {
            HttpClient admin = await _fixture.SignIn();
            var (uid, username) = await _fixture.CreateUser(admin);

            var result = await PostResult(admin, "/User/UserEnableAjax", ("uid", uid.ToString()), ("enabled", "0"));
            Assert.True(result.GetProperty("isSuccess").GetBoolean());
            var (_, response) = await _fixture.Login(username, "pw1");
            Assert.Contains("user is disabled", await Text(response));

            // Re-enabling the user and signing in successfully shows that the flag works both
            // ways.
            await PostResult(admin, "/User/UserEnableAjax", ("uid", uid.ToString()), ("enabled", "1"));
            await _fixture.SignIn(username, "pw1");
        }

        [Fact]
        public async Task SeededAdminCannotLoseAdminRightsOrBeDisabled()
        {
            HttpClient admin = await _fixture.SignIn();
            // Uid 1 is refused both removal of admin rights and disabling, each with its own
            // message.
            var result = await PostResult(admin, "/User/AdminAddAjax", ("uid", "1"), ("isAdmin", "0"));
            Assert.Equal("此帳號不得移除Admin", result.GetProperty("message").GetString());
            result = await PostResult(admin, "/User/UserEnableAjax", ("uid", "1"), ("enabled", "0"));
            Assert.Equal("此帳號不得disable", result.GetProperty("message").GetString());
        }

        [Fact]
        public async Task MerchantOpeningAnAdminPageIsSentHome()
        {
            HttpClient admin = await _fixture.SignIn();
            var (_, username) = await _fixture.CreateUser(admin);
            HttpClient merchant = await _fixture.SignIn(username, "pw1");

            var response = await merchant.GetAsync("/User/ListUsers");
            // A non-admin is sent to the absolute AccessDenied URL; StartsWith allows whatever
            // follows the path.
            Assert.StartsWith("http://localhost/Home/AccessDenied", response.Headers.Location.OriginalString);
            response = await merchant.GetAsync(response.Headers.Location);
            Assert.Contains("您沒有訪問此頁面的權限。", await Follow(merchant, response));
            // The TokenVault ListMasks page is also admin-only, whatever ids the query carries.
            response = await merchant.GetAsync("/TokenVault/ListMasks?Merchant_id=1&vault_id=1&field_id=1");
            Assert.StartsWith("http://localhost/Home/AccessDenied", response.Headers.Location.OriginalString);
        }

        [Fact]
        public async Task DepartmentsAreCreatedListedAndRenamed()
        {
            HttpClient admin = await _fixture.SignIn();
            string name = Unique("dept");
            string page = await Follow(admin, await Post(admin, "/User/CreateDepartment", ("name", name)));
            Assert.Contains("新增部門成功", page);
            // The department id is captured from the link whose text repeats the id, in the row
            // whose name cell matches.
            int id = Id(page, $"GetDepartment/(\\d+)\">\\d+</a></td>\\s*<td>{name}</td>");

            Assert.Contains($"value=\"{name}\"", await Page(admin, $"/User/GetDepartment/{id}"));
            string renamed = Unique("renamed");
            // EditDepartment takes the department id as merchant_id, and the list then shows the
            // same id next to the new name.
            page = await Follow(admin, await Post(admin, "/User/EditDepartment", ("merchant_id", id.ToString()), ("name", renamed)));
            Assert.Contains("編輯部門成功", page);
            Assert.Matches($"GetDepartment/{id}\">{id}</a></td>\\s*<td>{renamed}</td>", page);
        }

        [Fact]
        public async Task DepartmentWithoutNameIsRefused()
        {
            HttpClient admin = await _fixture.SignIn();
            Assert.Contains("部門名稱不能為空", await Text(await Post(admin, "/User/CreateDepartment", ("name", ""))));
        }
    }
}
