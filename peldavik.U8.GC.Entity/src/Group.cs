namespace peldavik.U8.GC.Entity
{
    using System;

    /// <summary>
    /// 集团账套信息实体
    /// 对应数据库的GC_RECORD表
    /// </summary>
    public class Group
    {
        /// <summary>
        /// gcCode
        /// </summary>
        public string Code { get; set; }

        /// <summary>
        /// gcName
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// PK
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// dataServer
        /// </summary>
        public string DbServer { get; set; }

        /// <summary>
        /// GetGroup never fills this, so it stays null unless set elsewhere.
        /// </summary>
        public string SaPwd { get; set; }

        /// <summary>
        /// Also left null by GetGroup.
        /// </summary>
        public string DbName { get; set; }

        /// <summary>
        /// appServer
        /// </summary>
        public string AppServer { get; set; }

        /// <summary>
        /// defaultOperator
        /// </summary>
        public string DefaultUser { get; set; }

        /// <summary>
        /// Not read from the registration; null unless assigned.
        /// </summary>
        public string DefaultUserPwd { get; set; }

        /// <summary>
        /// nDataSource
        /// </summary>
        public string DataSource { get; set; }

        /// <summary>
        /// account
        /// </summary>
        public string AccId { get; set; }
        /// <summary>
        /// Filled from the accountName column.
        /// </summary>
        public string AccName { get; set; }

        /// <summary>
        /// bMainAccount
        /// </summary>
        public bool IsMainAcc { get; set; }

        /// <summary>
        /// bUsed
        /// </summary>
        public bool Enabled { get; set; }
    }
}
