/*
 * Turns off the main-account setting after the user confirms it. First it clears the main flag on
 * every GC_AccountRegister row in the login's UFData database. It then reads the voucher's rows
 * and, for each distinct appServer/nDatasource pair, empties UFSystem's GC_MainAccount table on
 * that data source. Finally it refreshes the voucher and passes the login's connection string,
 * year and server to SetIniUploadTime.
 */
namespace UFIDA.U8.UAP.GcRegister
{
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using System.Linq;
    using UFIDA.U8.UAP.Common;
    using UFIDA.U8.UAP.UI.Runtime.Common;
    using UFIDA.U8.UAP.UI.Runtime.Model;
    using UFIDA.U8.Portal.GarmeTor.DataService;

    public class GcRegisterBtnCloseMainAcc : IButtonEventHandler
    {
        public string Excute(VoucherProxy ReceiptObject, string PreExcuteResult)
        {
            if (System.Windows.Forms.MessageBox.Show("是否确定关闭主账套?", "peldavik  U8", System.Windows.Forms.MessageBoxButtons.YesNo) != System.Windows.Forms.DialogResult.Yes)
            {
                // Declining the prompt returns an empty string before any database change is made.
                return "";
            }

            // This runs first, against the login's own UFData connection, and clears every row
            // that was flagged as main.
            string strUpdateSql = "update  GC_AccountRegister set bMainAccount=0 where bMainAccount=1";
            SqlHelper.ExecuteNonQuery(ReceiptObject.LoginInfo.UFDataSqlConStr, CommandType.Text, strUpdateSql);

            string deleteMainAccSql = "delete from [UFSystem].[dbo].[GC_MainAccount];";
            //循环组织构造语句
            DataSet dsData = ReceiptObject.GetData(false, false);
            var items = from dr in dsData.Tables[0].AsEnumerable() select new { appServer = dr["appServer"].ToString(), nDatasource = dr["nDatasource"].ToString() };
            // Anonymous types compare by value, so Distinct makes each server/datasource pair run
            // the delete once, even if many rows share it.
            foreach (var item in items.Distinct())
            {
                string connStr = ReceiptObject.NetLoginObject.GetDataSourceConnstring(item.appServer + '\t' + GcRegisterCommon.GenerateKeyEx(), item.nDatasource);
                // SqlClient connection strings do not accept a PROVIDER keyword, so that exact OLE
                // DB prefix is stripped before the string is used.
                connStr = connStr.Replace("PROVIDER=SQLOLEDB;", "");
                SqlHelper.ExecuteNonQuery(connStr, System.Data.CommandType.Text, deleteMainAccSql);
            }

            // Refreshing reloads the grid so it shows the flags cleared above.
            ReceiptObject.ExcuteVoucherPortalButton("btnRefresh");

            #region 更新协同通道配置时间
            UFIDA.U8.Portal.GarmeTor.DataService.SqlConnHelper.SetIniUploadTime(((U8Login._clsLogin)ReceiptObject.VBLoginObject).UFDataConnstringForNet,
            ((U8Login._clsLogin)ReceiptObject.VBLoginObject).cIYear, ((U8Login._clsLogin)ReceiptObject.VBLoginObject).cServer.ToString());
            #endregion

            return "<result><system result=\"true\" errinfo=\"\"/></result>";
        }

        public string Excuted(VoucherProxy ReceiptObject, string PreExcuteResult)
        {
            return string.Empty;
        }

        public string Excuting(VoucherProxy ReceiptObject)
        {
            // The pre-step always reports success, so only the confirmation prompt in Excute can
            // stop the action.
            return "<result><system result=\"true\" errinfo=\"\"/></result>";
        }
    }
}
