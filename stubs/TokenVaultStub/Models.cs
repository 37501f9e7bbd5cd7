// Stand-in for the Token Vault backend that backstage calls: the records it keeps in memory, shaped
// as backstage's models read them; public fields are kept but not sent.
using System;
using System.Collections.Generic;

namespace TokenVaultStub
{
    public class StubUser
    {
        public int uid { get; set; }
        public string username { get; set; }
        public string name { get; set; }
        public string password;
        public int enabled { get; set; } = 1;
        /// <summary>
        /// null: not in the admin list; otherwise the admin entry's enabled flag.
        /// </summary>
        public int? admin;
    }

    public class Merchant
    {
        public int merchant_id { get; set; }
        public string name { get; set; }
        public int enabled { get; set; } = 1;
        public DateTime creation_date { get; set; }
        public HashSet<int> Users = new HashSet<int>();
    }

    public class Vault
    {
        public int vault_id { get; set; }
        public int merchant_id { get; set; }
        public string name { get; set; }
        public string url { get; set; }
        public string desc { get; set; }
        public int type { get; set; }
        public int enabled { get; set; } = 1;
        public DateTime created { get; set; }
        public int tokenCount => Fields.Count;
        public int userCount => Permissions.Count;
        public List<Field> Fields = new List<Field>();
        public List<Permission> Permissions = new List<Permission>();
    }

    public class Field
    {
        public int id { get; set; }
        public string name { get; set; }
        public string desc { get; set; }
        public string format_exp { get; set; }
        public int Enabled { get; set; }
        public List<FieldUser> users { get; set; } = new List<FieldUser>();
        public List<Mask> masks { get; set; } = new List<Mask>();
    }

    public class FieldUser
    {
        public int id { get; set; }
        public string username { get; set; }
        public int allow_decrypt { get; set; }
        public int allow_new { get; set; }
        public int allow_update { get; set; }
        public int allow_del { get; set; }
        public List<int> masks { get; set; }
        public int default_mask_id { get; set; }
    }

    public class Mask
    {
        public int id { get; set; }
        public string name { get; set; }
        public int type { get; set; }
        public string setting { get; set; }
        public int mask { get; set; }
        public int size_init { get; set; }
        public int size_end { get; set; }
    }

    public class Permission
    {
        public int id { get; set; }
        public int merchant_id { get; set; }
        public int user_id { get; set; }
        public string username { get; set; }
        public int vault_idvault_id { get; set; }
        public int access_code { get; set; }
        public int enable { get; set; } = 1;
        public string created { get; set; }
        public string modified { get; set; }
    }

    public class Key
    {
        public int id { get; set; }
        public string name { get; set; }
        public string encryption { get; set; }
        public DateTime lastUpdate { get; set; }
        public int active { get; set; }
        public string expiration { get; set; }
        public string[] Parts;
    }
}
