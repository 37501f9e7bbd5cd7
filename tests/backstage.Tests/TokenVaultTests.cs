/*
 * Exercises the token vault pages: listing a department's vaults, creating a vault, the edit view,
 * and granting and changing user permissions. Each test signs in as the admin and builds its own
 * department, vault or user through the fixture. It then checks the HTML page, the row fragment
 * from ListTokenVaultAjax, or the JSON result of the permission posts. The grant call returns no
 * permission id, so that id is read back from the permission page before the permission is edited.
 */
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;
using static backstage.Tests.BackstageFixture;

namespace backstage.Tests
{
    /// <summary>
    /// Token vaults and their permissions.
    /// </summary>
    [Collection("backstage")]
    public class TokenVaultTests
    {
        private readonly BackstageFixture _fixture;

        public TokenVaultTests(BackstageFixture fixture) => _fixture = fixture;

        [Fact]
        public async Task ListShowsTheDepartmentsVaults()
        {
            HttpClient admin = await _fixture.SignIn();
            var (merchant, vault) = await _fixture.CreateVault(admin);

            // The department dropdown preselects the merchant from the query string, labelled as
            // the id followed by _dept.
            Assert.Matches($"<option value=\"{merchant}\" selected=\"selected\">{merchant}_dept", await Page(admin, $"/TokenVault/List?merchantId={merchant}"));
            // The Ajax call returns row markup that carries the merchant and vault ids as data
            // attributes.
            string rows = await Text(await Post(admin, "/TokenVault/ListTokenVaultAjax", ("merchantId", merchant.ToString())));
            Assert.Contains($"data-Merchant_id=\"{merchant}\" data-vault_id=\"{vault}\"", rows);
        }

        [Fact]
        public async Task CreateTokenVaultAddsTheVaultOrRefuses()
        {
            HttpClient admin = await _fixture.SignIn();
            int merchant = await _fixture.CreateDepartment(admin);
            // The new department appears in the create form's dropdown without being preselected.
            Assert.Contains($"<option value=\"{merchant}\">", await Page(admin, "/TokenVault/CreateTokenVault"));

            // Success is reported after a redirect, so the message is read from the followed page.
            string page = await Follow(admin, await Post(admin, "/TokenVault/CreateTokenVault", ("merchant_id", merchant.ToString()), ("name", "V"), ("description", "D")));
            Assert.Contains("新增Token Vault成功", page);

            page = await Text(await Post(admin, "/TokenVault/CreateTokenVault", ("merchant_id", merchant.ToString()), ("name", "")));
            Assert.Contains("不能為空", page);
            // Id 999999 is assumed not to exist, so the backend refuses the unknown merchant.
            page = await Text(await Post(admin, "/TokenVault/CreateTokenVault", ("merchant_id", "999999"), ("name", "V")));
            Assert.Contains("merchant does not exist", page);
        }

        [Fact]
        public async Task EditShowsTheVault()
        {
            HttpClient admin = await _fixture.SignIn();
            var (merchant, vault) = await _fixture.CreateVault(admin);
            await _fixture.CreateField(admin, merchant, vault, "card");

            string page = await Page(admin, $"/TokenVault/Edit/{vault}?merchantid={merchant}");
            // The description d and the single field counted on the next line come from the setup
            // calls above.
            Assert.Matches("<th>description</th><td>d</td>", page);
            Assert.Matches("<th>fields</th><td>1</td>", page);
        }

        [Fact]
        public async Task PermissionsAreListedGrantedAndChanged()
        {
            HttpClient admin = await _fixture.SignIn();
            var (merchant, vault) = await _fixture.CreateVault(admin);
            var (uid, username) = await _fixture.CreateUser(admin);
            string url = $"/TokenVault/Permission?merchant_id={merchant}&vault_id={vault}";
            // The user dropdown labels each user as uid_username.
            Assert.Contains($"<option value=\"{uid}\">{uid}_{username}</option>", await Page(admin, url));

            var result = await PostResult(admin, "/TokenVault/AddUserPermission", ("merchant_id", merchant.ToString()), ("vault_id", vault.ToString()),
                ("user_id", uid.ToString()), ("access_code", "31"));
            Assert.Equal("新增使用者權限成功", result.GetProperty("message").GetString());
            string page = await Page(admin, url);
            // The access id comes from the row whose user cell reads uid and username separated by
            // a space, unlike the dropdown's underscore.
            int id = Id(page, $"<td>(\\d+)</td>\\s*<td>{uid} {username}</td>");
            // The vault is new, so this one grant gives exactly one user.
            Assert.Contains("users: 1", page);

            // Modification addresses the grant by access_id, not user_id; it lowers the code from
            // 31 to 7 and disables the grant.
            result = await PostResult(admin, "/TokenVault/ModUserPermission", ("merchant_id", merchant.ToString()), ("vault_id", vault.ToString()),
                ("access_id", id.ToString()), ("access_code", "7"), ("enabled", "0"));
            Assert.Equal("編輯使用者權限成功", result.GetProperty("message").GetString());
            page = await Page(admin, url);
            Assert.Contains($"id=\"code{id}\" value=\"7\"", page);
            Assert.Contains("<option value=\"0\" selected=\"selected\">", page);
        }

        [Fact]
        public async Task PermissionGrantIsRefusedForADuplicateOrUnknownUser()
        {
            HttpClient admin = await _fixture.SignIn();
            var (merchant, vault) = await _fixture.CreateVault(admin);
            (string, string)[] grant = { ("merchant_id", merchant.ToString()), ("vault_id", vault.ToString()), ("user_id", "1"), ("access_code", "31") };
            // The first grant's result is not checked; it only sets up the duplicate.
            await PostResult(admin, "/TokenVault/AddUserPermission", grant);

            var result = await PostResult(admin, "/TokenVault/AddUserPermission", grant);
            Assert.False(result.GetProperty("isSuccess").GetBoolean());
            Assert.Equal("user 1 already has access to this vault", result.GetProperty("message").GetString());
            // Only user_id changes, so the department, vault and access code stay the same as in
            // the duplicate attempt.
            grant[2] = ("user_id", "999999");
            result = await PostResult(admin, "/TokenVault/AddUserPermission", grant);
            Assert.Equal("user 999999 does not exist", result.GetProperty("message").GetString());
        }

        [Fact]
        public async Task PermissionOfAnotherDepartmentsVaultGoesBackToTheList()
        {
            HttpClient admin = await _fixture.SignIn();
            // The vault belongs to the department made by CreateVault, and the permission page is
            // asked for it under a different, new department.
            var (_, vault) = await _fixture.CreateVault(admin);
            int other = await _fixture.CreateDepartment(admin);

            var response = await admin.GetAsync($"/TokenVault/Permission?merchant_id={other}&vault_id={vault}");
            Assert.Equal("/TokenVault/List", response.Headers.Location.OriginalString);
            // The refusal message appears on the list page only after following the redirect.
            Assert.Contains("vault does not exist in this merchant", await Follow(admin, response));
        }
    }
}
