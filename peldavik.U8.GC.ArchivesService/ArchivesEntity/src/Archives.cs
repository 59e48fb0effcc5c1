namespace peldavik.U8.GC.ArchivesEntity
{
    using System.Data;

    /// <summary>
    /// 档案协同设置（账套库GC_ArchivesCooperate表的一行）
    /// </summary>
    public class Archivesinfo
    {
        /// <summary>
        /// 档案中文名
        /// </summary>
        public string CNTableName { get; set; }
    }

    /// <summary>
    /// 要协同的一条档案：档案服务用的行XML，以及各档案表助手复制的相关行（每个表一个DataTable，TableName为表名）
    /// </summary>
    public class Archives
    {
        public string TableName { get; set; }
        public StateType StateType { get; set; }
        /// <summary>
        /// 档案行：&lt;表名 opt='1'&gt;&lt;编码字段&gt;编码&lt;/编码字段&gt;&lt;列&gt;值&lt;/列&gt;...&lt;/表名&gt;，空值的列不写
        /// </summary>
        public string RowXml { get; set; }

        /// <summary>
        /// 来源档案行
        /// </summary>
        internal DataTable Row { get; set; }

        /// <summary>
        /// 人事代码(hr_ct000)
        /// </summary>
        public DataTable HRPTyep { get; set; }
        public DataTable personpic { get; set; }
        public DataTable HR_hi_jobinfos { get; set; }
        public DataTable HR_HI_BankAccount { get; set; }
        public DataTable HR_TM_PersonDutyClass { get; set; }
        /// <summary>
        /// 业务员(Person)
        /// </summary>
        public DataTable person { get; set; }
        public DataTable userhrpersoncontro { get; set; }
        /// <summary>
        /// 项目(fitem)
        /// </summary>
        public DataTable FItem { get; set; }
        /// <summary>
        /// 分类(tradeclass)
        /// </summary>
        public DataTable TCs { get; set; }
        /// <summary>
        /// 币种(foreigncurrency)
        /// </summary>
        public DataTable BZ { get; set; }
        /// <summary>
        /// 客户级别(customerrank)
        /// </summary>
        public DataTable CRK { get; set; }
        /// <summary>
        /// 存货图片(Inventory_Pic)
        /// </summary>
        public DataTable Pic { get; set; }
        /// <summary>
        /// 客户图片(Customer_Pic)
        /// </summary>
        public DataTable CusPic { get; set; }
    }
}
