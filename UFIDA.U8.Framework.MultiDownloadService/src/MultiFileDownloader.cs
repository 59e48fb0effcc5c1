/*
 * Serves files from the install directory, either whole as byte arrays or as byte ranges, and
 * reports each file's size and dates. The static constructor caches the install path read from the
 * registry and a root folder beneath it. Download resolves names under that root, while
 * GetFileLength and AutoDownload resolve them under the install path itself. GetFilePath maps
 * names that start with the system-folder or Windows-folder prefix to the real directories. It
 * then rejects any resolved path that leaves its base directory. GetFileLength's reported length
 * bounds the offsets and lengths that AutoDownload can usefully be given.
 */
using System;
using System.Collections.Generic;
using UFSoft.U8.Framework.ServiceMarkable;
using System.IO;
using Microsoft.Win32;

namespace UFIDA.U8.Framework.MultiDownloadService
{
    #region 多文件下载公共服务 =>大文件下载功能
    /// <summary>
    /// 多文件下载公共服务 =>大文件下载功能
    /// </summary>
    [ServiceVisible(true)]
    public class MultiFileDownloader
    {
        /// <summary>
        /// Set once by the static constructor; RootPath is the install path with "\U8SL\" appended.
        /// </summary>
        internal static string RootPath = string.Empty;
        internal static string productPath = string.Empty;
        /// <summary>
        /// If the registry value is missing, PathInfo.ProductPath throws here, so type
        /// initialization fails and every later use of this class throws
        /// TypeInitializationException.
        /// </summary>
        static MultiFileDownloader()
        {
            productPath = PathInfo.ProductPath;
            RootPath = PathInfo.RootPath;
        }
        /// <summary>
        /// U8构造函数
        /// </summary>
        public MultiFileDownloader()
        {
        }

        /// <summary>
        /// 下载指定的文件
        /// </summary>
        /// <param name="targetFile">传入的文件相对地址</param>
        /// <returns>返回下载的数据值</returns>
        public Byte[] Download(String targetFile)
        {

            // Whole-file downloads resolve against RootPath, not the install path used by the
            // range methods.
            string filePath = GetFilePath(RootPath, targetFile);
            return GetFileAllBytes(filePath, targetFile);
        }

        /// <summary>
        /// Plain concatenation adds no separator, so targetFile must begin with one: base "C:\P"
        /// plus "\a.dll" gives "C:\P\a.dll". Only the containment check uses the normalized form;
        /// the path is returned as concatenated.
        /// </summary>
        private static string GetFilePath(string basePath, string targetFile)
        {
            string baseDir = basePath;
            string filePath = basePath + targetFile;
            if (PathInfo.IsSystemDirectory(targetFile))
            {
                baseDir = Environment.SystemDirectory;
                filePath = PathInfo.GetSystemPath(targetFile);
            }
            else if (PathInfo.IsWindowsDirectory(targetFile))
            {
                baseDir = Path.GetDirectoryName(Environment.SystemDirectory);
                filePath = PathInfo.GetWindowsPath(targetFile);
            }
            // The appended separator stops "C:\P" from matching "C:\Program\x"; an empty base
            // falls back to the current directory.
            string fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(filePath);
            // For example "C:\P" plus "\..\x.dll" normalizes to "C:\x.dll", which lies outside
            // "C:\P\" and is refused. The comparison ignores case, as Windows paths do.
            if (!fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase))
            {
                // An escaping path gets the same message as a missing file.
                throw new Exception("指定的文件不存在. 文件名:" + targetFile);
            }
            return filePath;
        }

        /// <summary>
        /// Returns null when the file is absent; otherwise a single-entry map whose key is the
        /// creation, last-write and last-access dates as yyyy-MM-dd joined by "&amp;", and whose
        /// value is the byte length.
        /// </summary>
        public Dictionary<string, long> GetFileLength(String targetFile)
        {
            Dictionary<string, long> fileInfo = null;
            string filePath = GetFilePath(productPath, targetFile);
            if (System.IO.File.Exists(filePath))
            {
                FileInfo info = new FileInfo(filePath);
                DateTime Create = File.GetCreationTime(filePath);
                DateTime lastWrite = File.GetLastWriteTime(filePath);
                DateTime lastread = File.GetLastAccessTime(filePath);
                string meta = Create.ToString("yyyy-MM-dd") + "&" + lastWrite.ToString("yyyy-MM-dd") + "&" + lastread.ToString("yyyy-MM-dd");
                if (!string.IsNullOrEmpty(meta))
                {
                    fileInfo = new Dictionary<string, long>();
                    fileInfo.Add(meta,info.Length);
                }
            }
            
            return fileInfo;
        }

        /// <summary>
        /// A range read resolved under the install path; see GetFilePartBytes for how the range is
        /// clipped.
        /// </summary>
        public Byte[] AutoDownload(String targetFile, long offset, long length)
        {
            string filePath = GetFilePath(productPath, targetFile);

            return GetFilePartBytes(filePath, offset, length);
        }
        /// <summary>
        /// 根据文件路径读取之,一次性整个文件读取
        /// </summary>
        /// <param name="filePath">文件路径</param>
        /// <param name="targetFile">目标文件</param>
        /// <returns></returns>
        private Byte[] GetFileAllBytes(string filePath, string targetFile)
        {
            // The message carries the resolved path, not the name the caller passed.
            if (!System.IO.File.Exists(filePath))
                throw new Exception("指定的文件不存在. 文件名:" + filePath);
            return System.IO.File.ReadAllBytes(filePath);
        }

        /// <summary>
        /// 根据文件路径读取之,从指定位置读取指定长度的部分内容
        /// </summary>
        /// <param name="filePath">文件路径</param>
        /// <param name="offset">起始位置</param>
        /// <param name="length">读取长度</param>
        /// <returns></returns>
        private Byte[] GetFilePartBytes(string filePath, long offset, long length)
        {
            if (!System.IO.File.Exists(filePath))
                throw new Exception("指定的文件不存在. 文件名:" + filePath);
            FileStream fs = null;
            long readLength = length;
            FileInfo fr = new FileInfo(filePath);
            // An offset at or past the end returns null rather than an empty array. A range
            // running past the end is shortened: with a 1000-byte file, offset 900 and length 200
            // give readLength 100.
            if (fr.Length <= offset)
            {
                return null;
            }
            else
                if (fr.Length < offset + length)
                {
                    readLength = fr.Length - offset;
                }
            // The buffer is sized to the clipped length, so callers can tell the end of the file
            // from a short array.
            Byte[] bytes = new byte[readLength];
            try
            {
                fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                fs.Seek(offset, System.IO.SeekOrigin.Begin);
                fs.Read(bytes, 0, (int)readLength);

            }
            catch (Exception ex)
            {
                throw (ex);
            }
            finally
            {
                // The stream is closed whether or not the seek and read succeeded.
                if (fs != null)
                {
                    fs.Close();
                }
            }
            
            return bytes;
        }
        /// <summary>
        /// Keeps everything up to and including the last "/": "a/b/c.dll" gives "a/b/". With no "/"
        /// the index becomes 0 and the result is empty. A null argument is wrapped in the format
        /// exception.
        /// </summary>
        private string getAssemblyPath(string targetFile)
        {
            string filePath = "";
            try
            {
                filePath = targetFile.Remove(targetFile.LastIndexOf("/") + 1);
            }
            catch (Exception ex)
            {
                throw new Exception("AssemblyName格式不对." + ex.Message);
            }

            return filePath;
        }
        /// <summary>
        /// Returns the text after the last "/", or the whole name when there is none: "a/b/c.dll"
        /// gives "c.dll", and "a/b/" gives an empty string.
        /// </summary>
        private string GetAssemblyName(string assemblyName)
        {
            string subString = string.Empty;

            try
            {
                if (assemblyName.Contains("/"))
                {
                    int index = assemblyName.LastIndexOf('/');
                    subString = assemblyName.Substring(index + 1);
                }
                else
                {
                    subString = assemblyName;
                }
                return subString;
            }
            catch (Exception ex)
            {
                throw new Exception("AssemblyName格式不对。" + "LoadRefConfigFile(" + assemblyName + ")." + ex.Message);
            }
        }
    }

    #endregion
    /// <summary>
    /// 路径帮助类
    /// </summary>
    internal static class PathInfo
    {

        /// <summary>
        /// Empty means the registry has not been read yet; once it is set, later reads return the
        /// cached value.
        /// </summary>
        private static string productPath = string.Empty;
        /// <summary>
        /// Both prefixes are matched case-insensitively at the start of a requested name and
        /// stripped before mapping.
        /// </summary>
        private static string SYSTEMPREFIX = @"\SystemFolder";
        private static string WINDOWPREFIX = @"\WindowsFolder";
        /// <summary>
        /// u8产品路径
        /// </summary>
        public static string ProductPath
        {
            get
            {
                if (!string.IsNullOrEmpty(productPath))
                {
                    return productPath;
                }
                RegistryKey parent = Registry.LocalMachine;
                RegistryKey key = null;
                // The path comes from the default value of a key under HKEY_LOCAL_MACHINE; a
                // missing key is an error, not an empty path.
                key = parent.OpenSubKey(@"SOFTWARE\Selsaro\WF\V8.700\Install\CurrentInstPath");
                if (key == null)
                {
                    throw new Exception("读取u8路径失败.");
                }
                try
                {
                    // A default value that is not a string is rejected; the finally block closes
                    // the key on both paths.
                    if (key.GetValueKind(string.Empty) != RegistryValueKind.String)
                    {
                        throw new Exception("读取u8路径失败.");
                    }
                    productPath = (string)key.GetValue(string.Empty);
                }
                finally
                {
                    key.Close();
                }
                return productPath;
            }
        }

        public static string RootPath
        {
            get
            {

                // Recomputed on each call from the cached install path.
                return ProductPath + @"\U8SL\";

            }
        }

        /// <summary>
        /// 获得以SystemFolder开头的路径信息，对应客户端的{SystemFolder}， 这个方法将把它转换回真正的启动路径。
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string GetSystemPath(string path)
        {

            // A name that is exactly the prefix is returned unchanged. "\SystemFolder\x.dll" keeps
            // its leading separator after the cut, so the result has a doubled separator before
            // "x.dll".
            if (IsSystemDirectory(path) && path.Length > SYSTEMPREFIX.Length)
            {
                return Environment.SystemDirectory + "\\" + path.Substring(SYSTEMPREFIX.Length);
            }

            return path;
        }

        /// <summary>
        /// 获得以WindowsFolder开头的路径信息，对应客户端的{WindowsFolder}， 这个方法将把它转换回真正的启动路径。
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string GetWindowsPath(string path)
        {
            if (IsWindowsDirectory(path) && path.Length > WINDOWPREFIX.Length)
            {
                // The Windows directory is taken as the parent of the system directory.
                return System.IO.Path.GetDirectoryName(Environment.SystemDirectory) + "\\" + path.Substring(WINDOWPREFIX.Length);
            }

            return path;
        }
        /// <summary>
        /// 判断要访问的路径是否是以{SystemFolder}开头的。
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool IsSystemDirectory(string path)
        {
            // Matching uses current-culture ignore-case rules; a null path throws
            // NullReferenceException.
            if (path.StartsWith(SYSTEMPREFIX, StringComparison.CurrentCultureIgnoreCase))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// 判断要访问的路径是否是以{WindowsFolder}开头的。
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool IsWindowsDirectory(string path)
        {
            if (path.StartsWith(WINDOWPREFIX, StringComparison.CurrentCultureIgnoreCase))
            {
                return true;
            }
            return false;
        }
    }
}
