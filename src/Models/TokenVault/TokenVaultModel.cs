using System;
using System.Collections.Generic;

namespace backstage.Models.TokenVault
{
    /// <summary>
    /// TokenVault
    /// </summary>
    public class TokenVault
    {
        /// <summary>
        /// Token保險庫 編號
        /// </summary>
        public int vault_id { get; set; }
        /// <summary>
        /// 特店 編號
        /// </summary>
        public int merchant_id { get; set; }
        /// <summary>
        /// Token保險庫 名稱
        /// </summary>
        public string name { get; set; }
        /// <summary>
        /// Token保險庫 網址
        /// </summary>
        public string url { get; set; }
        /// <summary>
        /// Token保險庫 描述
        /// </summary>
        public string desc { get; set; }
        /// <summary>
        /// Token保險庫 類型
        /// </summary>
        public int type { get; set; }
        /// <summary>
        /// Token保險庫 是否可使用
        /// </summary>
        public int enabled { get; set; }
        /// <summary>
        /// Token保險庫 創建時間
        /// </summary>
        public DateTime created { get; set; }
        /// <summary>
        /// 保險庫底下的所有欄位
        /// 此保險庫 總共有幾個欄位
        /// </summary>
        public int tokenCount { get; set; }
        /// <summary>
        /// 保險庫底下 有幾個管理原
        /// 此保險庫有幾個使用者
        /// </summary>
        public int userCount { get; set; }
    }


    /// <summary>
    /// 保險庫分配
    /// </summary>
    public class TokenVaultForCreate
    {
        /// <summary>
        /// 特店 編號
        /// </summary>
        public int merchant_id { get; set; }        
        /// <summary>
        /// 保險庫名稱
        /// </summary>
        public string name { get; set; }
        /// <summary>
        /// 保險庫介紹
        /// </summary>
        public string description { get; set; }        
        /// <summary>
        /// 保險庫類型
        /// </summary>
        public int type { get; set; } = 1;
        /// <summary>
        /// 保險庫網址
        /// </summary>
        public string url { get; set; } = "";
    }
    /// <summary>
    /// 保險庫回應 JSON Body
    /// </summary>
    public class TokenVaultResponse
    {
        /// <summary>
        /// Status code; see Response for the 1/-1 convention.
        /// </summary>
        public int r { get; set; }
        public string m { get; set; }
        /// <summary>
        /// 異常原因
        /// </summary>
        public string flags { get; set; }
        /// <summary>
        /// 每一個保險庫
        /// </summary>
        public List<TokenVault> info { get; set; }
    }
}
