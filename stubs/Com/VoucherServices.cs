// 替身：套件的单据业务 COM 服务（按 ProgId 创建）：销售单据服务 VoucherCO_Sa.ClsVoucherCO_SA、
// 销售系统对象 USSAServer.clsSystem、采购单据服务 USERPCO.VoucherCO、业务通知 UFIDA.U8.BizNotify.NotifyService。
// 真实服务不可得，这里只有调用方用到的成员：初始化成功，保存与审核一律以说明文字拒绝，通知不做事。
using System.Runtime.InteropServices;

namespace USSAServer
{
    [ProgId("USSAServer.clsSystem")]
    public class clsSystem
    {
        public string cModeCode { get; set; }
        public string sUseMode2 { get; set; }
        public bool bManualTrans { get; set; }

        public bool Init(object login, ref string message)
        {
            return login != null;
        }
    }
}

namespace VoucherCO_Sa
{
    [ProgId("VoucherCO_Sa.ClsVoucherCO_SA")]
    public class ClsVoucherCO_SA
    {
        internal const string Refused = "单据业务服务不可用：替身不保存也不审核单据。";

        public bool Init(object sys, object login, ref string message)
        {
            return login != null;
        }

        public void Init(int mode, object login, object conn, string useMode, object sys)
        {
        }

        public string SaveForGC(object sys, object domHead, object domBody, int mode, ref object voucherId)
        {
            return Refused;
        }

        public string VerifyVouch(object sys, object dom, bool verify)
        {
            return Refused;
        }

        public string VerifyVouch(object dom, bool verify)
        {
            return Refused;
        }

        public string Rd01ToDisp(object conn, string voucherId, ref string message)
        {
            message = Refused;
            return null;
        }
    }
}

namespace USERPCO
{
    [ProgId("USERPCO.VoucherCO")]
    public class VoucherCO
    {
        public bool bCheckRight { get; set; }

        public bool IniLogin(object login, out string message)
        {
            message = null;
            return login != null;
        }

        public bool Insert(string cardNumber, object domHead, object domBody, object domPosition, ref string message, object conn,
            ref string newId, ref MSXML2.DOMDocument domReturn, ref bool saveSuccess, ref bool checkSuccess, bool a, string b, bool c)
        {
            message = VoucherCO_Sa.ClsVoucherCO_SA.Refused;
            return false;
        }

        public bool Verify(string cardNumber, string voucherId, ref string message, object conn, object domPosition,
            ref MSXML2.DOMDocument domHead, bool a, bool b)
        {
            message = VoucherCO_Sa.ClsVoucherCO_SA.Refused;
            return false;
        }
    }
}

namespace UFIDA.U8.BizNotify
{
    [ProgId("UFIDA.U8.BizNotify.NotifyService")]
    public class NotifyService
    {
        public void send(string cardNumber, string eventId, string voucherId, object login)
        {
        }
    }
}
