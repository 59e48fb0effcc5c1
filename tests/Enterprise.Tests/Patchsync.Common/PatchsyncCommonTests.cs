/*
 * Checks the local SQLite data access layer against a fresh install folder. Each test points the
 * install-path registry value at a new temporary folder and initialises the data source there. It
 * then checks that tables are created only once, that primary keys are detected, that tables can
 * be dropped, and how a batch of statements behaves under a lock and on failure. Count reads the
 * first cell of the first row as a 64-bit number, so every query passed to it must return at least
 * one row.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using peldavik.U8.IntelInstall.Patchsync.Common;
using Xunit;

namespace Enterprise.Tests.Patchsync.Common
{
    /// <summary>
    /// 016 的 DataAccess（本地 SQLite 库）。
    /// </summary>
    public class PatchsyncCommonTests
    {
        /// <summary>
        /// TestEnv.Init runs first so the registry lives in the per-process temporary folder. The
        /// install path is written before InitDataSource is called, and the first test then finds
        /// PatchInstalledInfos.db inside that folder's smartclient subfolder.
        /// </summary>
        static string NewInstall()
        {
            TestEnv.Init();
            string inst = TestEnv.NewTempDir("u8install");
            Directory.CreateDirectory(Path.Combine(inst, "smartclient"));
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Selsaro\WF\V8.700\Install\CurrentInstPath"))
                key.SetValue(string.Empty, inst);
            DataAccess.InitDataSource();
            return inst;
        }

        static long Count(string conn, string sql) => Convert.ToInt64(DataAccess.GetData(conn, sql).Rows[0][0]);

        [Fact]
        public void Tables_CreatedOnlyWhenAbsent_AndPrimaryKeyDetected()
        {
            string inst = NewInstall();
            string conn = DataAccess.PatchSyncDataSource;
            Assert.True(File.Exists(Path.Combine(inst, "smartclient", "PatchInstalledInfos.db")));
            DataAccess.CreatePatchInstalledFilesTable();
            // A row is inserted between the two create calls. The count of 1 afterwards shows that
            // the second call keeps the existing table and its data instead of recreating it.
            Assert.True(DataAccess.Excute(conn, new List<string> { "insert into PatchInstalledFiles(cPath) values('target\\a.dll');" }));
            DataAccess.CreatePatchInstalledFilesTable();
            DataAccess.CreateNewOrInterfaceChangeRegistryFilesTable();
            Assert.Equal(1, Count(conn, "select count(*) from PatchInstalledFiles"));
            // Exactly one index exists after two create calls, so the index is not added twice
            // either.
            Assert.Equal(1, Count(conn, "select count(*) from sqlite_master where type='index' and tbl_name='PatchInstalledFiles'"));
            // The table has an index but no primary key, so the result is false. A table that does
            // not exist also yields false instead of an exception.
            Assert.False(DataAccess.IsTableExistPK(conn, "PatchInstalledFiles"));
            Assert.False(DataAccess.IsTableExistPK(conn, "NoSuchTable"));
            Assert.True(DataAccess.Excute(conn, new List<string> { "create table WithKey(cPath text primary key);" }));
            Assert.True(DataAccess.IsTableExistPK(conn, "WithKey"));
            DataAccess.DropTable("WithKey", conn);
            Assert.Equal(0, Count(conn, "select count(*) from sqlite_master where name='WithKey'"));
        }

        [Fact]
        public void Excute_WritesOnceLockIsReleased_AndRollsBackOnOtherErrors()
        {
            NewInstall();
            string conn = DataAccess.PatchSyncDataSource;
            DataAccess.CreatePatchInstalledFilesTable();
            using (var locker = new SQLiteConnection(conn))
            {
                locker.Open();
                using (var cmd = new SQLiteCommand("begin exclusive;", locker)) cmd.ExecuteNonQuery();
                // The other connection holds an exclusive transaction and commits only after 1.5
                // seconds. Excute must therefore wait or retry until the lock is released, and
                // still report success.
                var release = new Thread(() => { Thread.Sleep(1500); using (var c = new SQLiteCommand("commit;", locker)) c.ExecuteNonQuery(); });
                release.Start();
                Assert.True(DataAccess.Excute(conn, new List<string> { "insert into PatchInstalledFiles(cPath) values('locked');" }));
                release.Join();
            }
            Assert.Equal(1, Count(conn, "select count(*) from PatchInstalledFiles where cPath='locked'"));
            // 其他错误：整批回滚，返回 false
            Assert.False(DataAccess.Excute(conn, new List<string> { "insert into PatchInstalledFiles(cPath) values('x');", "insert into NoSuchTable values(1);" }));
            Assert.Equal(0, Count(conn, "select count(*) from PatchInstalledFiles where cPath='x'"));
            // A failing query returns null from GetData instead of throwing.
            Assert.Null(DataAccess.GetData(conn, "select * from NoSuchTable"));
        }
    }
}
