// 替身：表单运行时的日志 UFIDA.U8.UAP.Services.ReportResource.Logger（运行时在此机器上不可得；
// 只有调用方用到的成员）。错误写到 System.Diagnostics.Trace。
using System;
using System.Diagnostics;

namespace UFIDA.U8.UAP.Services.ReportResource
{
    public class Logger
    {
        readonly string name;

        Logger(string name)
        {
            this.name = name;
        }

        public static Logger GetLogger(string name)
        {
            return new Logger(name);
        }

        public void Error(Exception ex)
        {
            Trace.TraceError("{0}: {1}", name, ex);
        }
    }
}
