/*
 * Supplies the button images as blank 80×36 bitmaps.
 */
using System.Drawing;

namespace UFIDA.U8.Portal.GarmeTor.WelroDor.Properties
{
    /// <summary>
    /// 按钮用的图片资源（空白占位图：与按钮同大小的透明位图）
    /// </summary>
    internal class Resources
    {
        /// <summary>
        /// 未选中的时间按钮
        /// </summary>
        internal static Bitmap btnGray
        {
            // Each get creates a new Bitmap, so every caller receives its own instance and is
            // responsible for disposing it.
            get { return new Bitmap(80, 36); }
        }

        /// <summary>
        /// 选中的时间按钮
        /// </summary>
        internal static Bitmap buttonRed
        {
            get { return new Bitmap(80, 36); }
        }
    }
}
