/*
 * Downloads a URL to a local file path with a WebClient that is disposed after each call. Any
 * download error reaches the caller as an exception.
 */
using System;
using System.Net;

namespace U8UpLoadUtils
{
    /// <summary>
    /// HTTP 帮助类
    /// </summary>
    public static class HttpHelper
    {
        /// <summary>
        /// 下载地址对应的文件到指定路径，失败时抛出异常
        /// </summary>
        public static void DownLoad(string url, string path)
        {
            using (WebClient client = new WebClient())
            {
                client.DownloadFile(url, path);
            }
        }
    }
}
