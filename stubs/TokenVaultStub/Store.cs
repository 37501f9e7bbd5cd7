// Stand-in for the Token Vault backend that backstage calls: the in-memory state and the answer to
// every path, written from backstage's callers; not the real backend.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace TokenVaultStub
{
    public class Store
    {
        /// <summary>
        /// Password of the seeded admin account "theone" (uid 1).
        /// </summary>
        public const string SeedPassword = "theone1234";

        private int _lastId = 1;
        private readonly List<StubUser> _users = new List<StubUser>
        {
            new StubUser { uid = 1, username = "theone", name = "theone", password = SeedPassword, admin = 1 }
        };
        private readonly Dictionary<string, StubUser> _tokens = new Dictionary<string, StubUser>();
        private readonly List<Merchant> _merchants = new List<Merchant>();
        private readonly List<Vault> _vaults = new List<Vault>();
        private readonly List<Key> _keys = new List<Key>();
        private string[] _pendingParts;

        /// <summary>
        /// Every key part handed out by generate; its index is the number in the part's image URL.
        /// </summary>
        public List<string> KeyParts { get; } = new List<string>();

        public static object Fail(string m) => new { r = 1, m, failInfo = new[] { m } };

        private static object Ok() => new { r = 0, m = "success" };

        public StubUser TokenOwner(string token) =>
            token != null && _tokens.TryGetValue(token, out StubUser user) ? user : null;

        public IEnumerable<(string, string, Func<Call, object>)> Routes() => new (string, string, Func<Call, object>)[]
        {
            ("POST", "/", SignIn),
            ("POST", "/admin/list", c => ListUsers(_users.Where(u => u.admin != null), u => u.admin.Value)),
            ("POST", "/admin/add", AdminAdd),
            ("POST", "/admin/mod", AdminMod),
            ("POST", "/admin/changepassword", AdminChangePassword),
            ("POST", "/user/list", c => ListUsers(_users, u => u.enabled)),
            ("POST", "/user/get", UserGet),
            ("POST", "/user/add", UserAdd),
            ("POST", "/user/mod", UserMod),
            ("POST", "/user/changepassword", UserChangePassword),
            ("POST", "/merchant/list", c => new { r = 0, m = "success", count = _merchants.Count, merchants = _merchants }),
            ("POST", "/merchant/get", MerchantGet),
            ("POST", "/merchant/add", MerchantAdd),
            ("POST", "/merchant/mod", MerchantMod),
            ("POST", "/merchant/adduser", MerchantAddUser),
            ("POST", "/merchant/vault/access/get", AccessGet),
            ("POST", "/merchant/vault/access", AccessAdd),
            ("PUT", "/merchant/vault/access", AccessMod),
            ("POST", "/tsp/merchant/vault/list", c => new { r = 0, m = "success", count = _vaults.Count, data = _vaults }),
            ("POST", "/tsp/merchant/vault/add", VaultAdd),
            ("POST", "/v2/vault/get", VaultGet),
            ("POST", "/v2/vault", VaultChange),
            ("POST", "/security/key/list", c => new { r = 0, m = "success", d = _keys }),
            ("POST", "/security/key/generate", KeyGenerate),
            ("POST", "/security/key/combine", KeyCombine),
            ("PUT", "/security/key", KeyMod),
            ("DELETE", "/security/key", KeyDelete),
        };

        private static string Str(JsonNode node, string key) => node?[key]?.ToString();

        private static int Num(JsonNode node, string key)
        {
            string value = Str(node, key);
            return value == "true" ? 1 : int.TryParse(value, out int number) ? number : 0;
        }

        private static string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

        #region users
        private object SignIn(Call c)
        {
            StubUser user = _users.FirstOrDefault(u => u.username == c["username"]);
            if (user == null || user.password != c["pwd"]) return Fail("wrong username or password");
            if (user.enabled != 1) return Fail("user is disabled");
            if (c["reqPermFlag[0]"] == "admin-login" && user.uid != 1 && user.admin != 1)
            {
                return new { r = 65796, m = "no admin permission" };
            }
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            _tokens[token] = user;
            return new { r = 0, m = "success", token };
        }

        private static object ListUsers(IEnumerable<StubUser> users, Func<StubUser, int> enabled)
        {
            var list = users.Select(u => new { u.uid, u.username, u.name, enabled = enabled(u) }).ToList();
            return new { r = 0, m = "success", userCount = list.Count, Users = list };
        }

        private StubUser FindUser(int uid) => _users.FirstOrDefault(u => u.uid == uid);

        private object AdminAdd(Call c)
        {
            foreach (JsonNode item in c.Json("user") as JsonArray ?? new JsonArray())
            {
                StubUser user = FindUser(Num(item, "uid"));
                if (user == null) return Fail("user " + Num(item, "uid") + " does not exist");
                user.admin = Num(item, "enabled");
            }
            return Ok();
        }

        private object AdminMod(Call c)
        {
            JsonNode data = c.Json("data");
            StubUser user = FindUser(Num(data, "uid"));
            if (user?.admin == null) return Fail("user is not in the admin list");
            user.admin = Num(data, "enabled");
            return Ok();
        }

        private object AdminChangePassword(Call c)
        {
            if (c["newpwd"] == "") return Fail("new password can't be empty");
            c.User.password = c["newpwd"];
            return Ok();
        }

        private object UserGet(Call c)
        {
            StubUser user = FindUser(c.Int("uid"));
            if (user == null) return Fail("user does not exist");
            return new { r = 0, m = "success", user = new { user.uid, user.username, user.name, user.enabled }, email = new object[0] };
        }

        private object UserAdd(Call c)
        {
            JsonNode data = c.Json("data");
            foreach (string field in new[] { "username", "name", "password" })
            {
                if (string.IsNullOrEmpty(Str(data, field))) return Fail(field + " can't be empty");
            }
            if (_users.Any(u => u.username == Str(data, "username"))) return Fail("username already exists");
            var user = new StubUser { uid = ++_lastId, username = Str(data, "username"), name = Str(data, "name"), password = Str(data, "password") };
            _users.Add(user);
            return new { r = 0, m = "success", uid = user.uid.ToString() };
        }

        private object UserMod(Call c)
        {
            JsonNode data = c.Json("data");
            StubUser user = FindUser(Num(data, "uid"));
            if (user == null) return Fail("user does not exist");
            user.name = Str(data, "name") ?? user.name;
            user.username = Str(data, "username") ?? user.username;
            if (data["enabled"] != null) user.enabled = Num(data, "enabled");
            return Ok();
        }

        private object UserChangePassword(Call c)
        {
            if (c.User.password != c["oldpwd"]) return Fail("old password is wrong");
            if (c["newpwd"] == "") return Fail("new password can't be empty");
            c.User.password = c["newpwd"];
            return Ok();
        }
        #endregion

        #region merchants
        private Merchant FindMerchant(int id) => _merchants.FirstOrDefault(m => m.merchant_id == id);

        private object MerchantGet(Call c)
        {
            Merchant merchant = FindMerchant(c.Int("merchant_id"));
            return merchant == null ? Fail("merchant does not exist") : new { r = 0, m = "success", merchant };
        }

        private object MerchantAdd(Call c)
        {
            string name = Str(c.Json("data"), "name");
            if (string.IsNullOrEmpty(name)) return Fail("name can't be empty");
            var merchant = new Merchant { merchant_id = ++_lastId, name = name, creation_date = DateTime.Now };
            _merchants.Add(merchant);
            return new { r = 0, m = "success", uid = merchant.merchant_id.ToString() };
        }

        private object MerchantMod(Call c)
        {
            Merchant merchant = FindMerchant(c.Int("uid"));
            string name = Str(c.Json("merchant"), "name");
            if (merchant == null) return Fail("merchant does not exist");
            if (string.IsNullOrEmpty(name)) return Fail("name can't be empty");
            merchant.name = name;
            return Ok();
        }

        private object MerchantAddUser(Call c)
        {
            foreach (JsonNode item in c.Json("data") as JsonArray ?? new JsonArray())
            {
                Merchant merchant = FindMerchant(Num(item, "merchant_id"));
                if (merchant == null || FindUser(Num(item, "uid")) == null) return Fail("merchant or user does not exist");
                merchant.Users.Add(Num(item, "uid"));
            }
            return Ok();
        }
        #endregion

        #region vaults
        private Vault FindVault(int merchantId, int vaultId) =>
            _vaults.FirstOrDefault(v => v.merchant_id == merchantId && v.vault_id == vaultId);

        private object VaultAdd(Call c)
        {
            JsonNode data = c.Json("data");
            if (FindMerchant(Num(data, "merchant_id")) == null) return Fail("merchant does not exist");
            if (string.IsNullOrEmpty(Str(data, "name"))) return Fail("name can't be empty");
            var vault = new Vault
            {
                vault_id = ++_lastId,
                merchant_id = Num(data, "merchant_id"),
                name = Str(data, "name"),
                desc = Str(data, "description"),
                type = Num(data, "type"),
                url = Str(data, "url"),
                created = DateTime.Now
            };
            _vaults.Add(vault);
            return new { r = 0, m = "success", uid = vault.vault_id.ToString() };
        }

        private object VaultGet(Call c)
        {
            if (c["id"] == "") return new { r = 0, m = "success", info = _vaults.Where(v => v.merchant_id == c.Int("Merchant_id")) };
            Vault vault = FindVault(c.Int("Merchant_id"), c.Int("id"));
            if (vault == null) return Fail("vault does not exist in this merchant");
            if (c["info"] == "INFO") return new { r = 0, m = "success", info = new[] { vault } };
            return new { r = 0, m = "success", fields = vault.Fields };
        }

        /// <summary>
        /// Applies a list of ADD / MOD / DEL items; each refused item adds its reason to failInfo.
        /// </summary>
        private object VaultChange(Call c)
        {
            Vault vault = FindVault(c.Int("Merchant_id"), c.Int("id"));
            if (vault == null) return Fail("vault does not exist in this merchant");
            var failInfo = new List<string>();
            foreach (JsonNode item in c.Json("data") as JsonArray ?? new JsonArray())
            {
                Field field = vault.Fields.FirstOrDefault(f => f.id == Num(item, "field_id"));
                Field maskField = vault.Fields.FirstOrDefault(f => f.masks.Any(m => m.id == Num(item, "id")));
                string refusal = (c["info"] + " " + Str(item, "action")) switch
                {
                    "FIELDS ADD" => AddField(vault, item),
                    "USERS ADD" => field == null ? "field does not exist" : AddFieldUser(field, item),
                    "USERS DEL" => field?.users.RemoveAll(u => u.id == Num(item, "user_id")) > 0 ? null : "user is not in this field",
                    "MASKS ADD" => field == null ? "field does not exist" : SetMask(field.masks, new Mask { id = ++_lastId }, item),
                    "MASKS MOD" => maskField == null ? "mask " + Num(item, "id") + " does not exist" : SetMask(null, maskField.masks.First(m => m.id == Num(item, "id")), item),
                    "MASKS DEL" => maskField?.masks.RemoveAll(m => m.id == Num(item, "id")) > 0 ? null : "mask " + Num(item, "id") + " does not exist",
                    _ => "unknown action"
                };
                if (refusal != null) failInfo.Add(refusal);
            }
            return new { r = 0, m = "success", failInfo = failInfo.Count > 0 ? failInfo : null };
        }

        private string AddField(Vault vault, JsonNode item)
        {
            string name = Str(item, "name");
            if (string.IsNullOrEmpty(name)) return "field name can't be empty";
            if (vault.Fields.Any(f => f.name == name)) return "field name " + name + " already exists";
            vault.Fields.Add(new Field { id = ++_lastId, name = name, desc = Str(item, "desc"), format_exp = Str(item, "format_exp"), Enabled = Num(item, "enabled") });
            return null;
        }

        private string AddFieldUser(Field field, JsonNode item)
        {
            StubUser user = FindUser(Num(item, "user_id"));
            List<int> masks = (item["masks"] as JsonArray ?? new JsonArray()).Select(m => (int)m).ToList();
            if (user == null) return "user " + Num(item, "user_id") + " does not exist";
            if (field.users.Any(u => u.id == user.uid)) return "user " + user.uid + " is already in this field";
            int unknown = masks.FirstOrDefault(id => field.masks.All(m => m.id != id));
            if (unknown != 0) return "mask " + unknown + " does not exist";
            field.users.Add(new FieldUser
            {
                id = user.uid,
                username = user.username,
                allow_decrypt = Num(item, "allow_decrypt"),
                allow_new = Num(item, "allow_new"),
                allow_update = Num(item, "allow_update"),
                allow_del = Num(item, "allow_del"),
                masks = masks,
                default_mask_id = Num(item, "default_mask_id")
            });
            return null;
        }

        private static string SetMask(List<Mask> addTo, Mask mask, JsonNode item)
        {
            JsonNode setting;
            try { setting = JsonNode.Parse(Str(item, "setting") ?? ""); }
            catch (Exception) { return "mask setting is not valid"; }
            mask.name = Str(item, "name");
            mask.type = Num(item, "type");
            mask.setting = Str(item, "setting");
            mask.mask = Num(setting, "mask");
            mask.size_init = Num(setting, "size_init");
            mask.size_end = Num(setting, "size_end");
            addTo?.Add(mask);
            return null;
        }
        #endregion

        #region permissions
        private object AccessGet(Call c)
        {
            Vault vault = FindVault(c.Int("merchant_id"), c.Int("vault_id"));
            return vault == null ? Fail("vault does not exist in this merchant") : new { r = 0, m = "success", data = vault.Permissions };
        }

        private object AccessAdd(Call c)
        {
            Vault vault = FindVault(c.Int("merchant_id"), c.Int("vault_id"));
            StubUser user = FindUser(c.Int("user_id"));
            if (vault == null) return Fail("vault does not exist in this merchant");
            if (user == null) return Fail("user " + c.Int("user_id") + " does not exist");
            if (vault.Permissions.Any(p => p.user_id == user.uid)) return Fail("user " + user.uid + " already has access to this vault");
            vault.Permissions.Add(new Permission
            {
                id = ++_lastId,
                merchant_id = vault.merchant_id,
                user_id = user.uid,
                username = user.username,
                vault_idvault_id = vault.vault_id,
                access_code = c.Int("access_code"),
                created = Now(),
                modified = Now()
            });
            return Ok();
        }

        private object AccessMod(Call c)
        {
            Permission permission = FindVault(c.Int("merchant_id"), c.Int("vault_id"))?.Permissions.FirstOrDefault(p => p.id == c.Int("id"));
            if (permission == null) return Fail("permission does not exist");
            permission.access_code = c.Int("access_code");
            permission.enable = c.Int("enabled");
            permission.modified = Now();
            return Ok();
        }
        #endregion

        #region keys
        private object KeyGenerate(Call c)
        {
            string[] parts = c["QRData"].Trim('[', ']').Split(',', 2);
            _pendingParts = parts.Length == 2 ? parts : new[] { RandomNumberGenerator.GetHexString(32), RandomNumberGenerator.GetHexString(32) };
            var img = new List<string>();
            foreach (string part in _pendingParts)
            {
                KeyParts.Add(part);
                img.Add(c.BaseUrl + "/security/key/img/" + (KeyParts.Count - 1));
            }
            return new { r = 0, m = "success", img };
        }

        private object KeyCombine(Call c)
        {
            if (_pendingParts == null) return Fail("no key parts were generated");
            _keys.Add(new Key
            {
                id = ++_lastId,
                name = c["name"],
                encryption = "AES-256",
                lastUpdate = DateTime.Now,
                expiration = DateTime.Now.AddYears(1).ToString("yyyy-MM-dd"),
                Parts = _pendingParts
            });
            _pendingParts = null;
            return Ok();
        }

        private object KeyMod(Call c)
        {
            Key key = _keys.FirstOrDefault(k => k.id == c.Int("id"));
            if (key == null) return Fail("key does not exist");
            if (c["name"] != "") key.name = c["name"];
            key.active = c.Int("active");
            key.lastUpdate = DateTime.Now;
            return Ok();
        }

        private object KeyDelete(Call c) =>
            _keys.RemoveAll(k => k.id == c.Int("id")) > 0 ? Ok() : Fail("key does not exist");
        #endregion
    }
}
