namespace UFIDA.U8.UAP.GcRegister
{
    /// <summary>
    /// 账套信息
    /// </summary>
    public class AccountInfo
    {
        /// <summary>
        /// 数据源
        /// </summary>
        public string Datasource { get; set; }

        /// <summary>
        /// 账套Id
        /// </summary>
        public string AccountId { get; set; }

        /// <summary>
        /// 账套名
        /// </summary>
        public string AccountName { get; set; }

        /// <summary>
        /// 是否启用GC
        /// </summary>
        public bool EnableGC { get; set; }
    }
}
