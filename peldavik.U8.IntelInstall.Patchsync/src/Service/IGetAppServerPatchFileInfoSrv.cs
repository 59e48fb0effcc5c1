namespace peldavik.U8.IntelInstall.Patchsync.Service {
    /// <summary>
    ///GetAppServerPatchFileInfoSrv
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://patchsync.example/", ConfigurationName="peldavik.U8.IntelInstall.Patchsync.Service.IGetAppServerPatchFileInfoSrv")]
    public interface IGetAppServerPatchFileInfoSrv {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://patchsync.example/IGetAppServerPatchFileInfoSrv/GetServerPatchFilesInfo", ReplyAction="http://patchsync.example/IGetAppServerPatchFileInfoSrv/GetServerPatchFilesInfoResponse")]
        string GetServerPatchFilesInfo();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://patchsync.example/IGetAppServerPatchFileInfoSrv/GetAppServerPatchGuid", ReplyAction="http://patchsync.example/IGetAppServerPatchFileInfoSrv/GetAppServerPatchGuidResponse")]
        string GetAppServerPatchGuid();
    }
}
