/*
 * Writes one row to ufsystem..GC_OperationLogs through the main system connection; the instance
 * properties mirror that table's columns.
 */
namespace peldavik.U8.GC.Entity {
    using System;
    using System.Data.SqlClient;
    using peldavik.U8.GC.Entity.Data;

    public class GCLog {
        public static void Record(long taskId, string operation, string message) {
            // Every exception is swallowed, including the null reference raised when no main
            // system connection can be built, so logging never interrupts the caller.
            try {
                using (SqlConnection conn = Context.GetMainSysConn()) {
                    conn.Open();
                    SqlCommand cmd = conn.CreateCommand();
                    cmd.CommandText = "insert into ufsystem..GC_OperationLogs (taskid,operation,message) values(@taskid,@operation,@message)";
                    cmd.Parameters.AddWithValueEx("@taskid", taskId);
                    cmd.Parameters.AddWithValueEx("@operation", operation);
                    cmd.Parameters.AddWithValueEx("@message", message);
                    cmd.ExecuteNonQuery();
                    conn.Close();
                }
            } catch (Exception ex) { }
        }

        public long AutoId { get; set; }
        public long? TaskId { get; set; }
        public string Operation { get; set; }
        public string Message { get; set; }
        public DateTime? LogTime { get; set; }
    }
}
