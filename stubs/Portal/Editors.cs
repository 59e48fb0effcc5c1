// 替身：门户的编辑器接口 UFIDA.U8.Portal.Proxy.editors（INetUserControl、IEditorInput、IEditorPart），只含插件与门户替身用到的成员。
using System.Windows.Forms;

namespace UFIDA.U8.Portal.Proxy.editors
{
    public interface IEditorInput { }

    public interface IEditorPart { }

    /// <summary>插件交给门户内嵌显示的页面。</summary>
    public interface INetUserControl
    {
        IEditorInput EditorInput { get; set; }
        IEditorPart EditorPart { get; set; }
        string Title { get; set; }

        /// <summary>页面关闭前由门户询问；返回 false 时不关闭。</summary>
        bool CloseEvent();

        /// <summary>门户要显示页面时调用：插件建好报表控件，交给它当前登录，加载数据后返回。</summary>
        Control CreateControl();
    }
}
