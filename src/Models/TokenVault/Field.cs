using backstage.Models.Users;
using System.Collections.Generic;

namespace backstage.Models.TokenVault
{
    /// <summary>
    /// Enabled is capitalised here, unlike enabled on FieldForCreate; JSON binding and query
    /// generation use the exact property name.
    /// </summary>
    public class Field
    {
        /// <summary>
        /// Token欄位 編號
        /// </summary>
        public int id { get; set; }
        /// <summary>
        /// Token欄位 名稱
        /// </summary>
        public string name { get; set; }
        /// <summary>
        /// Token欄位 介紹
        /// </summary>
        public string desc { get; set; }
        /// <summary>
        /// Token欄位 有效期限
        /// 欄位有效時間
        /// </summary>
        public string format_exp { get; set; }
        /// <summary>
        /// Token欄位 是否可使用
        /// </summary>
        public int Enabled { get; set; }
        /// <summary>
        /// Token欄位 密鑰編號
        /// </summary>
        public string key_id { get; set; }
        /// <summary>
        /// 有此欄位權限的使用者
        /// </summary>
        public List<User> users { get; set; }
        /// <summary>
        /// Token欄位的遮罩
        /// </summary>
        public List<Mask> masks { get; set; }
    }
    /// <summary>
    /// 欄位新增 JSON Body
    /// </summary>
    public class FieldForCreate
    {
        /// <summary>
        /// Both ids are required to place the new field under the right vault of the right
        /// merchant.
        /// </summary>
        public int merchant_id { get; set; }
        public int vault_id { get; set; }
        /// <summary>
        /// 欄位名稱
        /// </summary>
        public string name { get; set; }
        /// <summary>
        /// 欄位介紹
        /// </summary>
        public string desc { get; set; }
        /// <summary>
        /// 欄位存續時間
        /// </summary>
        public string format_exp { get; set; }
        /// <summary>
        /// 是否啟用此欄位
        /// </summary>
        public int enabled { get; set; }
    }
    /// <summary>
    /// 欄位查詢 回應 JSON Body
    /// </summary>
    public class FieldsResponse
    {
        public int r { get; set; }
        public string m { get; set; }
        /// <summary>
        /// 錯誤原因
        /// </summary>
        public string flags { get; set; }
        /// <summary>
        /// Holds failure reasons when r signals an error; may be null on success.
        /// </summary>
        public List<string> failInfo { get; set; } 

        /// <summary>
        /// TokenVaultResponse底下所有欄位的資訊
        /// 每一個欄位的資訊
        /// </summary>
        public List<Field> fields { get; set; } 
    }
}
