// 替身：应用服务器上的补丁信息 WCF 服务（实现 015 声明的 IGetAppServerPatchFileInfoSrv）。
// 补丁文件清单取自文件目录下的 PatchFiles.txt（制表符分隔，首行为列名），补丁 guid 与
// “是否有待重启的文件改名”取自设置。
using System;
using System.Data;
using System.IO;
using peldavik.U8.IntelInstall.Patchsync.Service;

namespace AppServer
{
    /// <summary>
    /// 补丁信息服务
    /// </summary>
    public class PatchFileInfoService : IGetAppServerPatchFileInfoSrv
    {
        /// <summary>补丁同步读取的列</summary>
        public static readonly string[] Columns =
        {
            "cFileName", "cPath", "cType", "cDeployType", "cVersion", "cFilesuffix", "cFileVersion", "cPatchVersion",
            "cIsNotIntercept", "cIsNewAdd", "cIsInerfaceChange", "cProgID", "cProgInterfaceClassID", "cProgName",
            "cInterfaceName", "cVersionID"
        };

        /// <summary>
        /// 补丁文件清单（DataSet XML，含架构）；没有清单文件时返回空串
        /// </summary>
        public string GetServerPatchFilesInfo()
        {
            string listFile = Path.Combine(AppServerSettings.FileFolder, AppServerSettings.ListFileName);
            if (!File.Exists(listFile))
                return string.Empty;

            DataTable table = new DataTable("PatchFiles");
            foreach (string column in Columns)
                table.Columns.Add(column, typeof(string));

            string[] header = null;
            foreach (string line in File.ReadAllLines(listFile))
            {
                if (line.Trim().Length == 0 || line.StartsWith("#"))
                    continue;
                string[] fields = line.Split('\t');
                if (header == null)
                {
                    header = fields;
                    foreach (string name in header)
                        if (!table.Columns.Contains(name.Trim()))
                            table.Columns.Add(name.Trim(), typeof(string));
                    continue;
                }
                DataRow row = table.NewRow();
                for (int i = 0; i < header.Length && i < fields.Length; i++)
                    row[header[i].Trim()] = fields[i].Trim();
                table.Rows.Add(row);
            }

            DataSet ds = new DataSet("PatchFilesInfo");
            ds.Tables.Add(table);
            using (StringWriter writer = new StringWriter())
            {
                ds.WriteXml(writer, XmlWriteMode.WriteSchema);
                return writer.ToString();
            }
        }

        /// <summary>
        /// 补丁 guid 加 "(####)" 加待重启改名标志（1 有，0 无）
        /// </summary>
        public string GetAppServerPatchGuid()
        {
            return AppServerSettings.PatchGuid + "(####)" + (AppServerSettings.PendingFileRenameOperations ? "1" : "0");
        }
    }
}
