/*
 * Tests MultiFileDownloader against a product directory created under a temporary folder and
 * registered as the default value of the install-path registry key. The static constructor writes
 * a.txt under U8SL and b.txt at the product root before any test runs, and every test shares that
 * directory. Whole-file download, file metadata, ranged reads and path rejection are each checked
 * separately.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using UFIDA.U8.Framework.MultiDownloadService;
using Xunit;

namespace Enterprise.Tests.MultiDownloadService
{
    /// <summary>
    /// 003 多文件下载服务：产品路径取自注册表 SOFTWARE\Selsaro\WF\V8.700\Install\CurrentInstPath。
    /// 服务在静态构造中缓存路径，所以整个测试进程共用一个产品目录。
    /// </summary>
    public class MultiFileDownloaderTests
    {
        static readonly string Product;

        static MultiFileDownloaderTests()
        {
            TestEnv.Init();
            Product = TestEnv.NewTempDir("u8product");
            Directory.CreateDirectory(Path.Combine(Product, "U8SL"));
            File.WriteAllText(Path.Combine(Product, "U8SL", "a.txt"), "0123456789");
            File.WriteAllText(Path.Combine(Product, "b.txt"), "abcdefghij");
            // The unnamed default value of the key receives the product path.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Selsaro\WF\V8.700\Install\CurrentInstPath"))
                key.SetValue(string.Empty, Product);
        }

        [Fact]
        public void Download_ReadsWholeFileUnderU8SL()
        {
            // The bare name a.txt is found under the U8SL folder.
            byte[] data = new MultiFileDownloader().Download("a.txt");
            Assert.Equal("0123456789", System.Text.Encoding.ASCII.GetString(data));
        }

        [Fact]
        public void GetFileLength_GivesDatesAndLength_OrNullWhenMissing()
        {
            var downloader = new MultiFileDownloader();
            // The key is three parts joined by '&', the second being the last-write date as
            // yyyy-MM-dd; the value is the length, 10.
            var info = downloader.GetFileLength(@"\b.txt");
            var meta = info.Keys.Single();
            Assert.Equal(10L, info[meta]);
            Assert.Equal(3, meta.Split('&').Length);
            Assert.Equal(File.GetLastWriteTime(Path.Combine(Product, "b.txt")).ToString("yyyy-MM-dd"), meta.Split('&')[1]);
            Assert.Null(downloader.GetFileLength(@"\none.txt"));
        }

        [Fact]
        public void AutoDownload_ReadsPartFromOffset_TrimmedAtEnd_NullPastEnd()
        {
            var downloader = new MultiFileDownloader();
            // Offset 2, length 3 gives "cde"; offset 7, length 100 is cut to the 3 remaining bytes
            // "hij"; offset 10 equals the file length and gives null.
            Assert.Equal("cde", System.Text.Encoding.ASCII.GetString(downloader.AutoDownload(@"\b.txt", 2, 3)));
            Assert.Equal("hij", System.Text.Encoding.ASCII.GetString(downloader.AutoDownload(@"\b.txt", 7, 100)));
            Assert.Null(downloader.AutoDownload(@"\b.txt", 10, 5));
        }

        [Fact]
        public void PathChecks_SystemFolderPrefix_AndClimbingOutRefused()
        {
            var downloader = new MultiFileDownloader();
            // \SystemFolder 开头的名字映射到系统目录，不在产品目录里找
            Directory.CreateDirectory(Path.Combine(Product, "U8SL", "SystemFolder"));
            File.WriteAllText(Path.Combine(Product, "U8SL", "SystemFolder", "x.dll"), "x");
            // The copy under U8SL\SystemFolder is not read, because the prefix leads to the system
            // directory, where x.dll is not found.
            Assert.ThrowsAny<Exception>(() => downloader.Download(@"\SystemFolder\x.dll"));
            // 越出根目录的名字被拒绝
            var ex = Assert.Throws<Exception>(() => downloader.AutoDownload(@"\..\..\etc\passwd", 0, 10));
            // The message repeats the requested name exactly as it was passed.
            Assert.Equal(@"指定的文件不存在. 文件名:\..\..\etc\passwd", ex.Message);
        }
    }
}
