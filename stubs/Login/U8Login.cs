// 替身：套件的 COM 登录组件 U8Login.clsLogin（Mono 没有 COM，组件也不可得）。new U8Login.clsLogin()
// 经 CoClass 得到 clsLoginClass；ConstructLoginEx 从 .NET 登录的信息填好各属性。
using System;
using System.IO;
using System.Runtime.InteropServices;
using UFSoft.U8.Framework.LoginContext;

namespace U8Login
{
    [ComImport, Guid("3DEF0145-E1BE-4D82-BD72-AB5939CDDAA8"), CoClass(typeof(clsLoginClass))]
    public interface clsLogin : _clsLogin
    {
    }

    [Guid("72A6FADA-FE26-46BD-A921-BFD1179C1E1E"), ProgId("U8Login.clsLogin"), ClassInterface(ClassInterfaceType.None)]
    public class clsLoginClass : clsLogin
    {
        UserData data;
        string taskId;

        public string cUserId => data?.UserId;
        /// <summary>账套数据库的 OLE DB 连接串。</summary>
        public string UfDbName => data?.ConnString;
        public string UfDbPath => data?.ConnString;
        public string UFDataConnstringForNet => data?.DataConnStringForNet;
        public string cAccName => data?.AccName;
        public string cIYear => data?.Year;
        public string cServer => data?.AppServer;
        public DateTime CurDate => data?.OperDate ?? DateTime.Today;
        public string DataSource => data == null ? null : data.DataSource + "@" + data.AccId;
        public string cAcc_Id => data?.AccId;
        public string LanguageRegion => "zh-CN";

        public string GetIstallPath()
        {
            return Path.GetDirectoryName(typeof(clsLoginClass).Assembly.Location);
        }

        public void set_TaskId(ref string pVal)
        {
            taskId = pVal;
        }

        /// <summary>
        /// 以 .NET 登录的令牌构造；令牌须仍有效，信息取 LoginUserData（调用方可能改过用户），未给时取令牌的。
        /// </summary>
        public bool ConstructLoginEx(string userToken, object LoginUserData)
        {
            UserData session = UFSoft.U8.Framework.Login.UI.clsLogin.Find(userToken);
            if (session == null) return false;
            data = LoginUserData as UserData ?? session;
            return true;
        }

        public void ShutDown()
        {
            data = null;
        }
    }
}
