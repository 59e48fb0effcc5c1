namespace peldavik.U8.GC.ArchivesEntity
{
    using System;

    /// <summary>
    /// 档案协同任务实体
    /// 对应系统库的GC_ArchivesTaskLog表
    /// </summary>
    public class GCTask
    {
        public long autoId { get; set; }
        /// <summary>
        /// 来源账套的集团登记编码(gcCode)
        /// </summary>
        public string cPk { get; set; }
        /// <summary>
        /// 目标账套的集团登记编码(gcCode)
        /// </summary>
        public string cTargetPk { get; set; }
        /// <summary>
        /// 来源账套库
        /// </summary>
        public string cDatabaseName { get; set; }
        public string cTargetDatabaseName { get; set; }
        public string cTargetAccId { get; set; }
        /// <summary>
        /// 档案表名
        /// </summary>
        public string cTableName { get; set; }
        /// <summary>
        /// 档案编码
        /// </summary>
        public string cCodeID { get; set; }
        /// <summary>
        /// 档案编码字段
        /// </summary>
        public string cIDFieldName { get; set; }
        /// <summary>
        /// 操作类型：1 新增，2 修改，3 删除
        /// </summary>
        public string cOperativeType { get; set; }
        /// <summary>
        /// 目标账套的登录日期
        /// </summary>
        public DateTime dLandDate { get; set; }
        public string cStatus { get; set; }
        public Nullable<int> iErrorCounts { get; set; }
        public string cErrorDesc { get; set; }
    }

    /// <summary>
    /// 档案协同任务状态（取值与 peldavik.U8.GC.Entity.TaskStatus 相同）
    /// </summary>
    public enum TaskStatus
    {
        /// <summary>
        /// 已放弃
        /// </summary>
        Aborted = -2,
        /// <summary>
        /// 新任务，等待协同
        /// </summary>
        TNew = 0,
        /// <summary>
        /// 已协同
        /// </summary>
        Success = 1,
        /// <summary>
        /// 协同失败
        /// </summary>
        Failed = 2,
    }

    /// <summary>
    /// 档案数据的产生操作
    /// </summary>
    public enum StateType
    {
        /// <summary>
        /// 新增
        /// </summary>
        Add = 1,
        /// <summary>
        /// 修改
        /// </summary>
        Modify = 2,
    }
}
