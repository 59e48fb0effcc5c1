/*
 * Builds the client-side view of patch files. GetPatchFilesInfoFromClient walks the temp patch
 * folder recursively and adds one row per file whose target-style path is not yet in the caller's
 * dictionary. It adds each new path to that dictionary, so later lookups see it too. The rows use
 * the column names of server patch file rows and are marked as coming from the client and not
 * intercepted. GetClientPatchFilesInfoDic separately reads installed files and their patch
 * versions from the patch sync database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using peldavik.U8.IntelInstall.Patchsync.Common;

namespace peldavik.U8.IntelInstall.Patchsync.Service
{
    /// <summary>
    /// 读取客户端的补丁文件信息
    /// </summary>
    public static class GetPatchFileInfoSrv
    {
        /// <summary>
        /// 读取客户端补丁目录（临时目录）下手动放的文件，行的列与服务端补丁文件信息相同（不含cPatchVersion、cIsNewAdd、cIsInerfaceChange），
        /// bFromClient为true；文件的相对路径（小写，如target\smartclient\a.dll）填入字典
        /// </summary>
        /// <param name="clientFilesDictionary">客户端文件路径集合</param>
        /// <returns>客户端文件信息</returns>
        public static DataTable GetPatchFilesInfoFromClient(Dictionary<string, string> clientFilesDictionary)
        {
            DataTable dt = new DataTable("PatchFiles");
            foreach (string column in new string[] { "cFileName", "cPath", "cType", "cDeployType", "cVersion", "cFilesuffix", "cFileVersion",
                "cIsNotIntercept", "cProgID", "cProgInterfaceClassID", "cProgName", "cInterfaceName", "cVersionID", "bFromClient" })
            {
                // Columns.Add with only a name creates string columns, so flags such as
                // bFromClient hold the text "true".
                dt.Columns.Add(column);
            }

            string strTempDir = Functions.TempDir;
            if (Directory.Exists(strTempDir))
                AddClientFiles(dt, strTempDir, string.Empty, clientFilesDictionary);
            Trace.WriteLine("客户端补丁目录下手动放的文件个数：" + dt.Rows.Count.ToString());
            return dt;
        }

        private static void AddClientFiles(DataTable dt, string strDir, string strRelativeDir, Dictionary<string, string> clientFilesDictionary)
        {
            foreach (string file in Directory.GetFiles(strDir))
            {
                string strFileName = Path.GetFileName(file);
                // Relative paths are lower-cased so keys match whatever the file's case on disk;
                // the manifest check matches only the top-level file, because a nested one carries
                // a folder prefix.
                string strRelativePath = (strRelativeDir + strFileName).ToLower();
                //补丁文件清单不是补丁文件
                if (strRelativePath == "patchfilesinfo.xml")
                    continue;

                //系统目录与windows目录下的文件不在target下
                string strPath = strRelativePath.StartsWith(@"systemfolder\") || strRelativePath.StartsWith(@"windowsfolder\") ? strRelativePath : @"target\" + strRelativePath;
                // Example: TempDir\SmartClient\A.dll becomes smartclient\a.dll and then
                // target\smartclient\a.dll, while TempDir\SystemFolder\b.dll stays
                // systemfolder\b.dll. A path already in the dictionary is skipped, so each path
                // gets at most one row.
                if (clientFilesDictionary.ContainsKey(strPath))
                    continue;

                DataRow dr = dt.NewRow();
                dr["cFileName"] = strFileName;
                dr["cPath"] = strPath;
                dr["cFilesuffix"] = Path.GetExtension(strFileName).TrimStart('.');
                dr["cFileVersion"] = GetFileVersion(file);
                // Manually placed files are flagged as not intercepted, and the columns not set
                // here, such as cType and cDeployType, stay DBNull.
                dr["cIsNotIntercept"] = "true";
                dr["bFromClient"] = "true";
                dt.Rows.Add(dr);

                // Recording the path here means that a later call with the same dictionary skips
                // it.
                clientFilesDictionary.Add(strPath, string.Empty);
            }

            // A folder's files are handled before its subfolders, and each subfolder extends the
            // relative prefix with its name and a backslash.
            foreach (string dir in Directory.GetDirectories(strDir))
            {
                AddClientFiles(dt, dir, strRelativeDir + Path.GetFileName(dir) + @"\", clientFilesDictionary);
            }
        }

        private static string GetFileVersion(string file)
        {
            try
            {
                // A file without a version resource gives a null FileVersion, which is stored as
                // an empty string.
                return FileVersionInfo.GetVersionInfo(file).FileVersion ?? string.Empty;
            }
            catch (Exception ex)
            {
                // A read failure is traced and also gives an empty version, so one unreadable file
                // does not stop the scan.
                Trace.WriteLine("读取文件版本错误：" + file + " " + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// 客户端已安装的补丁文件：路径到补丁版本（取自PatchInstalledFiles，路径不区分大小写）
        /// </summary>
        /// <returns>客户端补丁文件信息字典</returns>
        public static Dictionary<string, string> GetClientPatchFilesInfoDic()
        {
            Dictionary<string, string> dic = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            DataTable dt = DataAccess.GetData(DataAccess.PatchSyncDataSource, "SELECT cPath,cPatchVersion FROM PatchInstalledFiles");
            // A null result from DataAccess.GetData gives an empty dictionary.
            if (dt == null)
                return dic;
            foreach (DataRow dr in dt.Rows)
            {
                // For duplicate paths, compared without case, the version from the last row read
                // wins.
                dic[dr["cPath"].ToString()] = dr["cPatchVersion"].ToString();
            }
            return dic;
        }
    }
}
