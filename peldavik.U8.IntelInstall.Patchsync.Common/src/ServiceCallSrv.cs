/*
 * Sends text commands to a local server over a named pipe and reads back a one-line reply for
 * each. Begin opens the single static pipe client and End closes it. Each public command builds a
 * command string and passes it to SendMessage, and by default wraps itself in Begin and End.
 * Callers passing isInnerBeginAndEnd as false must call Begin before and End after, so that
 * several commands can share one connection. A reply starting with "0" counts as success; any
 * other reply becomes error text and is also appended to Functions.sbImportantError.
 */
using System;
using System.Text;
using System.IO.Pipes;

namespace peldavik.U8.IntelInstall.Patchsync.Common
{
    public class ServiceCallSrv
    {
        /// <summary>
        /// Set by Begin and used by SendMessage and End, so every command in the process shares
        /// this one connection.
        /// </summary>
        private static NamedPipeClientStream pipeClient;
        /// <summary>
        /// Impersonation lets the server act with the caller's identity. Waits at most 3000 ms for
        /// the server.
        /// </summary>
        public static void Begin()
        {
            System.Diagnostics.Trace.WriteLine("Connecting to server...\n");
            pipeClient = new NamedPipeClientStream(".",
                "U8SmartClient", PipeDirection.InOut,
                PipeOptions.None,
                System.Security.Principal.TokenImpersonationLevel.Impersonation);
            try
            {
                pipeClient.Connect(3000);
            }
            catch (Exception ex)
            {
                // A failed connect is only traced: pipeClient stays assigned but unconnected, so
                // the next write in SendMessage throws and that call returns false.
                System.Diagnostics.Trace.WriteLine("U8SmartClient服务连接异常：" + ex.Message +
                    ex.StackTrace);
            }
        }

        public static void End()
        {
            try
            {
                // Errors on close are swallowed, including a NullReferenceException when Begin was
                // never called.
                pipeClient.Close();
            }
            catch { }
        }
        /// <summary>
        /// Opens and closes its own connection; the same holds for every overload without
        /// isInnerBeginAndEnd.
        /// </summary>
        public static bool DownloadFileFromU8AppServer(string strAppServer, string strServerFilePath, string strClientFilePath, out string strError)
        {
            return DownloadFileFromU8AppServer(strAppServer,strServerFilePath,strClientFilePath,true,out strError);
        }
        public static bool DownloadFileFromU8AppServer(string strAppServer, string strServerFilePath, string strClientFilePath, bool isInnerBeginAndEnd, out string strError)
        {
            if (isInnerBeginAndEnd)
                Begin();
            strError = string.Empty;
            string u8Install = Functions.GetU8InstallPath();
            // Port 4522 is always appended to the server name. Both paths are quoted so they can
            // contain spaces.
            string strMsg = string.Format("download {0}:4522 \"{1}\" \"{2}\"", strAppServer, strServerFilePath, strClientFilePath);
            bool result = SendMessage(strMsg, out strError);
            if (!result)
            {
                // The command text is prefixed again before logging, so a rejected reply reaches
                // sbImportantError twice: once from SendMessage and once from here.
                strError = string.Format("strMsg:{0} error:{1}", strMsg, strError);
                Functions.sbImportantError.AppendLine(strError);
            }
            if (isInnerBeginAndEnd)
                End();
            return result;
        }



        public static bool WriteRegistry(string key, string item, string value, out string strError)
        {
            return WriteRegistry(key,item,value,true,out strError);
        }
        public static bool WriteRegistry(string key, string item, string value, bool isInnerBeginAndEnd, out string strError)
        {
            if (isInnerBeginAndEnd)
            {
                Begin();
            }
            // All three values are quoted. For example, key HKLM\Software\X, item Path and value
            // C:\A B give SetRegKeyValue "HKLM\Software\X" "Path" "C:\A B".
            string strMsg = string.Format("SetRegKeyValue \"{0}\" \"{1}\" \"{2}\"", key, item, value);
            bool result = SendMessage(strMsg, out strError);
            if (isInnerBeginAndEnd)
                End();
            return result;

        }

        public static bool KillProcess(int processId, out string strError)
        {
            return KillProcess(processId, true, out strError);
        }
        public static bool KillProcess(int processId, bool isInnerBeginAndEnd, out string strError)
        {
            if (isInnerBeginAndEnd)
            {
                Begin();
            }
            // Process 1234 gives "taskkill /PID 1234 /F", which asks for forced termination of
            // that process.
            string strMsg = string.Format("taskkill /PID {0} /F", processId);
            bool result = SendMessage(strMsg, out strError);
            if (isInnerBeginAndEnd)
                End();
            return result;
        }

        public static bool GetFilesHandle(string strFileNames, out string result, out string strError)
        {
            return GetFilesHandle(strFileNames,true,out result, out strError);
        }
        public static bool GetFilesHandle(string strFileNames, bool isInnerBeginAndEnd, out string result, out string strError)
        {
            if (isInnerBeginAndEnd)
            {
                Begin();
            }
            // The whole strFileNames string goes as one quoted argument. Unlike the other
            // commands, the server's reply text is passed back through result.
            string strMsg = string.Format("gethandle \"{0}\"", strFileNames);
            bool returnResult = SendMessage(strMsg, out result, out strError);
            if (isInnerBeginAndEnd)
                End();
            return returnResult;
        }

        public static bool RegisterFile(string strFilePath, string regType, out string strError)
        {
            return RegisterFile(strFilePath,regType,true,out strError);
        }
        public static bool RegisterFile(string strFilePath,string regType,bool isInnerBeginAndEnd, out string strError)
        {
            if (isInnerBeginAndEnd)
            {
                Begin();
            }
            // regType is sent as the command word, and the path is quoted so that it may contain
            // spaces.
            string strMsg = string.Format("{0} \"{1}\"", regType, strFilePath);
            bool result = SendMessage(strMsg, out strError);
            if (isInnerBeginAndEnd)
                End();
            return result;
        }
        public static bool StartProgram(string strProgramPath, out string strError,params string[] strArgs)
        {
            return StartProgram(strProgramPath,true,out strError, strArgs);
        }
        public static bool StartProgram(string strProgramPath, bool isInnerBeginAndEnd, out string strError, params string[] strArgs)
        {
            if (isInnerBeginAndEnd)
            {
                Begin();
            }
            int sessionId = Functions.GetSessionId();
            // Session 2, path C:\a.exe and args -x and y give: createprocessasuser 2 true
            // "C:\a.exe" -x y. Arguments are appended unquoted, each after one space.
            string strMsg = "createprocessasuser " + sessionId + string.Format(" true \"{0}\"", strProgramPath);
            foreach (var str in strArgs)
            {
                strMsg += string.Format(" {0}", str);
            }
            bool result = SendMessage(strMsg, out strError);
            if (isInnerBeginAndEnd)
            {
                End();
            }
            return result;
        }

        /// <summary>
        /// Writes msg as UTF-8, reads one reply and judges it by its first character. A reply of
        /// "0" or "0 ok" returns true, while "1 denied" returns false with strError
        /// "strMsg:&lt;msg&gt; error:1 denied".
        /// </summary>
        static bool SendMessage(string msg, out string result, out string strError)
        {
            try
            {
                while (true)
                {
                    // Reset on each pass, so a retried send starts with no error text.
                    strError = string.Empty;
                    byte[] buffer = new byte[4096];
                    // The whole message is written again on every pass of the loop.
                    pipeClient.Write(Encoding.UTF8.GetBytes(msg), 0, Encoding.UTF8.GetBytes(msg).Length);
                    pipeClient.Flush();

                    // Reads until the reply ends with its newline or NUL terminator, so a reply
                    // longer than the buffer or arriving in parts is read whole and nothing of it
                    // is left for the next command.
                    var reply = new System.IO.MemoryStream();
                    int n;
                    do
                    {
                        n = pipeClient.Read(buffer, 0, buffer.Length);
                        reply.Write(buffer, 0, n);
                    } while (n > 0 && buffer[n - 1] != '\n' && buffer[n - 1] != 0);
                    // Newlines and NULs of the reply are removed by the next line.
                    result = Encoding.UTF8.GetString(reply.ToArray());

                    System.Diagnostics.Trace.WriteLine("SendMessage---result:" + result);
                    result = result.Replace("\n", "").Replace("\0", "").Trim();
                    // A reply that is empty after trimming sends the same message again and waits
                    // for a new reply.
                    if (string.IsNullOrEmpty(result))
                        continue;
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
            catch (Exception ex)
            {
                // Exceptions are only traced here. They are not added to sbImportantError, so a
                // caller sees them only through strError.
                System.Diagnostics.Trace.WriteLine("SendMessage异常：" + ex.Message);
                strError = ex.Message;
                result = "";
                return false;
            }
        }
        /// <summary>
        /// Discards the reply text, for commands where only success or failure matters.
        /// </summary>
        static bool SendMessage(string msg, out string strError)
        {
            string result = string.Empty;
            return SendMessage(msg,out result,out strError);
        }
        /// <summary>
        /// Discards the outcome; a failure shows only in the trace output.
        /// </summary>
        public static void KillProcess(int processId)
        {
            string strError = string.Empty;
            if (!KillProcess(processId, out strError))
                System.Diagnostics.Trace.WriteLine("KillProcess--err:" + strError);
        }
    }
}
