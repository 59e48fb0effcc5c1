/*
 * Saves and audits sales orders by making late-bound calls into U8's sales-order COM voucher
 * component. Save loads the caller's head and body XML and returns the new voucher ID in message.
 * Audit reloads a stored voucher's XML by ID and submits it for verification. Both methods run a
 * two-step Init with the system object flagged SA/CS, and they collect every COM object so that
 * finally can release it.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using peldavik.U8.GC.Entity.Data;

namespace peldavik.U8.GC.Service.Biz
{
    class SalesOrderVoucher : IVoucherCO
    {
        #region IVoucherCO 成员

        public string CardNumber
        {
            // This value is also the voucher key that Audit passes to VoucherData.GetVoucherInfo.
            get { return "17"; }
        }

        public string BizNotifyEventId
        {
            get { return "17.Created"; }
        }

        public bool Save(U8Login.clsLogin login, string domHead, string domBody, out string message)
        {
            message = null;

            List<object> list = new List<object>();
            // The connection is created before try so that finally can check its state even when
            // COM creation throws.
            var conn = new ADODB.Connection();
            #region 释放资源
            list.Add(conn);
            #endregion
            try
            {
                dynamic currentVoucher = Interop.CreateComObject("VoucherCO_Sa.ClsVoucherCO_SA");
                #region 释放资源
                list.Add(currentVoucher);
                #endregion

                #region 初始化单据保存服务
                dynamic sys = Interop.CreateComObject("USSAServer.clsSystem");
                #region 释放资源
                list.Add(sys);
                #endregion
                // The first Init reports failure through its return value. A default text is
                // filled in when the component leaves message empty.
                if (!currentVoucher.Init(sys, login, ref message))
                {
                    if (string.IsNullOrEmpty(message)) message = "初始化销售订单保存服务错误。";
                    return false;
                }

                //*******************************
                //设置标志量
                sys.cModeCode = "SA";
                // These flags are set between the two Init calls because the second call reads
                // sUseMode2 back from sys.
                sys.sUseMode2 = "CS";
                //*******************************

                conn.Open(login.UfDbName, "", "", -1);
                //保存处理(先不走规则引擎)
                currentVoucher.Init(12, login, conn, sys.sUseMode2, sys);
                #endregion

                // This value is passed by ref. If it is still null or "0" after saving, the save
                // counts as a failure.
                object voucherId = 0;

                MSXML2.DOMDocument dom = new MSXML2.DOMDocument();
                list.Add(dom);
                dom.loadXML(domHead);
                MSXML2.DOMDocument domBd = new MSXML2.DOMDocument();
                list.Add(domBd);
                domBd.loadXML(domBody);

                // A non-empty returned string is the component's error text.
                message = currentVoucher.SaveForGC(sys, dom, domBd, 0, ref voucherId);
                string bodyStr = domBd.xml;

                if (!string.IsNullOrEmpty(message)) return false;
                if (voucherId == null || voucherId.ToString() == "0")
                {
                    message = "单据保存服务未返回已生成的单据ID。";
                    return false;
                }

                // On success, message holds the new voucher ID instead of an error, so callers
                // must check the return value to tell which it is.
                message = voucherId.ToString();
                return true;
            }
            catch (Exception ex)
            {
                // The exception's full text is returned rather than rethrown.
                message = string.Format("单据保存服务异常：{0}", ex);
                return false;
            }
            finally
            {
                // The connection is closed only if it is open, because an earlier failure can
                // leave it unopened.
                if (conn.State == (int)ADODB.ObjectStateEnum.adStateOpen) conn.Close();
                //释放一下中间生成的COM
                list.ForEach((com) =>
                {
                    if (com != null && System.Runtime.InteropServices.Marshal.IsComObject(com)) System.Runtime.InteropServices.Marshal.ReleaseComObject(com);
                });
            }
        }

        public bool Audit(U8Login.clsLogin login, string voucherId, out string message)
        {
            message = null;

            List<object> list = new List<object>();
            // There is no catch here, so exceptions reach the caller, while finally still releases
            // the COM objects.
            try
            {
                dynamic currentVoucher = Interop.CreateComObject("VoucherCO_Sa.ClsVoucherCO_SA");
                #region 释放资源
                list.Add(currentVoucher);
                #endregion

                #region 初始化单据保存服务
                dynamic sys = Interop.CreateComObject("USSAServer.clsSystem");
                #region 释放资源
                list.Add(sys);
                #endregion
                if (!currentVoucher.Init(sys, login, ref message))
                {
                    if (string.IsNullOrEmpty(message)) message = "初始化销售订单服务错误。";
                    return false;
                }

                //*******************************
                //设置标志量
                sys.cModeCode = "SA";
                sys.sUseMode2 = "CS";
                //*******************************

                currentVoucher.Init(12, login, null, sys.sUseMode2, sys);
                #endregion

                object voucherId_Rtn = 0;
                var vouch = VoucherData.GetVoucherInfo(this.CardNumber, null);
                // voucherId must parse as Int64, for example "1024", or Parse throws. Only the
                // first returned XML string is verified.
                var vouchs = VoucherData.GetVoucherData(vouch, Int64.Parse(voucherId), login.UfDbName);
                if (vouchs == null || vouchs.Count() == 0) throw new Exception("未获取单据数据。");
                MSXML2.DOMDocument dom = new MSXML2.DOMDocument();
                list.Add(dom);
                dom.loadXML(vouchs.First());
                message = currentVoucher.VerifyVouch(sys, dom, true);

                if (!string.IsNullOrEmpty(message)) return false;
                return true;
            }
            finally
            {
                //释放一下中间生成的COM
                list.ForEach((com) =>
                {
                    if (com != null && System.Runtime.InteropServices.Marshal.IsComObject(com)) System.Runtime.InteropServices.Marshal.ReleaseComObject(com);
                });
            }
        }
        #endregion
    }
}
