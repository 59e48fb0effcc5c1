// 003 示例：把注册表中的产品路径指向给定目录，然后打印 Download、GetFileLength、AutoDownload 的结果。
using System;
using System.Text;
using Microsoft.Win32;
using UFIDA.U8.Framework.MultiDownloadService;

/// <summary>
/// Points the product install path at a given directory, then calls three MultiFileDownloader
/// methods on one file. Each call is wrapped by Show, so one failure does not stop the others.
/// </summary>
class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("用法: mono Example003.exe <产品目录> <文件名> [offset] [length]");
            return 1;
        }
        // Writes the default value of the CurrentInstPath key under HKLM, which requires write
        // access to that hive.
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Selsaro\WF\V8.700\Install\CurrentInstPath"))
            key.SetValue(string.Empty, args[0]);
        long offset = args.Length > 2 ? long.Parse(args[2]) : 0;
        // Without offset and length arguments, AutoDownload reads 16 bytes starting at offset 0.
        long length = args.Length > 3 ? long.Parse(args[3]) : 16;
        var downloader = new MultiFileDownloader();
        // The returned bytes are decoded as UTF-8 for display.
        Show("Download (U8SL)", () => Encoding.UTF8.GetString(downloader.Download(args[1])));
        Show("GetFileLength", () =>
        {
            var info = downloader.GetFileLength(args[1]);
            if (info == null) return "null";
            var sb = new StringBuilder();
            // The pairs are appended with no separator between them.
            foreach (var pair in info) sb.Append(pair.Key).Append(" => ").Append(pair.Value);
            return sb.ToString();
        });
        Show("AutoDownload", () =>
        {
            byte[] part = downloader.AutoDownload(args[1], offset, length);
            return part == null ? "null" : Encoding.UTF8.GetString(part);
        });
        return 0;
    }

    static void Show(string name, Func<string> call)
    {
        // An exception from the call is caught and printed with the method name, and the run
        // continues.
        try { Console.WriteLine(name + ": " + call()); }
        catch (Exception ex) { Console.WriteLine(name + " 失败: " + ex.Message); }
    }
}
