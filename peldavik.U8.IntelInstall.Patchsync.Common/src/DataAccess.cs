/*
 * Static helpers for the local SQLite databases kept under the product install path.
 * InitDataSource has to run first, because it fills the three connection-string fields that every
 * other method depends on. The Create…Table methods build an SQLiteTable schema and pass it to
 * CreateTable against the patch-sync database. GetData, CreateTable, DropTable and Excute each
 * open their own connection, wrap a command in SQLiteHelper and close it before returning, so no
 * connection is shared between calls. IsTableExistPK reads schema rows through GetData, and Excute
 * runs a batch of statements as one transaction, retrying while the database is locked.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Data.SQLite;
using System.Threading;
using peldavik.U8.IntelInstall.Patchsync.DBUtility.SQLite;


namespace peldavik.U8.IntelInstall.Patchsync.Common
{
    public class DataAccess
    {
        /// <summary>
        /// All three fields stay null until InitDataSource runs, and the Create…Table methods pass
        /// PatchSyncDataSource straight to CreateTable.
        /// </summary>
        static public string PatchSyncDataSource;/*补丁同步线程的本地库连接字符串*/
        static public string InstalledStateDataSource;/*智能更新线程的本地库连接字符串*/
        static public string InstallFilesDataSource;/*智能更新线程的本地库连接字符串*/

        static public void InitDataSource()
        {
            // If the install path is C:\U8, the string on the next line becomes "data
            // source=C:\U8\smartclient\PatchInstalledInfos.db".
            var proPath = Functions.GetU8InstallPath();
            PatchSyncDataSource = string.Format(@"data source={0}\smartclient\PatchInstalledInfos.db", proPath);
            var conn = new SQLiteConnection(PatchSyncDataSource);
            try
            {
                // Opening and closing at once only makes SQLite create the file if it is missing,
                // so the ACL call has a file to act on. If the open fails, the ACL step is skipped
                // and the error is only traced.
                conn.Open();                
                conn.Close();
                Functions.SetFileACL(proPath + "\\SmartClient\\PatchInstalledInfos.db");
            }
            catch (Exception e)
            {
                Trace.WriteLine("create PatchInstalledInfos err:" + e.Message);
                if (conn.State == ConnectionState.Open)
                    conn.Close();
            }

            // These two strings are set even when the patch-sync database could not be opened, and
            // their files are not touched here.
            InstalledStateDataSource = string.Format(@"data source={0}\smartclient\InstalledState.db", proPath);
            InstallFilesDataSource = string.Format(@"data source={0}\smartclient\InstallFiles.db", proPath);
        }
        /// <summary>
        /// Returns null rather than throwing when the open or the query fails, so a caller has to
        /// check the result before reading rows.
        /// </summary>
        static public DataTable GetData(String strConn, String strSql)
        {
            DataTable dt = null;
            try
            {
                using (SQLiteConnection conn = new SQLiteConnection(strConn))
                {
                    using (SQLiteCommand cmd = new SQLiteCommand())
                    {
                        conn.Open();
                        cmd.Connection = conn;
                        SQLiteHelper oSQLite = new SQLiteHelper(cmd);
                        dt = oSQLite.Select(strSql);
                        conn.Close();
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("DataAccess--GetData--err" + e.ToString());
            }

            return dt;
        }


        /// <summary>
        /// Unlike GetData, this does not catch anything: a failed open or create reaches the caller
        /// as an exception.
        /// </summary>
        static public void CreateTable(SQLiteTable tb, string connStr)
        {
            using (SQLiteConnection conn = new SQLiteConnection(connStr))
            {
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    conn.Open();
                    cmd.Connection = conn;
                    SQLiteHelper oSQLite = new SQLiteHelper(cmd);
                    oSQLite.CreateTable(tb);
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// As with CreateTable, any failure is thrown to the caller rather than logged.
        /// </summary>
        static public void DropTable(String tableName, String connStr)
        {
            using (SQLiteConnection conn = new SQLiteConnection(connStr))
            {
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    conn.Open();
                    cmd.Connection = conn;
                    SQLiteHelper oSQLite = new SQLiteHelper(cmd);
                    oSQLite.DropTable(tableName);
                    conn.Close();
                }
            }
        }

        static public bool IsTableExistPK(string connStr, string tableName)
        {
            // Doubling single quotes keeps the name inside the SQL literal: O'x becomes 'O''x'. A
            // null name is queried as an empty string.
            DataTable dt = GetData(connStr, string.Format("PRAGMA table_info('{0}');", (tableName ?? "").Replace("'", "''")));
            string pk;
            foreach (DataRow dr in dt.Rows)
            {
                // The value is compared as lowercase text, so the check passes whether the
                // provider gives pk back as the number 1 or as a boolean true.
                pk = dr["pk"].ToString().ToLower();
                if (pk == "1" || pk == "true")
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The table holds one row per file path, with an index on cPath, a patch version text and
        /// an integer flag.
        /// </summary>
        public static void CreatePatchInstalledFilesTable()
        {
            var tableName = "PatchInstalledFiles"; ;

            //建表
            SQLiteTable tb = new SQLiteTable(tableName);
            SQLiteColumn tc = new SQLiteColumn("cPath", ColType.Nvarchar);
            tc.CreateIndex = true;
            tb.Columns.Add(tc);
            tc = new SQLiteColumn("cPatchVersion", ColType.Text);
            tb.Columns.Add(tc);
            tc = new SQLiteColumn("cIsNotIntercept", ColType.Integer);
            tb.Columns.Add(tc);

            CreateTable(tb, PatchSyncDataSource);
        }

        /// <summary>
        /// The schema is the same shape as the registry variant below but has fewer columns, again
        /// with cPath indexed.
        /// </summary>
        public static void CreateNewOrInterfaceChangeFilesTable()
        {
            var tableName = "NewOrInterfaceChangeFiles";

            //建表
            SQLiteTable tb = new SQLiteTable(tableName);


            SQLiteColumn tc = new SQLiteColumn("cFileName", ColType.Varchar);
            tb.Columns.Add(tc);
            tc = new SQLiteColumn("cPath", ColType.Nvarchar);
            tc.CreateIndex = true;
            tb.Columns.Add(tc);
            tc = new SQLiteColumn("cType", ColType.Text);
            tb.Columns.Add(tc);
            tc = new SQLiteColumn("cDeployType", ColType.Text);
            tb.Columns.Add(tc);
            tc = new SQLiteColumn("cVersion", ColType.Text);
            tb.Columns.Add(tc);
            tc = new SQLiteColumn("cFilesuffix", ColType.Text);
            tb.Columns.Add(tc);
            tc = new SQLiteColumn("cFileVersion", ColType.Text);
            tb.Columns.Add(tc);

            CreateTable(tb, PatchSyncDataSource);
        }

        /// <summary>
        /// Adds ProgID, interface class ID, names and a version ID to the columns of
        /// NewOrInterfaceChangeFiles, and is written to the same patch-sync database.
        /// </summary>
        public static void CreateNewOrInterfaceChangeRegistryFilesTable()
        {
            var tableName = "NewOrInterfaceChangeRegistryFiles";

            //建表
            SQLiteTable tb = new SQLiteTable(tableName);


            SQLiteColumn tc = new SQLiteColumn("cFileName", ColType.Varchar);
            tb.Columns.Add(tc);
            tc = new SQLiteColumn("cPath", ColType.Nvarchar);
            tc.CreateIndex = true;
            tb.Columns.Add(tc);
            tc = new SQLiteColumn("cType", ColType.Text);
            tb.Columns.Add(tc);
            tc = new SQLiteColumn("cDeployType", ColType.Text);
            tb.Columns.Add(tc);
            tc = new SQLiteColumn("cProgID", ColType.Text);
            tb.Columns.Add(tc);
            tc = new SQLiteColumn("cProgInterfaceClassID", ColType.Text);
            tb.Columns.Add(tc);
            tc = new SQLiteColumn("cProgName", ColType.Varchar);
            tb.Columns.Add(tc);
            tc = new SQLiteColumn("cInterfaceName", ColType.Varchar);
            tb.Columns.Add(tc);
            tc = new SQLiteColumn("cVersion", ColType.Text);
            tb.Columns.Add(tc);
            tc = new SQLiteColumn("cVersionID", ColType.Text);
            tb.Columns.Add(tc);
            tc = new SQLiteColumn("cFilesuffix", ColType.Text);
            tb.Columns.Add(tc);
            tc = new SQLiteColumn("cFileVersion", ColType.Text);
            tb.Columns.Add(tc);

            CreateTable(tb, PatchSyncDataSource);
        }


        /// <summary>
        /// Runs every statement in one transaction, retrying while SQLite reports "database is
        /// locked". Returns true for an empty list and after a successful commit. Returns false
        /// once the retry limit is hit without running anything, and for any other error.
        /// </summary>
        static public bool Excute(String strConn, List<string> strSqlList)
        {
            // A null list is not caught, because Count is read before the try block.
            if (strSqlList.Count==0)
                return true;

            try
            {
                using (SQLiteConnection conn = new SQLiteConnection(strConn))
                {

                    using (SQLiteCommand cmd = new SQLiteCommand())
                    {
                        cmd.Connection = conn;
                        SQLiteHelper oSQLite = new SQLiteHelper(cmd);
                        // Counts only lock failures, since any other error leaves the loop by
                        // throwing.
                        int count = 0;//执行不成功次数
                        //执行sql
                        while (true)
                        {
                            Trace.WriteLine("补丁同步写本地数据库---打开连接");
                            try
                            {
                                // Each attempt reopens the connection, and the finally block
                                // closes it again, so every retry starts from a fresh open
                                // connection.
                                conn.Open();
                                // 6000 retries at 100 ms each is roughly ten minutes of waiting.
                                // Past that, the loop logs the lock, skips execution and the
                                // result is false.
                                if (count < 6000)
                                {
                                    Trace.WriteLine("补丁同步写本地数据库---开启事物");
                                    oSQLite.BeginTransaction();
                                    Trace.WriteLine("补丁同步写本地数据库---执行sql");
                                    foreach (string str in strSqlList)
                                    {
                                        Trace.WriteLine(str);
                                        oSQLite.Execute(str);
                                    }
                                    Trace.WriteLine("补丁同步写本地数据库---提交事物");
                                    oSQLite.Commit();
                                }
                                else
                                {
                                    Trace.WriteLine("DataAccess----Excute因为database is locked执行不成功，strConn=" + strConn);
                                    return false;
                                }

                                // Reached only after Commit succeeds, and it is the only way the
                                // loop ends with true as the result.
                                break;
                            }
                            catch (Exception ex)
                            {
                                // Rolling back discards whatever this attempt had run, so the next
                                // retry reruns the whole list from its first statement.
                                oSQLite.Rollback();

                                // Lock detection rests only on the message text, matched after
                                // lowercasing.
                                if (ex.Message.ToLower().Contains("database is locked"))
                                {
                                    count++;
                                    Thread.Sleep(100);
                                    Trace.WriteLine("DataAccess----Excute因为database is locked执行不成功，strConn=" + strConn);
                                    continue;
                                }
                                else
                                    throw ex;
                            }
                            finally
                            {
                                // Runs on break, continue and return alike, which keeps the
                                // connection closed between retries.
                                conn.Close();
                            }
                        }
                    }
                }

                // Reached only after a successful commit, since the lock-limit path returns false
                // inside the loop.
                return true;
            }
            catch (Exception e)
            {
                Trace.WriteLine("DataAccess--Excute--err" + e.Message);
                return false;
            }

        }





    }

}
