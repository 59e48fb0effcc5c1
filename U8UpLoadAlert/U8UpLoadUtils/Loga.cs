/*
 * Appends lines with a timestamp to U8UpLoadLog.txt in the application base directory.
 */
using System;
using System.IO;

namespace U8UpLoadUtils
{
    /// <summary>
    /// 日志：每行带日期，追加到程序所在目录的日志文件
    /// </summary>
    public static class Loga
    {
        /// <summary>
        /// Makes WriteFile calls within this process run one at a time, so appended lines do not
        /// interleave.
        /// </summary>
        private static readonly object locker = new object();

        public static string LogFile
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "U8UpLoadLog.txt"); }
        }

        public static void WriteFile(string text)
        {
            lock (locker)
            {
                // Each line has the form "yyyy-MM-dd HH:mm:ss text" in local time. AppendAllText
                // creates the file on the first write.
                File.AppendAllText(LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + Environment.NewLine);
            }
        }
    }
}
