// 替身：第三方界面皮肤库 SkinSE 的 SkinSE.SkinSE_Net（给窗体套皮肤）。
// 这里没有皮肤可套：Init_NET 让窗体保持原样，只留下调用点所需的成员。
using System.Windows.Forms;

namespace SkinSE
{
    public class SkinSE_Net
    {
        /// <summary>
        /// 给窗体套上指定样式的皮肤（替身不改变窗体外观）
        /// </summary>
        public void Init_NET(Form form, int style)
        {
        }
    }
}
