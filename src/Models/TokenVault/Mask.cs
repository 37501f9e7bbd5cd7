namespace backstage.Models.TokenVault
{
	/// <summary>
	/// 欄位遮罩 JSON Body
	/// </summary>
    public class Mask
    {
        /// <summary>
        /// 遮罩 編號
        /// </summary>
        public int id { get; set; }
        /// <summary>
        /// 遮罩 名稱
        /// </summary>
        public string name { get; set; }
        /// <summary>
        /// 遮罩 類型
        /// 1:簡稱mask, 只遮罩這段字串
        /// 2:正規表達式
        /// </summary>
        public int type { get; set; }
        /// <summary>
        ///  1:唯一, 0:非唯一
        /// </summary>
        public int is_unique { get; set; }
		// <summary>
		// 設定該參數的值 :   1: 算數字, 2:英文字母, 3:英數字
		// </summary>
		public string setting { get; set; }
		/// <summary>
		/// 遮罩開始的字元數
		/// </summary>
		public int size_init { get; set; }
        /// <summary>
        /// 遮罩結束的字元數
        /// </summary>
        public int size_end { get; set; }
		/// <summary>
		/// 開啟 或 關閉(平常都是開啟的) 也是特殊字元
		/// </summary>
		public int mask { get; set; }
		/// <summary>
		/// n: 數字,
		// a: 英文字母,
		// c: 字母與數字
		/// </summary>
		public string toskip { get; set; }
    }
}
