// 替身：Infragistics.Win 中表格用到的外观类与枚举（真实控件库在此机器上不可得；仅含调用方用到的成员）。
using System;
using System.Drawing;

namespace Infragistics.Win
{
    /// <summary>
    /// Only three border styles exist in this stub; the Infragistics enum has more, such as Dotted,
    /// Dashed, Inset and Raised.
    /// </summary>
    public enum UIElementBorderStyle { Default, None, Solid }

    public enum DefaultableBoolean { Default, True, False }

    public enum HAlign { Default, Left, Center, Right }

    public enum VAlign { Default, Top, Middle, Bottom }

    public enum ImageBackgroundStyle { Default, Centered, Stretched }

    /// <summary>
    /// 单元格、列或行的外观；任一属性改变时通知所属对象把它用到 DataGridView 上。
    /// </summary>
    public class Appearance
    {
        private HAlign textHAlign;
        private VAlign textVAlign;
        private Image imageBackground;
        private ImageBackgroundStyle imageBackgroundStyle;
        private Color backColor = Color.Empty;

        internal event EventHandler Changed;

        public HAlign TextHAlign { get { return textHAlign; } set { textHAlign = value; OnChanged(); } }

        public VAlign TextVAlign { get { return textVAlign; } set { textVAlign = value; OnChanged(); } }

        /// <summary>画在单元格背景中的图片。</summary>
        public Image ImageBackground { get { return imageBackground; } set { imageBackground = value; OnChanged(); } }

        /// <summary>Stretched 拉满单元格，其余居中。</summary>
        public ImageBackgroundStyle ImageBackgroundStyle { get { return imageBackgroundStyle; } set { imageBackgroundStyle = value; OnChanged(); } }

        public Color BackColor { get { return backColor; } set { backColor = value; OnChanged(); } }

        private void OnChanged()
        {
            if (Changed != null)
                Changed(this, EventArgs.Empty);
        }
    }
}
