// 替身：登录服务的登录信息 UFSoft.U8.Framework.LoginContext.UserData（真实登录服务在此机器上不可得；
// 公开成员只有调用方读写的那些）。
using System;

namespace UFSoft.U8.Framework.LoginContext
{
    /// <summary>
    /// 审核人。
    /// </summary>
    public class Auditor
    {
        public string AuditorId { get; set; }
        public string AuditorName { get; set; }
    }

    /// <summary>
    /// 一次登录的信息；ConstructLoginEx 由它构造 COM 登录对象。
    /// </summary>
    public class UserData
    {
        public UserData()
        {
            Auditor = new Auditor();
        }

        /// <summary>账套数据库的 OLE DB 连接串。</summary>
        public string ConnString { get; set; }
        public string UserId { get; set; }
        public string UserName { get; set; }
        public Auditor Auditor { get; set; }

        internal string AppServer, DataSource, AccId, AccName, Year, DataConnStringForNet;
        internal DateTime OperDate;
    }
}
