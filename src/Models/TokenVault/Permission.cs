/*
 * Data holder for one user's access record on a vault under a merchant.
 */
namespace backstage.Models.TokenVault
{
    public class Permission
    {
        public int id { get; set; }
        public int merchant_id { get; set; }
        public int user_id { get; set; }
        public string username { get; set; }
        public int vault_idvault_id { get; set; }
        public int access_code { get; set; }
        public int enable { get; set; }
        /// <summary>
        /// Timestamps are kept as strings, so no date parsing happens here.
        /// </summary>
        public string created { get; set; }
        public string modified { get; set; }
    }
}
