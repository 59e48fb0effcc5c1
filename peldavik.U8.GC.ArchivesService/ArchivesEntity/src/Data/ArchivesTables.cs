/*
 * Writes archive rows fetched from the source into the target account database, with one static
 * wrapper per archive or related table. Each method delegates to Utils.Replace, which deletes the
 * matching target rows and inserts the given rows in one transaction. Two key styles occur. The
 * Add methods of the five code tables take no task and rely on the DataTable's primary key. The
 * picture, person and price methods delete by the task's code field and value.
 */
namespace peldavik.U8.GC.ArchivesEntity
{
    /// <summary>
    /// 人事档案：代码表与人员的相关行，写入目标账套（按编码替换）
    /// </summary>
    public static class HR_CT000Data
    {
        /// <summary>
        /// rows must have PrimaryKey set, as GetArchivesData does for the code tables; a null or
        /// empty table returns true and changes nothing.
        /// </summary>
        public static bool Add(System.Data.DataTable rows, string connStr, ref string err) => Utils.Replace(rows, connStr, ref err);

        /// <summary>
        /// With an empty but non-null table, the target rows with this code are still deleted and
        /// nothing is inserted, so a picture removed at the source also disappears from the target.
        /// </summary>
        public static bool AddPersonPicture(GCTask task, System.Data.DataTable rows, string connStr, ref string err) => Utils.Replace(rows, task.cIDFieldName, task.cCodeID, connStr, ref err);

        public static bool Add_hr_hi_jobinfo(GCTask task, System.Data.DataTable rows, string connStr, ref string err) => Utils.Replace(rows, task.cIDFieldName, task.cCodeID, connStr, ref err);

        public static bool Add_HR_HI_BankAccount(GCTask task, System.Data.DataTable rows, string connStr, ref string err) => Utils.Replace(rows, task.cIDFieldName, task.cCodeID, connStr, ref err);

        public static bool Add_HR_TM_PersonDutyClass(GCTask task, System.Data.DataTable rows, string connStr, ref string err) => Utils.Replace(rows, task.cIDFieldName, task.cCodeID, connStr, ref err);

        /// <summary>
        /// The task's code field is used as the delete key on the Person table, so that table must
        /// have a column of the same name.
        /// </summary>
        public static bool AddPerson(GCTask task, System.Data.DataTable rows, string connStr, ref string err) => Utils.Replace(rows, task.cIDFieldName, task.cCodeID, connStr, ref err);

        public static bool AddUserhrpersoncontro(GCTask task, System.Data.DataTable rows, string connStr, ref string err) => Utils.Replace(rows, task.cIDFieldName, task.cCodeID, connStr, ref err);
    }

    public static class AFitemData
    {
        public static bool Add(System.Data.DataTable rows, string connStr, ref string err) => Utils.Replace(rows, connStr, ref err);
    }

    public static class TradeClassData
    {
        public static bool Add(System.Data.DataTable rows, string connStr, ref string err) => Utils.Replace(rows, connStr, ref err);
    }

    public static class ForeigncurrencyData
    {
        public static bool Add(System.Data.DataTable rows, string connStr, ref string err) => Utils.Replace(rows, connStr, ref err);
    }

    public static class CustomerRankData
    {
        public static bool Add(System.Data.DataTable rows, string connStr, ref string err) => Utils.Replace(rows, connStr, ref err);
    }

    /// <summary>
    /// 存货图片：按存货编码替换
    /// </summary>
    public static class InventoryPicData
    {
        public static bool Add(GCTask task, System.Data.DataTable rows, string connStr, ref string err) => Utils.Replace(rows, task.cIDFieldName, task.cCodeID, connStr, ref err);
    }

    /// <summary>
    /// 存货价格：价格行按任务的编码替换
    /// </summary>
    public static class InvpriceData
    {
        /// <summary>
        /// Archives.Row is the main archive row, named after the task's table, so this replaces
        /// that row in the target by code; the archives argument must come from GetArchivesData.
        /// </summary>
        public static bool InvpriceAdd(GCTask task, Archives archives, string connStr, ref string err) => Utils.Replace(archives.Row, task.cIDFieldName, task.cCodeID, connStr, ref err);
    }

    /// <summary>
    /// 客户图片：按客户编码替换
    /// </summary>
    public static class CustomerPicData
    {
        public static bool Add(GCTask task, System.Data.DataTable rows, string connStr, ref string err) => Utils.Replace(rows, task.cIDFieldName, task.cCodeID, connStr, ref err);
    }
}
