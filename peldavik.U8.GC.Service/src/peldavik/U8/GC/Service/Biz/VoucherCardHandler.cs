/*
 * Saves and audits vouchers of type "24" through a COM voucher component, for the user given by a
 * login context. Save creates the component and initialises it with the login. It then loads the
 * header and body XML into DOM documents and inserts them. On success, message carries only the
 * new voucher ID. Audit verifies an existing voucher by its ID using the same component. Each
 * method collects the COM objects it creates in a local list and releases them in its finally
 * block, so no state is shared between calls.
 */
namespace peldavik.U8.GC.Service.Biz {
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;

    internal class VoucherCardHandler : IVoucherCO {
        /// <summary>
        /// 单据类型。
        /// </summary>
        public string CardNumber {
            get {
                // Voucher type code; BizNotifyEventId below repeats this value, so the two must
                // change together.
                return "24";
            }
        }

        /// <summary>
        /// 单据保存通知事件。
        /// </summary>
        public string BizNotifyEventId {
            get {
                return "24.Created";
            }
        }

        /// <summary>
        /// 保存单据数据。
        /// </summary>
        /// <param name="login">登录上下文。</param>
        /// <param name="domHead">单据表头数据。</param>
        /// <param name="domBody">单据表体数据。</param>
        /// <param name="message">执行消息。</param>
        /// <returns>是否保存成功。成功时message必须返回“已保存单据ID”，U8+GC将作为通知服务的消息发出去。</returns>
        public bool Save(U8Login.clsLogin login, string domHead, string domBody, out string message) {
            // 需要在 finally 中释放的 COM 对象列表
            List<dynamic> comObjects = new List<dynamic>();

            try {
                dynamic voucherCO = Interop.CreateComObject("USERPCO.VoucherCO");
                comObjects.Add(voucherCO);

                string newId;
                MSXML2.DOMDocument tempSXMLDoc;
                MSXML2.DOMDocument tempSXMLDocBody;
                MSXML2.DOMDocument tempSXMLDocReturn;

                // On a failed login initialisation, the message written by IniLogin is returned as
                // is, and the component is still released in finally.
                if (!voucherCO.IniLogin(login, out message)) {
                    return false;
                }

                // 保存时不进行权限检查
                voucherCO.bCheckRight = false;

                newId = null;

                // 构造表头数据
                tempSXMLDoc = new MSXML2.DOMDocument();
                comObjects.Add(tempSXMLDoc);
                tempSXMLDoc.loadXML(domHead);

                // 构造表体数据
                tempSXMLDocBody = new MSXML2.DOMDocument();
                comObjects.Add(tempSXMLDocBody);
                tempSXMLDocBody.loadXML(domBody);

                // An empty document is passed by ref so Insert can fill in its returned data.
                tempSXMLDocReturn = new MSXML2.DOMDocument();
                comObjects.Add(tempSXMLDocReturn);

                bool saveSuccess = false, checkSuccess = false;

                // 单据保存
                bool insertCard = voucherCO.Insert(
                    "01",
                    tempSXMLDoc,
                    tempSXMLDocBody,
                    null,
                    ref message,
                    null,
                    ref newId,
                    ref tempSXMLDocReturn,
                    ref saveSuccess,
                    ref checkSuccess,
                    false,
                    "",
                    false);

                // On failure, message keeps whatever Insert wrote into it.
                if (insertCard == false) {
                    return false;
                }

                // A successful insert without an ID counts as failure, because callers read
                // message as the saved voucher ID.
                if (string.IsNullOrEmpty(newId)) {
                    message = "单据保存服务未返回已生成的单据ID。";
                    return false;
                }

                // For example, if newId is "1000012", message becomes exactly "1000012".
                message = $"{newId}";
                return true;
            }
            catch (Exception ex) {
                // The full exception text goes into message, so no exception leaves Save.
                message = $"单据保存服务异常：{ex}";
                return false;
            }
            finally {
                // Runs on every path, including the early returns. The checks skip null entries
                // and anything that is not a COM object.
                comObjects.ForEach(com => {
                    if (com != null && Marshal.IsComObject(com)) {
                        Marshal.ReleaseComObject(com);
                    }
                });
            }
        }

        public bool Audit(U8Login.clsLogin login, string voucherId, out string message) {
            // 需要在 finally 中释放的 COM 对象列表
            List<dynamic> comObjects = new List<dynamic>();

            // Unlike Save, there is no catch here, so exceptions reach the caller after the
            // cleanup in finally.
            try {
                dynamic voucherCO = Interop.CreateComObject("USERPCO.VoucherCO");

                voucherCO.bCheckRight = false;
                comObjects.Add(voucherCO);

                if (!voucherCO.IniLogin(login, out message)) {
                    return false;
                }

                MSXML2.DOMDocument xmlDomHead = new MSXML2.DOMDocument();
                comObjects.Add(xmlDomHead);

                // Verify's own result is returned directly, with message holding whatever Verify
                // wrote.
                return voucherCO.Verify("01", voucherId, ref message, null, null, ref xmlDomHead, false, false);
            }
            finally {
                comObjects.ForEach(com => {
                    if (com != null && Marshal.IsComObject(com)) {
                        Marshal.ReleaseComObject(com);
                    }
                });
            }
        }
    }
}
