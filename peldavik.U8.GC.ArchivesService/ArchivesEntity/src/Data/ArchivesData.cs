/*
 * Reads archive settings and archive data from the source account database for one sync task.
 * GetBitCooperate and GetArchivesInfo look up the table's row in GC_ArchivesCooperate.
 * GetArchivesData loads the archive row that matches the task's code field and value, and renders
 * it as a flat XML element that carries the operation as an attribute. Depending on the table
 * name, it also attaches related tables fetched with the same code. Every query goes through Rows,
 * which names each DataTable after its source table so the write helpers can target the same-named
 * table.
 */
namespace peldavik.U8.GC.ArchivesEntity
{
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using System.Globalization;
    using System.Linq;
    using System.Xml.Linq;

    /// <summary>
    /// 来源账套的档案协同设置与档案数据
    /// </summary>
    public static class ArchivesData
    {
        /// <summary>
        /// 档案表是否设置为协同（GC_ArchivesCooperate.bCooperate）
        /// </summary>
        public static bool GetBitCooperate(GCTask task, string connStr)
        {
            using (var conn = new SqlConnection(connStr))
            using (var cmd = new SqlCommand("select bCooperate from GC_ArchivesCooperate where cTableName = @table", conn))
            {
                conn.Open();
                cmd.Parameters.AddWithValue("@table", task.cTableName);
                object v = cmd.ExecuteScalar();
                // ExecuteScalar gives null when no row matches and DBNull when bCooperate is null;
                // both count as not cooperating.
                return v != null && v != DBNull.Value && Convert.ToBoolean(v);
            }
        }

        /// <summary>
        /// 档案表的协同设置；未设置时为null
        /// </summary>
        public static Archivesinfo GetArchivesInfo(string table, string connStr)
        {
            DataTable t = Rows(connStr, "GC_ArchivesCooperate", "cTableName", table);
            if (t.Rows.Count == 0) return null;
            // Only the first matching row is used, and only cCNTableName is copied from it.
            return new Archivesinfo { CNTableName = t.Rows[0]["cCNTableName"] as string };
        }

        /// <summary>
        /// 取来源账套中任务的档案行及其相关行；档案行已不存在时为null
        /// </summary>
        public static Archives GetArchivesData(Archivesinfo info, GCTask task, string connStr)
        {
            DataTable row = Rows(connStr, task.cTableName, task.cIDFieldName, task.cCodeID);
            if (row.Rows.Count == 0) return null;
            DataColumn id = row.Columns[task.cIDFieldName];
            // A non-numeric operation type leaves op at 0. The value is cast to StateType without
            // a range check, so "3" gives a StateType that is neither Add nor Modify.
            int.TryParse(task.cOperativeType, out int op);
            // 编码字段在前：档案服务按第一列找到目标行
            var cols = row.Columns.Cast<DataColumn>().OrderBy(c => c == id ? 0 : 1);
            // Only the first row is written, and null columns are left out. Example: cCode '01',
            // cName 'A' and a null cMemo give <T opt="1"><cCode>01</cCode><cName>A</cName></T> on
            // one unformatted line. OrderBy is stable, so the other columns keep their order.
            var xml = new XElement(task.cTableName, new XAttribute("opt", op),
                cols.Where(c => row.Rows[0][c] != DBNull.Value).Select(c => new XElement(c.ColumnName, Text(row.Rows[0][c]))));
            var a = new Archives { TableName = task.cTableName, StateType = (StateType)op, RowXml = xml.ToString(SaveOptions.DisableFormatting), Row = row };
            // Related tables are matched on the same field name and code as the archive row, so
            // each one must carry that column; each keeps its own table name for the later write.
            Func<string, DataTable> related = t => Rows(connStr, t, task.cIDFieldName, task.cCodeID);
            // 这五种档案本身由助手复制：以编码字段为主键
            if (new[] { "hr_ct000", "fitem", "tradeclass", "foreigncurrency", "customerrank" }.Contains(task.cTableName.ToLower()))
                row.PrimaryKey = new[] { id };
            // Matching uses the lower-cased name, so case differences in cTableName do not matter;
            // any other table gets nothing extra attached.
            switch (task.cTableName.ToLower())
            {
                case "hr_ct000": a.HRPTyep = row; break;
                case "fitem": a.FItem = row; break;
                case "tradeclass": a.TCs = row; break;
                case "foreigncurrency": a.BZ = row; break;
                case "customerrank": a.CRK = row; break;
                case "inventory": a.Pic = related("Inventory_Pic"); break;
                case "customer": a.CusPic = related("Customer_Pic"); break;
                case "hr_hi_person":
                    a.personpic = related("hr_hi_personpic");
                    a.HR_hi_jobinfos = related("hr_hi_jobinfo");
                    a.HR_HI_BankAccount = related("HR_HI_BankAccount");
                    a.HR_TM_PersonDutyClass = related("HR_TM_PersonDutyClass");
                    a.person = related("Person");
                    a.userhrpersoncontro = related("UserHrPersonContro");
                    break;
            }
            return a;
        }

        static string Text(object v)
        {
            // Dates use a fixed 24-hour format without fractions, so milliseconds are dropped.
            if (v is DateTime d) return d.ToString("yyyy-MM-dd HH:mm:ss");
            if (v is bool b) return b ? "1" : "0";
            if (v is byte[] bytes) return Convert.ToBase64String(bytes);
            // Invariant culture keeps numbers in one form, e.g. 1.5 stays "1.5" where a local
            // culture might write "1,5".
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 表中 keyField = key 的行，DataTable.TableName 为表名
        /// </summary>
        static DataTable Rows(string connStr, string table, string keyField, object key)
        {
            var t = new DataTable(table);
            using (var da = new SqlDataAdapter($"select * from [{table}] where [{keyField}] = @key", connStr))
            {
                // A null key becomes SQL NULL. Under the default ANSI_NULLS setting, = NULL
                // matches no row, so the table comes back empty.
                da.SelectCommand.Parameters.AddWithValue("@key", key ?? DBNull.Value);
                da.Fill(t);
            }
            return t;
        }
    }
}
