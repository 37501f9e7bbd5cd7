using System;
using System.Collections.Generic;

namespace backstage.Models.Keys
{
    /// <summary>
    /// key1 and key2 carry key material, so avoid logging instances or putting them in query
    /// strings.
    /// </summary>
    public class Key
    {
        /// <summary>
        /// 密鑰 編號
        /// </summary>
        public int id { get; set; }
        /// <summary>
        /// 密鑰 名稱
        /// </summary>
        public string name { get; set; }
        /// <summary>
        /// 密鑰 加密形式
        /// </summary>
        public string encryption { get; set; }
        /// <summary>
        /// 密鑰 更新時間
        /// </summary>
        public DateTime lastUpdate { get; set; }
        /// <summary>
        /// 0 : Deactive
        /// 1 : Primary
        /// 2 : Secondary
        /// </summary>
        public int active { get; set; }
        /// <summary>
        /// 密鑰 失效時間
        /// </summary>
        public string expiration { get; set; }
        /// <summary>
        /// 圖片網址(無)
        /// </summary>
        public string[] img { get; set; }
        /// <summary>
        /// 金鑰1
        /// </summary>
        public string key1 { get; set; }
        /// <summary>
        /// 金鑰2
        /// </summary>
        public string key2 { get; set; }
    }
	/// <summary>
	/// 密鑰資訊
	/// </summary>
    public class ListKeysResponse
    {
		/// <summary>
		/// 1 : 成功
		/// </summary>
        public int r { get; set; }
		/// <summary>
		/// 詳細狀態的描述
		/// </summary>
        public string m { get; set; }
		/// <summary>
		/// 密鑰資訊
		/// </summary>
        public List<Key> d { get; set; }
        /// <summary>
        /// Diagnostic text from the backend, as in the other response models.
        /// </summary>
        public string flags { get; set; }
    }

}
