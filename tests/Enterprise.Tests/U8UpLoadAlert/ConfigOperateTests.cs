/*
 * Checks that ConfigOperate reads the Interval and Url nodes from a config file in a temporary
 * directory with surrounding whitespace removed, and falls back to 86400000 ms (24 hours) and an
 * empty string when the node is missing.
 */
using System.IO;
using U8UpLoadAlert;
using Xunit;

namespace Enterprise.Tests.U8UpLoadAlert
{
    /// <summary>005：UpLoadConfig 配置读取与缺省间隔</summary>
    public class ConfigOperateTests
    {
        [Fact]
        public void GetInterval_AndGetConfigValue_ReadNodes_FallBackWhenMissing()
        {
            // The separator is appended so that mark plus the file name is exactly the path
            // written below.
            string mark = TestEnv.NewTempDir("u8cfg") + Path.DirectorySeparatorChar;
            File.WriteAllText(mark + "UploadConfig.config",
                "<UpLoadConfig><Interval> 60000 </Interval><Url> http://127.0.0.1/up </Url></UpLoadConfig>");
            var config = new ConfigOperate();
            // The node text is padded with spaces, so these asserts show the value is trimmed
            // before parsing or returning.
            Assert.Equal(60000, config.GetInterval(mark, "UploadConfig.config", "Interval"));
            Assert.Equal("http://127.0.0.1/up", config.GetConfigValue(mark, "UploadConfig.config", "Url"));
            // 缺节点：间隔为 24 小时，配置值为空串
            Assert.Equal(86400000, config.GetInterval(mark, "UploadConfig.config", "None"));
            Assert.Equal(string.Empty, config.GetConfigValue(mark, "UploadConfig.config", "None"));
        }
    }
}
