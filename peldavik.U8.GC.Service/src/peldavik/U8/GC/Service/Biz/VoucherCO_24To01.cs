/*
 * Wraps the U8 sales COM services behind IVoucherCO: Save turns the given order id into a dispatch
 * voucher through Rd01ToDisp and returns the new id in message, while Audit loads voucher type
 * "01" data as XML and passes it to VerifyVouch. Both methods create the COM objects, initialize
 * the system object with the login before the sales service, and release each COM object tracked
 * in glbObjCol in a finally block.
 */
using ADODB;
using MSXML2;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using U8Login;
using peldavik.U8.GC.Entity;
using peldavik.U8.GC.Entity.Data;

namespace peldavik.U8.GC.Service.Biz
{
    /// <summary>
    /// 销售出库单
    /// </summary>
    class VoucherCO_24To01 : IVoucherCO
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// 基表ID
        /// </summary>
        public string CardNumber
        {
            get { return "24To01"; }
        }

        /// <summary>
        /// 用于接收事件消息时识别对应的处理方
        /// </summary>
        public string BizNotifyEventId
        {
            get { return "01.Created"; }
        }

        /// <summary>
        /// Desc:保存(增加/修改)单据，发货单中板房的订单
        /// </summary>
        /// <param name="V24Id">板房的订单id</param>
        /// <param name="domBody">暂不用，传空即可</param>
        public bool Save(clsLogin login, string V24Id, string domBody, out string message)
        {
            message = null;
            //全局对象集合
            var glbObjCol = new List<object>();
            // Created outside the try so the finally block can check its state and release it even
            // when a later step throws.
            ADODB.Connection dbConn = new ADODB.Connection();
            glbObjCol.Add(dbConn);
            try
            {
                dynamic srvSa = Interop.CreateComObject("VoucherCO_Sa.ClsVoucherCO_SA");
                glbObjCol.Add(srvSa);
                dynamic srvSys = Interop.CreateComObject("USSAServer.clsSystem");
                glbObjCol.Add(srvSys);

                //环境初始化
                if (!srvSys.Init(login, ref message))
                {
                    // Falls back to a fixed text when Init fails without reporting a reason.
                    if (string.IsNullOrEmpty(message)) message = "初始化销售模块保存服务错误。";
                    return false;
                }
                // These settings are applied after Init and before srvSa.Init, which receives
                // sUseMode2 as an argument.
                srvSys.cModeCode = "SA";
                srvSys.sUseMode2 = "CS";
                srvSys.bManualTrans = false;

                // The database name is the connection string, with empty user and password and -1
                // (adOptionUnspecified) as options.
                dbConn.Open(login.UfDbName, "", "", -1);
                srvSa.Init(9, login, dbConn, srvSys.sUseMode2, srvSys);// 服务初始化

                string dispId = srvSa.Rd01ToDisp(dbConn, V24Id, ref message);
                log.Info(string.Format("发货单保存服务：返回值={0}，message={1}", dispId, message));
                // An empty id counts as failure, and any service message is kept inside the
                // returned text.
                if (string.IsNullOrEmpty(dispId))
                {
                    if (string.IsNullOrEmpty(message)) message = "服务未返回发货单ID。";
                    else message = string.Format("服务未返回发货单ID。消息：{0}", message);
                    return false;
                }
                else
                {
                    
                    // On success message carries the dispatch voucher id rather than an error.
                    message = dispId;
                    return true;
                }
            }
            catch (Exception ex)
            {
                // The full exception text, including the stack trace, is returned to the caller
                // instead of being thrown.
                message = string.Format("单据保存服务异常：{0}", ex);
                return false;
            }
            finally
            {
                // Closes only an open connection, because Open may have failed or never run.
                if (dbConn.State == (int)ADODB.ObjectStateEnum.adStateOpen) dbConn.Close();

                glbObjCol.ForEach(com =>
                {
                    // Releases each tracked COM reference, skipping null or non-COM entries.
                    if (com != null && System.Runtime.InteropServices.Marshal.IsComObject(com)) System.Runtime.InteropServices.Marshal.ReleaseComObject(com);
                });
            }
        }

        /// <summary>
        /// 审核单据
        /// </summary>
        public bool Audit(clsLogin login, string voucherId, out string message)
        {
            message = null;
            //全局对象集合
            var glbObjCol = new List<object>();

            try
            {
                dynamic srvSa = Interop.CreateComObject("VoucherCO_Sa.ClsVoucherCO_SA");
                glbObjCol.Add(srvSa);
                dynamic srvSys = Interop.CreateComObject("USSAServer.clsSystem");
                glbObjCol.Add(srvSys);

                //环境初始化
                if (!srvSys.Init(login, ref message))
                {
                    if (string.IsNullOrEmpty(message)) message = "初始化发货单服务错误。";
                    return false;
                }
                srvSys.cModeCode = "SA";
                srvSys.sUseMode2 = "CS";
                // Unlike Save, no connection is passed here.
                srvSa.Init(9, login, null, srvSys.sUseMode2, srvSys);

                var tVoucherInfo = VoucherData.GetVoucherInfo("01", null);
                // long.Parse throws on a non-numeric voucherId, and because Audit has no catch,
                // that exception reaches the caller.
                var data = VoucherData.GetVoucherData(tVoucherInfo, long.Parse(voucherId), login.UfDbName);
                // Missing data throws rather than returning false.
                if (data == null || data.Count() == 0) throw new Exception("未获取单据数据。");

                var doc = new MSXML2.DOMDocument();
                glbObjCol.Add(doc);
                // Only the first XML string is loaded and audited.
                doc.loadXML(data.First());

                // An empty result means the audit passed, and any other text is returned as the
                // failure reason.
                message = srvSa.VerifyVouch(doc, true);
                if (!string.IsNullOrEmpty(message))
                {
                    return false;
                }

                return true;
            }
            finally
            {
                // The XML document is released here along with the two services.
                glbObjCol.ForEach(com =>
                {
                    if (com != null && System.Runtime.InteropServices.Marshal.IsComObject(com)) System.Runtime.InteropServices.Marshal.ReleaseComObject(com);
                });
            }
        }
    }
}
