// 替身：门户的动作与选择类型（UFIDA.U8.Portal.Proxy.Actions.NetAction、
// UFIDA.U8.Portal.Framework.Actions.IAction/IActionDelegate、UFIDA.U8.Portal.Common.Core.ISelection），
// 插件只把它们用作参数与返回类型。
namespace UFIDA.U8.Portal.Proxy.Actions
{
    /// <summary>网页工具条上的一个按钮。</summary>
    public class NetAction { }
}

namespace UFIDA.U8.Portal.Common.Core
{
    public interface ISelection { }
}

namespace UFIDA.U8.Portal.Framework.Actions
{
    public interface IAction { }

    public interface IActionDelegate
    {
        void Run(IAction action);
        void SelectionChanged(IAction action, UFIDA.U8.Portal.Common.Core.ISelection selection);
    }
}
