// 替身：ADO（ADODB 的 Connection、Recordset、Fields、Field 及调用方用到的枚举；此机器无 COM）。
// SQL 经 SqlClient 发往 SQL 替身（OLE DB 连接串去掉 PROVIDER=...; 一段），记录集按 ADO 的 XML 持久化格式保存。
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace ADODB
{
    public enum CursorTypeEnum { adOpenUnspecified = -1, adOpenKeyset = 1 }

    public enum LockTypeEnum { adLockUnspecified = -1, adLockOptimistic = 3 }

    public enum PersistFormatEnum { adPersistXML = 1 }

    public enum ObjectStateEnum { adStateClosed = 0, adStateOpen = 1 }

    /// <summary>
    /// 数据库连接（实现共用声明中的 _Connection）：Open 接受 OLE DB 连接串，去掉提供程序后用 SqlClient 打开。
    /// </summary>
    public class Connection : _Connection
    {
        internal SqlConnection SqlConnection { get; private set; }

        public string ConnectionString { get; set; }

        public int State
        {
            get { return SqlConnection != null && SqlConnection.State == System.Data.ConnectionState.Open ? (int)ObjectStateEnum.adStateOpen : (int)ObjectStateEnum.adStateClosed; }
        }

        public void Open(string ConnectionString = "", string UserID = "", string Password = "", int Options = -1)
        {
            if (!string.IsNullOrEmpty(ConnectionString)) this.ConnectionString = ConnectionString;
            SqlConnection = new SqlConnection(ToSqlConnStr(this.ConnectionString));
            SqlConnection.Open();
        }

        public void Close()
        {
            SqlConnection.Dispose();
            SqlConnection = null;
        }

        /// <summary>OLE DB 连接串去掉 PROVIDER=...; 即为 SqlClient 连接串。</summary>
        internal static string ToSqlConnStr(string oleDbConnStr)
        {
            return Regex.Replace(oleDbConnStr ?? "", @"(?i)\bprovider\s*=[^;]*;?", "");
        }
    }

    /// <summary>
    /// 记录集：Open 执行查询并把全部行读入内存；EOF、Fields 针对当前行；Save 写 ADO 的 XML 持久化格式。
    /// </summary>
    public class Recordset
    {
        private DataTable schema;
        private List<object[]> rows;
        private int position;

        public bool EOF
        {
            get { return position >= rows.Count; }
        }

        public Fields Fields
        {
            get { return new Fields(this); }
        }

        /// <summary>ActiveConnection 可为已打开的 Connection 或一个连接串。</summary>
        public void Open(object Source, object ActiveConnection, CursorTypeEnum CursorType = CursorTypeEnum.adOpenUnspecified, LockTypeEnum LockType = LockTypeEnum.adLockUnspecified, int Options = -1)
        {
            // CursorType, LockType and Options are ignored in this stub, and every row is read
            // into memory at once. ADO opens the cursor and lock type that were asked for.
            Connection conn = ActiveConnection as Connection;
            SqlConnection sql = conn != null ? conn.SqlConnection : new SqlConnection(Connection.ToSqlConnStr((string)ActiveConnection));
            try
            {
                if (sql.State != System.Data.ConnectionState.Open) sql.Open();
                using (SqlCommand cmd = new SqlCommand((string)Source, sql))
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    schema = reader.GetSchemaTable();
                    rows = new List<object[]>();
                    while (reader.Read())
                    {
                        object[] values = new object[reader.FieldCount];
                        reader.GetValues(values);
                        rows.Add(values);
                    }
                }
            }
            finally
            {
                if (conn == null) sql.Dispose();
            }
            position = 0;
        }

        /// <summary>当前行向后移动 NumRecords 行（参照 UFReferC 用它定位到选中的行）。</summary>
        public void Move(int NumRecords)
        {
            // Position is not checked against BOF or EOF in this stub. ADO raises an error when
            // moving forward while EOF is already true.
            position += NumRecords;
        }

        public void Close()
        {
            schema = null;
            rows = null;
        }

        /// <summary>保存到 MSXML2.DOMDocument，格式为 adPersistXML。</summary>
        public void Save(object Destination, PersistFormatEnum PersistFormat = PersistFormatEnum.adPersistXML)
        {
            ((MSXML2.DOMDocument)Destination).loadXML(ToXml());
        }

        internal int FieldCount
        {
            get { return schema.Rows.Count; }
        }

        internal string FieldName(int i)
        {
            return (string)schema.Rows[i]["ColumnName"];
        }

        internal object FieldValue(int i)
        {
            return rows[position][i];
        }

        private string ToXml()
        {
            XNamespace s = "uuid:BDC6E3F0-6DA3-11d1-A2A3-00AA00C14882";
            XNamespace dt = "uuid:C2F41010-65B3-11d1-A29F-00AA00C14882";
            XNamespace rs = "urn:schemas-microsoft-com:rowset";
            XNamespace z = "#RowsetSchema";
            XElement elementType = new XElement(s + "ElementType", new XAttribute("name", "row"), new XAttribute("content", "eltOnly"));
            for (int i = 0; i < FieldCount; i++)
            {
                DataRow col = schema.Rows[i];
                Type type = (Type)col["DataType"];
                string dtType = DtType(type);
                XElement datatype = new XElement(s + "datatype", new XAttribute(dt + "type", dtType));
                elementType.Add(new XElement(s + "AttributeType", new XAttribute("name", FieldName(i)), new XAttribute(rs + "number", i + 1), datatype));
            }
            elementType.Add(new XElement(s + "extends", new XAttribute("type", "rs:rowbase")));
            XElement data = new XElement(rs + "data");
            foreach (object[] row in rows)
            {
                XElement r = new XElement(z + "row");
                for (int i = 0; i < row.Length; i++)
                    if (row[i] != null && row[i] != DBNull.Value) r.Add(new XAttribute(FieldName(i), XmlValue(row[i])));
                data.Add(r);
            }
            XElement root = new XElement("xml",
                new XAttribute(XNamespace.Xmlns + "s", s.NamespaceName), new XAttribute(XNamespace.Xmlns + "dt", dt.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "rs", rs.NamespaceName), new XAttribute(XNamespace.Xmlns + "z", z.NamespaceName),
                new XElement(s + "Schema", new XAttribute("id", "RowsetSchema"), elementType), data);
            return root.ToString();
        }

        private static string DtType(Type t)
        {
            if (t == typeof(int)) return "int";
            if (t == typeof(long)) return "i8";
            if (t == typeof(short)) return "i2";
            if (t == typeof(byte)) return "ui1";
            if (t == typeof(bool)) return "boolean";
            if (t == typeof(double)) return "float";
            if (t == typeof(float)) return "r4";
            if (t == typeof(decimal)) return "number";
            if (t == typeof(DateTime)) return "dateTime";
            if (t == typeof(Guid)) return "uuid";
            if (t == typeof(byte[])) return "bin.hex";
            return "string";
        }

        private static string XmlValue(object v)
        {
            if (v is DateTime) return ((DateTime)v).ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
            if (v is byte[]) return string.Concat(((byte[])v).Select(b => b.ToString("x2")));
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>记录集当前行的字段集合。</summary>
    public class Fields
    {
        private readonly Recordset owner;

        internal Fields(Recordset owner)
        {
            this.owner = owner;
        }

        public int Count
        {
            get { return owner.FieldCount; }
        }

        /// <summary>按序号（从 0 起）取字段。</summary>
        public Field this[int index]
        {
            // Lookup is by ordinal only in this stub; ADO's Fields also accepts a field name.
            get { return new Field(owner, index); }
        }
    }

    public class Field
    {
        private readonly Recordset owner;
        private readonly int index;

        internal Field(Recordset owner, int index)
        {
            this.owner = owner;
            this.index = index;
        }

        public string Name
        {
            get { return owner.FieldName(index); }
        }

        public object Value
        {
            // Value is read-only in this stub; in ADO it can also be set.
            get { return owner.FieldValue(index); }
        }
    }
}
