/*
 * Draws a 100×16 bitmap with a bar whose width in pixels equals the rounded percentage.
 */
using System;
using System.Drawing;

namespace UFIDA.U8.Portal.GarmeTor.WelroDor
{
    /// <summary>
    /// 占比条形图
    /// </summary>
    public static class ImageHelper
    {
        /// <summary>
        /// 100 像素宽的透明图，左边画一条与占比同宽的色条（37.5 得 38 像素宽）；占比不在 0～100 之间时截到边界
        /// </summary>
        /// <param name="percent">占比，如 37.5 表示 37.5%</param>
        public static Image GetImage(float percent)
        {
            Bitmap image = new Bitmap(100, 16);
            // Math.Round uses banker's rounding, so 37.5 gives 38 but 36.5 gives 36. Negative
            // values and NaN give width 0, because NaN > 0 is false. Values above 100, including
            // infinity, are clamped to 100.
            int width = percent > 0 ? (int)Math.Round(Math.Min(percent, 100f)) : 0;
            if (width > 0)
            {
                using (Graphics g = Graphics.FromImage(image))
                using (Brush brush = new SolidBrush(Color.FromArgb(255, 153, 102)))
                    g.FillRectangle(brush, 0, 0, width, image.Height);
            }
            return image;
        }
    }
}
