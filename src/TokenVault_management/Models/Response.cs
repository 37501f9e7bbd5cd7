using System;
using System.Collections.Generic;


namespace TokenVault_management.Models
{
    /// <summary>
    /// Response Model : 
    ///     r : status (1:成功, -1 :失敗 )
    ///     count : 資料筆數
    ///     m : 詳細狀態描述
    ///     data : 資料本體
    ///     img : 圖片
    ///     flags : 除錯資訊
    ///     failInfo : 錯誤原因
    /// </summary>
    public class Response
    {
        /// <summary>
        /// Status code returned by the backend; the summary above lists 1 for success and -1 for
        /// failure.
        /// </summary>
        public int r { get; set; }
        public int count { get; set; }
        public System.Object m { get; set; }
        public System.Object data { get; set; }
        public string[] img { get; set; }
        public string flags { get; set; }
        public List<String> failInfo { get; set; }
    }
}
