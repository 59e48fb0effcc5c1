/*
 * Keeps connection strings for three SQLite databases under the client install folder and wraps
 * System.Data.SQLite operations. Each operation opens a short-lived connection of its own.
 * InitDataSource must run before the static strings are used; it also creates the patch-info
 * database file by opening it once and then adjusts that file's ACL. GetData returns null on any
 * failure, and the table helpers let errors propagate. Excute runs a batch of statements in one
 * transaction, retrying the whole batch while the database reports a lock.
 */
using System;
using System.Collections.Generic;
using peldavik.U8.IntelInstall.Patchsync.DBUtility.SQLite;
using System.Data.SQLite;
using System.Data;

namespace peldavik.U8.IntelInstall.Patchsync.Common
{
    public class DataAccess
    {
        /// <summary>
        /// These stay null until InitDataSource assigns them, so callers depend on that call having
        /// happened first.
        /// </summary>
        public static string PatchSyncDataSource;
        public static string InstalledStateDataSource;
        public static string InstallFilesDataSource;
        public static void InitDataSource()
        {
            string strInstallPath = Functions.GetU8InstallPath();
            // For an install path of C:\App this yields "data
            // source=C:\App\smartclient\PatchInstalledInfos.db".
            PatchSyncDataSource = string.Format("data source={0}\\smartclient\\PatchInstalledInfos.db", strInstallPath);
            using (SQLiteConnection sqlcon = new SQLiteConnection(PatchSyncDataSource))
            {
                try
                {
                    // Opening a SQLite connection creates the file if it does not exist. The
                    // connection is closed immediately, because its only purpose here is to make
                    // sure the file exists before the ACL is set.
                    sqlcon.Open();
                    sqlcon.Close();

                    //如果PatchInstalledInfos.db文件不存在则有上面代码生成，修改文件权限
                    Functions.SetFileACL(strInstallPath + "\\SmartClient\\PatchInstalledInfos.db");
                }
                catch (Exception e)
                {
                    // On failure the ACL step is skipped and the error is only traced. The two
                    // strings below are still assigned.
                    System.Diagnostics.Trace.WriteLine("create PatchInstalledInfos err:" + e.Message);
                    if (sqlcon.State == ConnectionState.Open)
                        sqlcon.Close();
                }
            }

            // Unlike the patch-info database, these two files are not probed or created. Only
            // their connection strings are formatted.
            InstalledStateDataSource = string.Format("data source={0}\\smartclient\\InstalledState.db", strInstallPath);
            InstallFilesDataSource = string.Format("data source={0}\\smartclient\\InstallFiles.db", strInstallPath);
        }

        /// <summary>
        /// Returns null when opening the connection or running the query fails. Callers that
        /// iterate Rows must allow for that.
        /// </summary>
        public static DataTable GetData(String strConn, String strSql)
        {
            System.Data.DataTable dtReturn = null;
            try
            {
                using (var sqlconn = new SQLiteConnection(strConn))
                {
                    using (var sqlcmd = new SQLiteCommand())
                    {
                        sqlconn.Open();
                        sqlcmd.Connection = sqlconn;
                        SQLiteHelper sqliteHelper = new SQLiteHelper(sqlcmd);
                        dtReturn = sqliteHelper.Select(strSql);
                        sqlconn.Close();
                    }
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("DataAccess--GetData--err" + e.ToString());
            }
            return dtReturn;
        }

        /// <summary>
        /// Unlike GetData, open and create errors are not caught here and reach the caller.
        /// </summary>
        public static void CreateTable(SQLiteTable tb, string connStr)
        {
            using (var sqlconn = new SQLiteConnection(connStr))
            {
                using (var sqlcmd = new SQLiteCommand())
                {
                    sqlconn.Open();
                    sqlcmd.Connection = sqlconn;
                    SQLiteHelper sqliteHelper = new SQLiteHelper(sqlcmd);
                    sqliteHelper.CreateTable(tb);
                    sqlconn.Close();
                }
            }
        }

        /// <summary>
        /// Errors from opening or dropping propagate to the caller.
        /// </summary>
        public static void DropTable(string tableName, string connStr)
        {
            using (var sqlconn = new SQLiteConnection(connStr))
            {
                using (var sqlcmd = new SQLiteCommand())
                {
                    sqlconn.Open();
                    sqlcmd.Connection = sqlconn;
                    SQLiteHelper sqliteHelper = new SQLiteHelper(sqlcmd);
                    sqliteHelper.DropTable(tableName);
                    sqlconn.Close();
                }
            }
        }

        public static bool IsTableExistPK(string connStr, string tableName)
        {
            // Single quotes are doubled for the SQL literal, so a name O'X becomes 'O''X'.
            DataTable dtCheckHasCreatePK = DataAccess.GetData(connStr, string.Format("PRAGMA table_info('{0}');", (tableName ?? string.Empty).Replace("'", "''")));
            string pk = null;
            
            foreach (DataRow drCheckHasCreatePK in dtCheckHasCreatePK.Rows)
            {
                pk = drCheckHasCreatePK["pk"].ToString().ToLower();
                if (pk == "1" || pk == "true")
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// cPath is marked for indexing because rows in this table are matched and deleted by path.
        /// </summary>
        public static void CreatePatchInstalledFilesTable()
        {
            string tableName = "PatchInstalledFiles";
            SQLiteTable tbPatchInstalledFiles = new SQLiteTable(tableName);
           
            SQLiteColumn patchInstalledFilesCpath = new SQLiteColumn("cPath", ColType.nvarchar500);
            patchInstalledFilesCpath.CreateIndex = true;
            tbPatchInstalledFiles.Columns.Add(patchInstalledFilesCpath);
            tbPatchInstalledFiles.Columns.Add(new SQLiteColumn("cPatchVersion", ColType.nvarchar100));
            tbPatchInstalledFiles.Columns.Add(new SQLiteColumn("cIsNotIntercept", ColType.bit));

            DataAccess.CreateTable(tbPatchInstalledFiles, DataAccess.PatchSyncDataSource);
        }

        /// <summary>
        /// Same indexed cPath column as the other two tables. cDeployType is what the repair step
        /// filters on when purging rows.
        /// </summary>
        public static void CreateNewOrInterfaceChangeFilesTable()
        {
            string tableName = "NewOrInterfaceChangeFiles";
            SQLiteTable tbPatchInstallNewOrInterfaceChangeFiles = new SQLiteTable(tableName);

            tbPatchInstallNewOrInterfaceChangeFiles.Columns.Add(new SQLiteColumn("cFileName", ColType.nvarchar200));
            SQLiteColumn patchInstallNewOrInterfaceChangeFilesCpath = new SQLiteColumn("cPath", ColType.nvarchar500);
            patchInstallNewOrInterfaceChangeFilesCpath.CreateIndex = true;
            tbPatchInstallNewOrInterfaceChangeFiles.Columns.Add(patchInstallNewOrInterfaceChangeFilesCpath);
            tbPatchInstallNewOrInterfaceChangeFiles.Columns.Add(new SQLiteColumn("cType", ColType.nvarchar100));
            tbPatchInstallNewOrInterfaceChangeFiles.Columns.Add(new SQLiteColumn("cDeployType", ColType.nvarchar100));
            tbPatchInstallNewOrInterfaceChangeFiles.Columns.Add(new SQLiteColumn("cVersion", ColType.nvarchar100));
            tbPatchInstallNewOrInterfaceChangeFiles.Columns.Add(new SQLiteColumn("cFilesuffix", ColType.nvarchar100));
            tbPatchInstallNewOrInterfaceChangeFiles.Columns.Add(new SQLiteColumn("cFileVersion", ColType.nvarchar100));

            DataAccess.CreateTable(tbPatchInstallNewOrInterfaceChangeFiles, DataAccess.PatchSyncDataSource);
        }

        /// <summary>
        /// Extends the file columns with COM identification fields (ProgID, interface class ID,
        /// names, version ID) for files that need registration.
        /// </summary>
        public static void CreateNewOrInterfaceChangeRegistryFilesTable()
        {
            string tableName = "NewOrInterfaceChangeRegistryFiles";
            SQLiteTable tbPatchInstallNewOrInterfaceChangeRegistryFiles = new SQLiteTable(tableName);

            tbPatchInstallNewOrInterfaceChangeRegistryFiles.Columns.Add(new SQLiteColumn("cFileName", ColType.nvarchar200));
            SQLiteColumn patchInstallNewOrInterfaceChangeRegistryFilesCpath = new SQLiteColumn("cPath", ColType.nvarchar500);
            patchInstallNewOrInterfaceChangeRegistryFilesCpath.CreateIndex = true;
            tbPatchInstallNewOrInterfaceChangeRegistryFiles.Columns.Add(patchInstallNewOrInterfaceChangeRegistryFilesCpath);
            tbPatchInstallNewOrInterfaceChangeRegistryFiles.Columns.Add(new SQLiteColumn("cType", ColType.nvarchar100));
            tbPatchInstallNewOrInterfaceChangeRegistryFiles.Columns.Add(new SQLiteColumn("cDeployType", ColType.nvarchar100));
            tbPatchInstallNewOrInterfaceChangeRegistryFiles.Columns.Add(new SQLiteColumn("cProgID", ColType.nvarchar100));
            tbPatchInstallNewOrInterfaceChangeRegistryFiles.Columns.Add(new SQLiteColumn("cProgInterfaceClassID", ColType.nvarchar100));
            tbPatchInstallNewOrInterfaceChangeRegistryFiles.Columns.Add(new SQLiteColumn("cProgName", ColType.nvarchar200));
            tbPatchInstallNewOrInterfaceChangeRegistryFiles.Columns.Add(new SQLiteColumn("cInterfaceName", ColType.nvarchar200));
            tbPatchInstallNewOrInterfaceChangeRegistryFiles.Columns.Add(new SQLiteColumn("cVersion", ColType.nvarchar100));
            tbPatchInstallNewOrInterfaceChangeRegistryFiles.Columns.Add(new SQLiteColumn("cVersionID", ColType.nvarchar100));
            tbPatchInstallNewOrInterfaceChangeRegistryFiles.Columns.Add(new SQLiteColumn("cFilesuffix", ColType.nvarchar100));
            tbPatchInstallNewOrInterfaceChangeRegistryFiles.Columns.Add(new SQLiteColumn("cFileVersion", ColType.nvarchar100));

            DataAccess.CreateTable(tbPatchInstallNewOrInterfaceChangeRegistryFiles, DataAccess.PatchSyncDataSource);
        }

        /// <summary>
        /// An empty list returns true without opening a connection. Each pass opens the connection,
        /// begins a transaction, runs every statement in order and commits. A "database is locked"
        /// error rolls back, sleeps 100 ms and retries the whole batch. Any other error is traced
        /// and returns false.
        /// </summary>
        public static bool Excute(string strConn, List<String> strSqlList)
        {
            if (strSqlList.Count == 0)
                return true;
            try
            {
                using (var sqlconn = new SQLiteConnection(strConn))
                {
                    using (var sqlcmd = new SQLiteCommand())
                    {
                        sqlcmd.Connection = sqlconn;
                        SQLiteHelper sqliteHelper = new SQLiteHelper(sqlcmd);
                        int lockedCount = 0;

                        while (true)
                        {
                            System.Diagnostics.Trace.WriteLine("补丁同步写本地数据库---打开连接");
                            try
                            {
                                sqlconn.Open();

                                // The limit is checked only after opening. Once 6000 lock failures
                                // have accumulated, roughly 6000 × 100 ms = 600 s of waiting, the
                                // next pass returns false without running anything.
                                if (lockedCount < 6000)
                                {
                                    System.Diagnostics.Trace.WriteLine("补丁同步写本地数据库---开启事物");
                                    sqliteHelper.BeginTransaction();

                                    System.Diagnostics.Trace.WriteLine("补丁同步写本地数据库---执行sql");
                                    foreach (string strSql in strSqlList)
                                    {
                                        System.Diagnostics.Trace.WriteLine(strSql);
                                        sqliteHelper.Execute(strSql);
                                    }

                                    System.Diagnostics.Trace.WriteLine("补丁同步写本地数据库---提交事物");
                                    sqliteHelper.Commit();
                                }
                                else
                                {
                                    System.Diagnostics.Trace.WriteLine("DataAccess----Excute因为database is locked执行不成功，strConn=" + strConn);
                                    return false;
                                }
                            }
                            catch (Exception e)
                            {
                                // Rolling back undoes any statements already applied, so the retry
                                // reruns the full batch from scratch rather than continuing from
                                // the middle.
                                sqliteHelper.Rollback();
                                // Matching is done on the lower-cased exception text, so only
                                // errors whose message contains this phrase are retried.
                                if(e.Message.ToLower().Contains("database is locked"))
                                {
                                    lockedCount++;
                                    System.Threading.Thread.Sleep(100);

                                    System.Diagnostics.Trace.WriteLine("DataAccess----Excute因为database is locked执行不成功，strConn=" + strConn);
                                        continue;
                                }
                                // Non-lock errors leave the loop and reach the outer catch, which
                                // traces them and returns false.
                                throw e;
                            }                            
                            finally
                            {
                                // Runs on success, on retry and on rethrow, so each pass starts
                                // with a closed connection that can be opened again.
                                sqlconn.Close();
                            }

                            // Reached only after a successful commit.
                            break;
                        }
                    }
                }
                return true;
            }
            catch(Exception e)
            {
                System.Diagnostics.Trace.WriteLine("DataAccess--Excute--err" + e.Message);
                return false;
            }
        }
    }
}
