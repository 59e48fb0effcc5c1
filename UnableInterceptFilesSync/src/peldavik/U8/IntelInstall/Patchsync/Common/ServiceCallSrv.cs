/*
 * Sends text commands over a local named pipe to a helper service; a reply starting with "0" means
 * success. One static pipe client is shared by every call. Begin connects it and End closes it.
 * Each public operation either wraps itself in Begin/End or, when isInnerBeginAndEnd is false,
 * uses whatever connection the caller opened. The public methods format commands for downloading,
 * registry writes, process kills, handle queries, file registration and process creation, then
 * route them through SendMessage. Failures are both returned and appended to
 * Functions.sbImportantError.
 */
using System;
using System.Text;
using System.IO.Pipes;
using System.Security.Principal;
using System.Diagnostics;

namespace peldavik.U8.IntelInstall.Patchsync.Common
{
    public class ServiceCallSrv
    {
        /// <summary>
        /// One static field, so every command uses whichever connection Begin opened most recently.
        /// </summary>
        private static NamedPipeClientStream pipeClient;

        #region 常用功能
        /// <summary>
        /// 用户服务开始
        /// </summary>
        public static void Begin()
        {
            Trace.WriteLine("Connecting to server...\n");
            // "." addresses the local machine. Impersonation level lets the service act under the
            // caller's identity.
            pipeClient = new NamedPipeClientStream(".", "U8SmartClient", PipeDirection.InOut, PipeOptions.None, TokenImpersonationLevel.Impersonation);
            try
            {
                // Waits up to 3000 ms. A connection failure is only traced, so the later Write
                // fails and SendMessage reports that exception as the error.
                pipeClient.Connect(3000);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("U8SmartClient服务连接异常：" + ex.Message + ex.StackTrace);
            }
        }

        /// <summary>
        /// 用户服务结束
        /// </summary>
        public static void End()
        {
            try
            {
                // Errors from closing are ignored so cleanup does not interrupt the caller.
                pipeClient.Close();
            }
            catch
            {

            }
        }

        /// <summary>
        /// 从U8服务器下载文件
        /// </summary>
        /// <param name="strAppServer">APP服务器IP</param>
        /// <param name="strServerFilePath">服务器上的路径</param>
        /// <param name="strClientFilePath">保存文件路径</param>
        /// <returns></returns>
        public static bool DownloadFileFromU8AppServer(string strAppServer, string strServerFilePath, string strClientFilePath, out string strError)
        {
            // Convenience form that opens and closes its own connection around the download.
            return DownloadFileFromU8AppServer(strAppServer, strServerFilePath, strClientFilePath, true, out strError);
        }

        /// <summary>
        /// 从U8服务器下载文件
        /// </summary>
        /// <param name="strAppServer">APP服务器IP</param>
        /// <param name="strServerFilePath">服务器上的路径</param>
        /// <param name="strClientFilePath">客户端路径</param>
        /// <param name="isInnerBeginAndEnd">是否在函数内部调用Begin和End来启动停止服务</param>
        /// <param name="strError">返回的错误</param>
        /// <returns></returns>
        public static bool DownloadFileFromU8AppServer(string strAppServer, string strServerFilePath, string strClientFilePath, bool isInnerBeginAndEnd, out string strError)
        {
            if (isInnerBeginAndEnd)
                Begin();

            strError = string.Empty;

            string strInstallPath = Functions.GetU8InstallPath();

            //下载文件
            string strMsg = string.Format("download {0}:4522 \"{1}\" \"{2}\"",
                strAppServer, strServerFilePath, strClientFilePath);
            // The command has the form download host:4522 "server path" "client path", e.g.
            // download appsrv:4522 "\SmartClient\a.dll" "C:\Temp\a.dll".
            bool success = SendMessage(strMsg, out strError);

            if (!success)
            {
                // Prefixes the command to the error. When the failure came from a non-zero reply,
                // SendMessage has already logged its own wrapped entry, so sbImportantError
                // receives two lines.
                strError = string.Format("strMsg:{0} error:{1}", strMsg, strError);
                Functions.sbImportantError.AppendLine(strError);
            }

            if (isInnerBeginAndEnd)
                End();
            return success;
        }

        /// <summary>
        /// 写注册表信息
        /// </summary>
        /// <param name="key">注册表键</param>
        /// <param name="item">可选</param>
        /// <param name="value">要设的值</param>
        /// <param name="strError">返回的错误信息</param>
        /// <returns></returns>
        public static bool WriteRegistry(string key, string item, string value, out string strError)
        {
            return WriteRegistry(key, item, value, true, out strError);
        }

        /// <summary>
        /// 写注册表信息
        /// </summary>
        /// <param name="key">注册表键</param>
        /// <param name="item">可选</param>
        /// <param name="value">要设的值</param>
        /// <param name="strError">返回的错误信息</param>
        /// <param name="isInnerBeginAndEnd">是否在函数内部启动、停止服务</param>
        /// <returns></returns>
        public static bool WriteRegistry(string key, string item, string value, bool isInnerBeginAndEnd, out string strError)
        {
            if (isInnerBeginAndEnd)
            {
                Begin();
            }
            // Produces, for example, SetRegKeyValue "Key" "" "Value". An empty item is sent as an
            // empty quoted field.
            string strMsg = string.Format("SetRegKeyValue \"{0}\" \"{1}\" \"{2}\"", key, item, value);
            bool success = SendMessage(strMsg, out strError);

            if (isInnerBeginAndEnd)
                End();

            return success;
        }

        /// <summary>
        /// 杀进程
        /// </summary>
        /// <param name="processId">进程ID</param>
        /// <param name="strError">输出杀进程失败的结果</param>
        /// <returns></returns>
        public static bool KillProcess(int processId, out string strError)
        {
            return KillProcess(processId, true, out strError);
        }

        /// <summary>
        /// 杀进程
        /// </summary>
        /// <param name="processId">进程ID</param>
        /// <param name="strError">输出杀进程失败的结果</param>
        /// <param name="isInnerBeginAndEnd">是否在函数内部调用启动/停止服务操作</param>
        /// <returns></returns>
        public static bool KillProcess(int processId, bool isInnerBeginAndEnd, out string strError)
        {
            if (isInnerBeginAndEnd)
            {
                Begin();
            }
            // For process 1234 this sends taskkill /PID 1234 /F.
            string strMsg = string.Format("taskkill /PID {0} /F", processId);
            bool success = SendMessage(strMsg, out strError);

            if (isInnerBeginAndEnd)
                End();

            return success;
        }

        /// <summary>
        /// 获取文件句柄数
        /// </summary>
        /// <param name="strFileNames">指定要取句柄数的文件</param>
        /// <param name="result">返回的句柄数</param>
        /// <param name="strError">返回结果中的错误信息</param>
        /// <returns></returns>
        public static bool GetFilesHandle(string strFileNames, out string result, out string strError)
        {
            return GetFilesHandle(strFileNames, true,out result,out strError);
        }

        /// <summary>
        /// 获取文件句柄数
        /// </summary>
        /// <param name="strFileNames">指定要取句柄数的文件</param>
        /// <param name="isInnerBeginAndEnd">是否在函数内部启动或者服务</param>
        /// <param name="result">返回的句柄数</param>
        /// <param name="strError">返回结果中的错误信息</param>
        /// <returns></returns>
        public static bool GetFilesHandle(string strFileNames, bool isInnerBeginAndEnd, out string result, out string strError)
        {
            if (isInnerBeginAndEnd)
            {
                Begin();
            }
            string strMsg = string.Format("gethandle \"{0}\"", strFileNames);
            // Only this operation uses the three-output SendMessage, returning the trimmed reply
            // text to the caller.
            bool success = SendMessage(strMsg, out result, out strError);

            if (isInnerBeginAndEnd)
                End();

            return success;
        }

        /// <summary>
        /// 注册文件
        /// </summary>
        /// <param name="strFilePath">要注册文件的路径</param>
        /// <param name="regType">注册方式：COM，INTERFACE</param>
        /// <param name="strError">返回错误信息</param>
        /// <returns></returns>
        public static bool RegisterFile(string strFilePath, string regType, out string strError)
        {
            return RegisterFile(strFilePath, regType, true, out strError);
        }

        /// <summary>
        /// 注册文件
        /// </summary>
        /// <param name="strFilePath">要注册文件的路径</param>
        /// <param name="regType">注册方式：COM，INTERFACE</param>
        /// <param name="isInnerBeginAndEnd">是否在函数内部启动服务和关闭服务</param>
        /// <param name="strError">返回错误信息</param>
        /// <returns></returns>
        public static bool RegisterFile(string strFilePath, string regType, bool isInnerBeginAndEnd, out string strError)
        {
            if (isInnerBeginAndEnd)
            {
                Begin();
            }
            // The registration type becomes the command verb: ("C:\a.dll", "COM") sends COM
            // "C:\a.dll".
            string strMsg = string.Format("{0} \"{1}\"", regType, strFilePath);
            bool success = SendMessage(strMsg, out strError);

            if (isInnerBeginAndEnd)
                End();

            return success;
        }

        /// <param name="strProgramPath">程序路径</param>
        /// <param name="strArgs">参数</param>
        /// <returns></returns>
        public static bool StartProgram(string strProgramPath, out string strError, params string[] strArgs)
        {
            return StartProgram(strProgramPath, true, out strError, strArgs);
        }

        /// <param name="strProgramPath">程序路径</param>
        /// <param name="isInnerBeginAndEnd">是否在该函数中启动服务和停止服务</param>
        /// <param name="strError">返回错误信息</param>
        /// <param name="strArgs">参数</param>
        /// <returns></returns>
        public static bool StartProgram(string strProgramPath, bool isInnerBeginAndEnd, out string strError, params string[] strArgs)
        {
            if (isInnerBeginAndEnd)
            {
                Begin();
            }

            // The current process's session is sent so the service can start the program in the
            // user's session rather than its own.
            int sessionId = Functions.GetSessionId();
            string strMsg = "";

            //调用CreateProcessAsUser实现模拟用户启动进程
            strMsg = "createprocessasuser " + sessionId + string.Format(" true \"{0}\"", strProgramPath);
            foreach (string str in strArgs)
            {
                strMsg += string.Format(" {0}", str);
            }
            bool success = SendMessage(strMsg, out strError);

            if (isInnerBeginAndEnd)
            {
                End();
            }
            return success;
        }
        #endregion

        #region 私有方法
        /// <summary>
        /// Writes the command as UTF-8 and collects the reply chunk by chunk until a chunk ends in
        /// a newline or NUL, or a read returns 0 bytes. It then strips those characters and judges
        /// the reply by its first character. An empty reply causes the same command to be sent
        /// again. Exceptions become a false result with the exception message.
        /// </summary>
        private static bool SendMessage(string msg, out string result, out string strError)
        {
            try
            {
                while (true)
                {
                    strError = string.Empty;
                    byte[] buffer = new byte[4096];
                    // The message is encoded twice: once for the bytes to write and once only to
                    // get their length.
                    pipeClient.Write(Encoding.UTF8.GetBytes(msg), 0, Encoding.UTF8.GetBytes(msg).Length);
                    pipeClient.Flush();

                    //读到回答的回车符或空结束符为止：长的或分几次到达的回答不会留给下一条命令
                    var reply = new System.IO.MemoryStream();
                    int n;
                    do
                    {
                        n = pipeClient.Read(buffer, 0, buffer.Length);
                        reply.Write(buffer, 0, n);
                    } while (n > 0 && buffer[n - 1] != '\n' && buffer[n - 1] != 0);

                    result = Encoding.UTF8.GetString(reply.ToArray());

                    Trace.WriteLine("SendMessage---result:" + result);

                    result = result.Replace("\n", "").Replace("\0", "").Trim();//去掉回车符，去掉空结束符

                    // An empty reply, such as a bare newline, loops back and resends the command.
                    if (string.IsNullOrEmpty(result))
                        continue;

                    // "0 done" returns true. "5 denied" returns false with strError
                    // "strMsg:<command> error:5 denied", which is also appended to
                    // sbImportantError.
                    if (result.Substring(0, 1) != "0")
                    {
                        strError = result;
                        strError = string.Format("strMsg:{0} error:{1}", msg, strError);
                        Functions.sbImportantError.AppendLine(strError);
                        return false;
                    }
                    return true;
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("SendMessage异常：" + e.Message);
                strError = e.Message;
                result = "";
                return false;
            }
        }

        /// <summary>
        /// Discards the reply text and keeps only success and the error.
        /// </summary>
        private static bool SendMessage(string msg, out string strError)
        {
            string result = string.Empty;
            return SendMessage(msg, out result, out strError);
        }
        #endregion

        /// <summary>
        /// Opens its own connection through the two-argument KillProcess. A failure is only traced,
        /// not returned.
        /// </summary>
        public static void KillProcess(int processId)
        {
            string strError = string.Empty;
            if (!KillProcess(processId, out strError))
                Trace.WriteLine("KillProcess--err:" + strError);
        }
    }
}
