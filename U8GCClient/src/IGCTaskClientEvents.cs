using System;
using System.Runtime.InteropServices;

namespace U8GCClient
{
    /// <summary>
    /// 协同客户端事件接口（GCTaskClient 的 ComSourceInterfaces；协同客户端不发出事件）
    /// </summary>
    [Guid("919E76D0-AB41-4B64-B8F0-8BEADF008DFA")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IGCTaskClientEvents
    {
    }
}
