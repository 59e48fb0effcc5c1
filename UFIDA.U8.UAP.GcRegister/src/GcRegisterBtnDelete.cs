/*
 * Decides whether organization rows may be deleted. Only Excuting does any checking. It works on
 * the checked rows, or on the current row if none are checked. For each of those rows it looks for
 * the organization code in four customer/vendor tables. It then rejects a row flagged as main
 * account and looks for task-log entries with status -1, 0 or 1. The first row that fails a check
 * throws an exception, whose message names the organization. Excute returns null and Excuted
 * returns an empty string.
 */
namespace UFIDA.U8.UAP.GcRegister
{
    using System;
    using System.Data;
    using UFIDA.U8.UAP.Common;
    using UFIDA.U8.UAP.UI.Runtime.Model;

    public class GcRegisterBtnDelete : IButtonEventHandler
    {

        public string Excute(VoucherProxy ReceiptObject, string PreExcuteResult)
        {
            return null;
        }

        public string Excuted(VoucherProxy ReceiptObject, string PreExcuteResult)
        {
            return "";
        }

        public string Excuting(VoucherProxy ReceiptObject)
        {
            // When no rows are checked, only the current row is validated. Once any row is
            // checked, the current row is ignored unless it is also checked.
            if (0 == ReceiptObject.Businesses.RootEntity.CheckedPKValues.Length)
            {
                BusinessRow row = ReceiptObject.Businesses.RootEntity.Rows[ReceiptObject.Businesses.RootEntity.CurrentPKValue];
                // The code is concatenated into SQL, so single quotes are doubled first. For
                // example, A'1 becomes A''1.
                string gcCode = EscapeSqlValue(row.Cells["gcCode"].Value);
                string gcName = row.Cells["gcName"].Value;

                // The four SELECTs are sent as one batch, so the DataSet gets one table per
                // statement. A match in any of the four tables blocks the delete.
                string strSql = "select * from  GC_AccountCustomer where gcStart ='" + gcCode + "';" + System.Environment.NewLine;
                strSql += "select * from  GC_AccountCustomerSub where gcReceive ='" + gcCode + "';" + System.Environment.NewLine;
                strSql += "select * from  GC_AccountVendor where gcStart ='" + gcCode + "';" + System.Environment.NewLine;
                strSql += "select * from  GC_AccountVendorSub where gcReceive ='" + gcCode + "'";
                DataSet ds = SqlHelper.ExecuteDataset(((U8Login._clsLogin)ReceiptObject.VBLoginObject).UFDataConnstringForNet, CommandType.Text, strSql);
                foreach (DataTable item in ds.Tables)
                {
                    if (item.Rows.Count > 0)
                    {
                        throw new Exception("组织" + gcName + "已经被使用，不允许删除");
                    }
                }

                // The flag is compared as text, so only the exact string "True" counts as a main
                // account.
                if (row.Cells["bMainAccount"].Value == "True")
                {
                    throw new Exception("主账套不能直接删除，请先关闭主账套");
                }
                //存在未处理的协同任务不能删除
                string strSql2 = "select * from ufsystem..GC_SynergismTaskLog where cpk = '" + gcCode + "' and cStatus in ('-1','0','1')";
                DataSet ds2 = SqlHelper.ExecuteDataset(((U8Login._clsLogin)ReceiptObject.VBLoginObject).UFDataConnstringForNet, CommandType.Text, strSql2);
                if (ds2.Tables[0].Rows.Count > 0)
                {
                    throw new Exception("组织" + gcName + "存在未处理的协同任务,不能删除");
                }
            }
            else
            {
                // The loop stops at the first row that fails. Rows checked before it are only
                // read, so nothing has been changed when the exception is thrown.
                foreach (string pk in ReceiptObject.Businesses.RootEntity.CheckedPKValues)
                {
                    BusinessRow row = ReceiptObject.Businesses.RootEntity.Rows[pk];
                    string gcCode = EscapeSqlValue(row.Cells["gcCode"].Value);
                    string gcName = row.Cells["gcName"].Value;

                    string strSql = "select * from  GC_AccountCustomer where gcStart ='" + gcCode + "';" + System.Environment.NewLine;
                    strSql += "select * from  GC_AccountCustomerSub where gcReceive ='" + gcCode + "';" + System.Environment.NewLine;
                    strSql += "select * from  GC_AccountVendor where gcStart ='" + gcCode + "';" + System.Environment.NewLine;
                    strSql += "select * from  GC_AccountVendorSub where gcReceive ='" + gcCode + "'";
                    DataSet ds = SqlHelper.ExecuteDataset(((U8Login._clsLogin)ReceiptObject.VBLoginObject).UFDataConnstringForNet, CommandType.Text, strSql);
                    foreach (DataTable item in ds.Tables)
                    {
                        if (item.Rows.Count > 0)
                        {
                            throw new Exception("组织" + gcName + "已经被使用，不允许删除");
                        }
                    }

                    if (row.Cells["bMainAccount"].Value == "True")
                    {
                        throw new Exception("主账套不能直接删除，请先关闭主账套");
                    }
                    //存在未处理的协同任务不能删除
                    string strSql2 = "select * from ufsystem..GC_SynergismTaskLog where cpk = '" + gcCode + "' and cStatus in ('-1','0','1')";
                    DataSet ds2 = SqlHelper.ExecuteDataset(((U8Login._clsLogin)ReceiptObject.VBLoginObject).UFDataConnstringForNet, CommandType.Text, strSql2);
                    if (ds2.Tables[0].Rows.Count > 0)
                    {
                        throw new Exception("组织" + gcName + "存在未处理的协同任务,不能删除");
                    }
                }
            }
            // The success result is reached only when every targeted row passes all three checks.
            return "<result><system result=\"true\" errinfo=\"\"/></result>";
        }

        private static string EscapeSqlValue(string value)
        {
            // Null passes through unchanged. Concatenating null yields an empty string, so the
            // queries then compare the code with ''.
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
