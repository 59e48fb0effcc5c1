/*
 * Entity for a task row, plus a static Current slot that every thread in the process shares;
 * ToString gives a one-line summary of the task's key fields.
 */
namespace peldavik.U8.GC.Entity
{
    using System;

    /// <summary>
    /// 集团整理任务实体
    /// 对应数据库的GC_TASK表
    /// </summary>
    public class GCTask
    {
        /// <summary>
        /// 正在执行的协同任务（自动协同在执行前设置，结束后清空）
        /// </summary>
        public static GCTask Current { get; set; }

        public long autoId { get; set; }

        /// <summary>
        /// 标识是否是主任务(各个层级的生成单据任务)
        /// 而不是集团整理的那个任务
        /// </summary>
        public bool bMainTask { get; set; }

        /// <summary>
        /// 标识是否是集团整理任务(此时会移动单据)
        /// </summary>
        public bool bGCTask { get; set; }
        public Nullable<long> fatherId { get; set; }
        public Nullable<long> cSourceId { get; set; }
        public Nullable<long> cVoucherId { get; set; }
        public string cVoucherType { get; set; }
        public string cVoucherNo { get; set; }
        public string cDatabaseName { get; set; }
        public string cLineNo { get; set; }
        public string cAccId { get; set; }
        public string cPk { get; set; }
        public Nullable<DateTime> dInputTime { get; set; }
        public Nullable<DateTime> dMakeTime { get; set; }
        public string cErrorDesc { get; set; }
        public Nullable<int> iErrorCounts { get; set; }
        public int iGride { get; set; }
        public string cStatus { get; set; }
        public Nullable<bool> bAutoAudit { get; set; }
        public string cMem { get; set; }
        public byte[] ufts { get; set; }

        public bool RouteChanged { get; set; }

        /// <summary>
        /// Labels differ from property names: cPk prints as Group, cLineNo as Route and
        /// cVoucherType as CardNumber, and null values print empty. Example: "TaskID=5, Group=G1,
        /// Route=R1, Account=001, CardNumber=01, VoucherCode=0001, VoucherId=".
        /// </summary>
        public override string ToString() {
            return $"TaskID={autoId}, Group={cPk}, Route={cLineNo}, Account={cAccId}, CardNumber={cVoucherType}, VoucherCode={cVoucherNo}, VoucherId={cVoucherId}";
        }
    }
}
