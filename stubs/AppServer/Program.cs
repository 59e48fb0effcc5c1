// 替身：应用服务器程序。在 net.tcp://<Host>:<Port>/Design_Time_Addresses/Router.Contracts/RouterService/
// 上承载补丁信息服务，绑定与 015 客户端相同（CompactMessageEncodingBindingElement 包二进制编码 + TCP）。
// 用法：mono AppServer.exe [host=127.0.0.1] [port=4522] [folder=目录] [guid=补丁guid] [pending=0|1]
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using peldavik.U8.IntelInstall.Patchsync.Service;
using UFSoft.U8.Framework.WCFClientConfiguration;

namespace AppServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            AppServerSettings.Load(args);
            ServiceHost host = Open();
            Console.WriteLine("应用服务器替身已启动：" + host.Description.Endpoints[0].Address.Uri + " 文件目录：" + AppServerSettings.FileFolder);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// 按当前设置打开服务
        /// </summary>
        public static ServiceHost Open()
        {
            ServiceHost host = new ServiceHost(typeof(PatchFileInfoService));
            string address = "net.tcp://" + AppServerSettings.Host + ":" + AppServerSettings.Port + "/Design_Time_Addresses/Router.Contracts/RouterService/";
            host.AddServiceEndpoint(typeof(IGetAppServerPatchFileInfoSrv), GetBinding(), address);
            host.Open();
            return host;
        }

        private static Binding GetBinding()
        {
            CustomBinding result = new CustomBinding();
            result.Namespace = "http://service.example";
            result.Name = "compactBinding";
            BinaryMessageEncodingBindingElement inner = new BinaryMessageEncodingBindingElement();
            inner.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            inner.ReaderQuotas.MaxArrayLength = int.MaxValue;
            result.Elements.Add(new CompactMessageEncodingBindingElement { InnerBindingElement = inner });
            TcpTransportBindingElement tcp = new TcpTransportBindingElement();
            tcp.TransferMode = TransferMode.Buffered;
            tcp.MaxReceivedMessageSize = int.MaxValue;
            tcp.MaxBufferSize = int.MaxValue;
            result.Elements.Add(tcp);
            return result;
        }
    }
}
