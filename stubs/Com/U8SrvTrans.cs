// 替身：套件的档案服务 COM 组件 U8SrvTrans.IClsCommon（按 ProgId 创建；此机器无 COM，组件也不可得）。
// InitNew 记下登录对象的账套库；Add、Modify、Delete 与 TransHrPerson 把档案行 XML
// （<表名 opt='1|2|3'><编码字段>编码</编码字段><列>值</列>...</表名>，第一列为编码）写进该账套库的同名表，
// 值按目标列的类型转换；出错时 err 为原因并返回 false。
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace U8SrvTrans
{
    [ProgId("U8SrvTrans.IClsCommon"), ComVisible(true)]
    public class ClsCommon
    {
        string connStr;

        public void InitNew(U8Login._clsLogin login)
        {
            connStr = login.UFDataConnstringForNet;
        }

        public bool Add(string xml, string table, ref string err)
        {
            return Apply(connStr, XElement.Parse(xml), table, "1", ref err);
        }

        public bool Modify(string xml, string table, ref string err)
        {
            return Apply(connStr, XElement.Parse(xml), table, "2", ref err);
        }

        public bool Delete(string code, string idField, string table, ref string err, string source)
        {
            return Apply(connStr, new XElement(table, new XElement(idField, code)), table, "3", ref err);
        }

        /// <summary>
        /// 人员档案：按 XML 的 opt 在给定连接的账套库新增、修改或删除。
        /// </summary>
        public bool TransHrPerson(object login, ADODB.Connection conn, string xml, string table, ref string err, string subSystem)
        {
            XElement row = XElement.Parse(xml);
            return Apply(ADODB.Connection.ToSqlConnStr(conn.ConnectionString), row, table, (string)row.Attribute("opt"), ref err);
        }

        static bool Apply(string connStr, XElement row, string table, string opt, ref string err)
        {
            try
            {
                List<XElement> cols = row.Elements().ToList();
                using (var conn = new SqlConnection(connStr))
                {
                    conn.Open();
                    var types = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
                    using (var cmd = new SqlCommand($"select * from [{table}] where 1 = 0", conn))
                    using (var reader = cmd.ExecuteReader())
                        for (int i = 0; i < reader.FieldCount; i++) types[reader.GetName(i)] = reader.GetFieldType(i);
                    var command = new SqlCommand { Connection = conn };
                    for (int i = 0; i < cols.Count; i++)
                    {
                        Type type;
                        if (!types.TryGetValue(cols[i].Name.LocalName, out type)) throw new Exception($"档案[{table}]没有字段[{cols[i].Name.LocalName}]");
                        command.Parameters.AddWithValue("@p" + i, Value(cols[i].Value, type));
                    }
                    string key = $"[{cols[0].Name.LocalName}] = @p0";
                    switch (opt)
                    {
                        case "1":
                            command.CommandText = $"insert into [{table}] ({string.Join(",", cols.Select(c => "[" + c.Name.LocalName + "]"))}) values ({string.Join(",", cols.Select((c, i) => "@p" + i))})";
                            break;
                        case "2":
                            command.CommandText = $"update [{table}] set {string.Join(",", cols.Select((c, i) => "[" + c.Name.LocalName + "] = @p" + i).Skip(1).DefaultIfEmpty("[" + cols[0].Name.LocalName + "] = @p0"))} where {key}";
                            break;
                        case "3":
                            command.CommandText = $"delete from [{table}] where {key}";
                            break;
                        default:
                            throw new Exception($"不支持的操作[{opt}]");
                    }
                    if (command.ExecuteNonQuery() == 0 && opt == "2") throw new Exception($"档案[{cols[0].Value}]在目标账套不存在");
                }
                return true;
            }
            catch (Exception ex)
            {
                err = ex.Message;
                return false;
            }
        }

        static object Value(string text, Type type)
        {
            if (type == typeof(bool)) return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase);
            if (type == typeof(byte[])) return Convert.FromBase64String(text);
            if (type == typeof(Guid)) return new Guid(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
