namespace peldavik.U8.IntelInstall.Patchsync.Service
{
    using System;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using peldavik.U8.IntelInstall.Patchsync.Service;

    /// <summary>
    /// The client for IGetAppServerPatchFileInfoSrv.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    public class GetAppServerPatchFileInfoSrvClient : System.ServiceModel.ClientBase<IGetAppServerPatchFileInfoSrv>
    {
        private static System.ServiceModel.Channels.Binding GetBinding()
        {
            System.ServiceModel.Channels.CustomBinding result = new System.ServiceModel.Channels.CustomBinding();
            result.Namespace = "http://service.example";
            result.Name = "compactBinding";
            result.SendTimeout = new System.TimeSpan(0, 20, 0);
            UFSoft.U8.Framework.WCFClientConfiguration.CompactMessageEncodingBindingElement compactMsgEncodingBindEle1 = new UFSoft.U8.Framework.WCFClientConfiguration.CompactMessageEncodingBindingElement();
            System.ServiceModel.Channels.BinaryMessageEncodingBindingElement binMsgEncodingBindEle1 = null;
            binMsgEncodingBindEle1 = new System.ServiceModel.Channels.BinaryMessageEncodingBindingElement();
            binMsgEncodingBindEle1.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            binMsgEncodingBindEle1.ReaderQuotas.MaxArrayLength = int.MaxValue;
            compactMsgEncodingBindEle1.InnerBindingElement = binMsgEncodingBindEle1;
            result.Elements.Add(compactMsgEncodingBindEle1);
            System.ServiceModel.Channels.TcpTransportBindingElement tcpBindingElement1 = new System.ServiceModel.Channels.TcpTransportBindingElement();
            tcpBindingElement1.TransferMode = System.ServiceModel.TransferMode.Buffered;
            tcpBindingElement1.MaxReceivedMessageSize = int.MaxValue;
            tcpBindingElement1.MaxBufferSize = int.MaxValue;
            result.Elements.Add(tcpBindingElement1);
            return result;
        }
        private static System.ServiceModel.EndpointAddress GetEndpointAddress(string appServer)
        {
            string endpointAddressStr = "net.tcp://" + appServer + ":4522/Design_Time_Addresses/Router.Contracts/RouterService/";
            return new System.ServiceModel.EndpointAddress(endpointAddressStr);
        }

        public GetAppServerPatchFileInfoSrvClient(string appServer)
            :
                base(GetBinding(),
                     GetEndpointAddress(appServer))
        {
        }

        public string GetServerPatchFilesInfo()
        {
            return base.Channel.GetServerPatchFilesInfo();
        }

        public string GetAppServerPatchGuid()
        {
            string guid =  base.Channel.GetAppServerPatchGuid();
            guid = guid.Split(new string[] { "(####)" }, StringSplitOptions.None)[0];
            return guid;
        }

        public bool IsPendingFileRenameOperations()
        {
            string guidAndRegInfo = base.Channel.GetAppServerPatchGuid();
            string isRegValue = guidAndRegInfo.Split(new string[] { "(####)" }, StringSplitOptions.None)[1];
            return isRegValue == "1";
        }
    }
}
