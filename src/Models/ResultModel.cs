namespace backstage.Models
{
    /// <summary>
    /// Outcome of a backend call. Data holds the raw response body as a string on success; Message
    /// is set only on failure.
    /// </summary>
    public class ResultModel
    {
        /// <summary>
        /// 執行成功失敗
        /// </summary>
        public bool IsSuccess { get; set; }

        /// <summary>
        /// 回復的訊息
        /// </summary>
        public string Message { get; set; }
        
        /// <summary>
        /// 回覆的資料
        /// </summary>
        public object Data { get; set; }

    }
}
