namespace peldavik.U8.GC.Entity
{
    /// <summary>
    /// 单据状态
    /// </summary>
    public enum VoucherState
    {
        /// <summary>
        /// 已审核
        /// </summary>
        Final = 0,
        /// <summary>
        /// 未审核
        /// </summary>
        None = 1
    }
    /// <summary>
    /// 流转方式
    /// </summary>
    public enum TradeFlow
    {
        /// <summary>
        /// 未知
        /// </summary>
        None = 0,
        /// <summary>
        /// 供应商到客户
        /// </summary>
        VendorToCustomer = 1,
        /// <summary>
        /// 客户到供应商
        /// </summary>
        CustomerToVendor = 2
    }
    /// <summary>
    /// 往来单位类型
    /// </summary>
    public enum TraderType
    {
        /// <summary>
        /// 客户
        /// </summary>
        Customer,
        /// <summary>
        /// 供应商
        /// </summary>
        Vender
    }
    /// <summary>
    /// 映射规则类型
    /// </summary>
    public enum MappingRule
    {
        /// <summary>
        /// The members have no explicit values, so their order fixes the numbers 0, 1, 2.
        /// </summary>
        Value,
        Trade,
        Script
    }
    /// <summary>
    /// 协同任务执行状态
    /// </summary>
    public enum TaskStatus
    {
        /// <summary>
        /// 已放弃
        /// </summary>
        Abort = -2,
        /// <summary>
        /// 未完成
        /// </summary>
        Prepare = -1,
        /// <summary>
        /// 已生成
        /// </summary>
        Ready = 0,
        /// <summary>
        /// 已更新
        /// </summary>
        Successed = 1,
        /// <summary>
        /// 异常，需要手工重试
        /// </summary>
        Fail = 2,
    }
}
