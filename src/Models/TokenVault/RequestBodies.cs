namespace backstage.Models.TokenVault
{
    /// <summary>
    /// 使用者清單查詢 JSON Body : types
    /// </summary>
    public class b<T>
    {
        public b(T types) { this.types = types; }
        public T types { get; }
    }

    /// <summary>
    /// 部門加入使用者 JSON Body
    /// </summary>
    public class c<T1, T2>
    {
        public c(T1 uid, T2 merchant_id) { this.uid = uid; this.merchant_id = merchant_id; }
        public T1 uid { get; }
        public T2 merchant_id { get; }
    }

    /// <summary>
    /// 欄位使用者新增 JSON Body
    /// </summary>
    public class e<T1, T2, T3, T4, T5, T6, T7, T8, T9>
    {
        public e(T1 action, T2 user_id, T3 field_id, T4 allow_decrypt, T5 allow_new, T6 allow_update, T7 allow_del, T8 masks, T9 default_mask_id)
        {
            this.action = action;
            this.user_id = user_id;
            this.field_id = field_id;
            this.allow_decrypt = allow_decrypt;
            this.allow_new = allow_new;
            this.allow_update = allow_update;
            this.allow_del = allow_del;
            this.masks = masks;
            this.default_mask_id = default_mask_id;
        }
        public T1 action { get; }
        public T2 user_id { get; }
        public T3 field_id { get; }
        public T4 allow_decrypt { get; }
        public T5 allow_new { get; }
        public T6 allow_update { get; }
        public T7 allow_del { get; }
        public T8 masks { get; }
        public T9 default_mask_id { get; }
    }

    /// <summary>
    /// 欄位使用者移除 JSON Body
    /// </summary>
    public class g<T1, T2, T3>
    {
        public g(T1 action, T2 user_id, T3 field_id) { this.action = action; this.user_id = user_id; this.field_id = field_id; }
        public T1 action { get; }
        public T2 user_id { get; }
        public T3 field_id { get; }
    }

    /// <summary>
    /// 欄位新增 JSON Body
    /// </summary>
    public class h<T1, T2, T3, T4, T5>
    {
        public h(T1 action, T2 name, T3 desc, T4 format_exp, T5 enabled)
        {
            this.action = action;
            this.name = name;
            this.desc = desc;
            this.format_exp = format_exp;
            this.enabled = enabled;
        }
        public T1 action { get; }
        public T2 name { get; }
        public T3 desc { get; }
        public T4 format_exp { get; }
        public T5 enabled { get; }
    }

    /// <summary>
    /// 遮罩設定 JSON Body
    /// </summary>
    public class i<T1, T2, T3>
    {
        public i(T1 mask, T2 size_init, T3 size_end) { this.mask = mask; this.size_init = size_init; this.size_end = size_end; }
        public T1 mask { get; }
        public T2 size_init { get; }
        public T3 size_end { get; }
    }

    /// <summary>
    /// 遮罩新增 / 修改 JSON Body
    /// </summary>
    public class j<T1, T2, T3, T4, T5, T6>
    {
        public j(T1 action, T2 field_id, T3 name, T4 type, T5 setting, T6 id)
        {
            this.action = action;
            this.field_id = field_id;
            this.name = name;
            this.type = type;
            this.setting = setting;
            this.id = id;
        }
        public T1 action { get; }
        public T2 field_id { get; }
        public T3 name { get; }
        public T4 type { get; }
        public T5 setting { get; }
        public T6 id { get; }
    }

    /// <summary>
    /// 遮罩刪除 JSON Body
    /// </summary>
    public class k<T1, T2>
    {
        public k(T1 action, T2 id) { this.action = action; this.id = id; }
        public T1 action { get; }
        public T2 id { get; }
    }
}
