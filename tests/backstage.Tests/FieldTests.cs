/*
 * Integration tests for a vault's field pages. Each test signs in as the seeded admin, and most
 * tests build their own merchant, vault and field through the fixture. The tests drive TokenVault
 * actions with form or JSON posts, then check the message in the reply or the rendered HTML. All
 * state lives in the shared stub, so the tests rely on fresh vaults rather than on cleanup.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;
using static backstage.Tests.BackstageFixture;

namespace backstage.Tests
{
    /// <summary>
    /// Fields of a vault, the users of a field and its masks.
    /// </summary>
    [Collection("backstage")]
    public class FieldTests
    {
        private readonly BackstageFixture _fixture;

        public FieldTests(BackstageFixture fixture) => _fixture = fixture;

        /// <summary>
        /// Builds the CreateMask form. Tests replace entries by position, so the order matters:
        /// index 3 is mask_id and index 8 is size_end. An empty maskId creates a mask, while a
        /// filled one edits that mask.
        /// </summary>
        private static (string, string)[] MaskForm(int merchant, int vault, int field, string name, string maskId = "") => new[]
        {
            ("merchant_id", merchant.ToString()), ("vault_id", vault.ToString()), ("field_id", field.ToString()), ("mask_id", maskId),
            ("name", name), ("type", "1"), ("mask", "1"), ("size_init", "2"), ("size_end", "3")
        };

        [Fact]
        public async Task FieldsAreListedAndCreated()
        {
            HttpClient admin = await _fixture.SignIn();
            var (merchant, vault) = await _fixture.CreateVault(admin);

            (string, string)[] form = { ("merchant_id", merchant.ToString()), ("vault_id", vault.ToString()), ("name", "card"), ("format_exp", "365") };
            string page = await Follow(admin, await Post(admin, "/TokenVault/CreateField", form));
            Assert.Contains("Create success", page);
            // Only name and format_exp are posted, so the second card cell and the trailing 1 are
            // values the app supplies itself.
            Assert.Matches("<td>\\d+</td>\\s*<td>card</td>\\s*<td>card</td>\\s*<td>365</td>\\s*<td>1</td>", page);
            Assert.Contains($"/TokenVault/ListMasks?Merchant_id={merchant}&vault_id={vault}&field_id=", page);

            // Posting the same name again hits the stub's duplicate-name check, and its refusal
            // text shows up on the page the redirect leads to.
            page = await Follow(admin, await Post(admin, "/TokenVault/CreateField", form));
            Assert.Contains("field name card already exists", page);
        }

        [Fact]
        public async Task FieldUsersAreAddedListedAndRemoved()
        {
            HttpClient admin = await _fixture.SignIn();
            var (merchant, vault) = await _fixture.CreateVault(admin);
            int field = await _fixture.CreateField(admin, merchant, vault, "card");
            // The mask name contains angle brackets so the test can check both the decoded option
            // text and the encoded mask listing further down.
            await PostResult(admin, "/TokenVault/CreateMask", MaskForm(merchant, vault, field, "<tail>"));
            string users = $"/TokenVault/ListUsers?Merchant_id={merchant}&vault_id={vault}&field_id={field}";
            // The option text is the mask id, an underscore, then the name. Page has decoded it,
            // so the literal <tail> matches.
            int mask = Id(await Page(admin, users), "<option value=\"(\\d+)\">\\d+_<tail></option>");
            var (uid, username) = await _fixture.CreateUser(admin);
            (string, string)[] form = { ("merchant_id", merchant.ToString()), ("vault_id", vault.ToString()), ("field_id", field.ToString()),
                ("id", uid.ToString()), ("allow_decrypt", "1"), ("allow_new", "0"), ("allow_update", "1"), ("allow_del", "0"),
                ("allow_masks", ""), ("default_mask_id", mask.ToString()) };

            // allow_masks is still empty, so the app refuses with its required-fields message. The
            // Permission page check only shows that the new user is offered there.
            var result = await PostResult(admin, "/TokenVault/AddUsers", form);
            Assert.Equal("所有欄位必填", result.GetProperty("message").GetString());
            Assert.Contains($"<option value=\"{uid}\">", await Page(admin, $"/TokenVault/Permission?merchant_id={merchant}&vault_id={vault}"));

            // Index 8 of this form is allow_masks; filling it with the mask id supplies every
            // required field.
            form[8] = ("allow_masks", mask.ToString());
            result = await PostResult(admin, "/TokenVault/AddUsers", form);
            Assert.Equal("加入Fields成功", result.GetProperty("message").GetString());
            string page = await admin.GetStringAsync(users);
            Assert.Contains($"<td>{uid} {username}</td>", page);
            Assert.Contains($"<td>[{mask}]</td>", page);
            // This page was read without Page's decoding, so the mask column appears HTML-encoded.
            // It shows the id, the name and the setting JSON the app built from the posted mask,
            // size_init and size_end values.
            Assert.Contains($"<td>[{mask}] - &lt;tail&gt; - {{&quot;mask&quot;:1,&quot;size_init&quot;:2,&quot;size_end&quot;:3}}<br/></td>", page);

            var body = new { Merchant_id = merchant, vault_id = vault, field_id = field, user_id = uid };
            // DelUsers takes a JSON body rather than a form, so the object is serialized and sent
            // as application/json.
            var removed = await admin.PostAsync("/TokenVault/DelUsers", new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));
            Assert.Equal("移除使用者成功", JsonDocument.Parse(await removed.Content.ReadAsStringAsync()).RootElement.GetProperty("message").GetString());
            Assert.DoesNotContain($"<td>{uid} {username}</td>", await Page(admin, users));
        }

        [Fact]
        public async Task AddUsersWithAMissingFieldIsRefused()
        {
            HttpClient admin = await _fixture.SignIn();
            // allow_masks is left out entirely here, and the reply is the same required-fields
            // refusal that an empty value gets, with isSuccess false.
            var result = await PostResult(admin, "/TokenVault/AddUsers", ("merchant_id", "1"), ("vault_id", "1"), ("field_id", "1"), ("id", "1"),
                ("allow_decrypt", "1"), ("allow_new", "1"), ("allow_update", "1"), ("allow_del", "1"), ("default_mask_id", "0"));
            Assert.False(result.GetProperty("isSuccess").GetBoolean());
            Assert.Equal("所有欄位必填", result.GetProperty("message").GetString());
        }

        [Fact]
        public async Task MasksAreCreatedEditedAndDeleted()
        {
            HttpClient admin = await _fixture.SignIn();
            var (merchant, vault) = await _fixture.CreateVault(admin);
            int field = await _fixture.CreateField(admin, merchant, vault, "card");
            string masks = $"/TokenVault/ListMasks?Merchant_id={merchant}&vault_id={vault}&field_id={field}";

            var result = await PostResult(admin, "/TokenVault/CreateMask", MaskForm(merchant, vault, field, "head"));
            Assert.Equal("新增遮罩成功", result.GetProperty("message").GetString());
            // After the id, the columns are name, type, mask, size_init and size_end, so this row
            // matches exactly what MaskForm posted.
            int mask = Id(await Page(admin, masks), "<td>(\\d+)</td>\\s*<td>head</td>\\s*<td>1</td>\\s*<td>1</td>\\s*<td>2</td>\\s*<td>3</td>");

            var form = MaskForm(merchant, vault, field, "renamed", mask.ToString());
            // Changing size_end to 5 along with the new name shows that the edit replaced the
            // mask's settings, not only its name.
            form[8] = ("size_end", "5");
            result = await PostResult(admin, "/TokenVault/CreateMask", form);
            Assert.Equal("編輯遮罩成功", result.GetProperty("message").GetString());
            Assert.Matches($"<td>{mask}</td>\\s*<td>renamed</td>\\s*<td>1</td>\\s*<td>1</td>\\s*<td>2</td>\\s*<td>5</td>", await Page(admin, masks));

            (string, string)[] delete = { ("merchant_id", merchant.ToString()), ("vault_id", vault.ToString()), ("mask_id", mask.ToString()) };
            result = await PostResult(admin, "/TokenVault/DeleteMask", delete);
            Assert.Equal("遮罩刪除成功", result.GetProperty("message").GetString());
            Assert.DoesNotContain("renamed", await Page(admin, masks));

            // The second delete finds no mask. The stub reports it in failInfo, and the app
            // returns that text as the message with isSuccess false.
            result = await PostResult(admin, "/TokenVault/DeleteMask", delete);
            Assert.False(result.GetProperty("isSuccess").GetBoolean());
            Assert.Equal($"mask {mask} does not exist", result.GetProperty("message").GetString());
        }
    }
}
