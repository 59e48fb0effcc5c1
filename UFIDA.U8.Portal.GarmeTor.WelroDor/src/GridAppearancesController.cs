/*
 * Applies shared styling to UltraGrid ranking reports: rows cannot be edited, a click selects the
 * whole row, and rows use alternating background colors.
 */
using System.Drawing;
using Infragistics.Win;
using Infragistics.Win.UltraWinGrid;

namespace UFIDA.U8.Portal.GarmeTor.WelroDor
{
    /// <summary>
    /// 排名报表表格的统一外观
    /// </summary>
    public static class GridAppearancesController
    {
        /// <summary>
        /// 隔行的背景色
        /// </summary>
        private static readonly Color alternateColor = Color.FromArgb(242, 246, 252);

        /// <summary>
        /// 默认外观：只读，点击选中整行
        /// </summary>
        public static void SetDefaultAppearances(UltraGrid grid)
        {
            // These values are set on DisplayLayout.Override, so they act as grid-wide defaults.
            grid.DisplayLayout.Override.AllowUpdate = DefaultableBoolean.False;
            grid.DisplayLayout.Override.CellClickAction = CellClickAction.RowSelect;
        }

        /// <summary>
        /// 隔行换色：偶数行白色，奇数行浅色
        /// </summary>
        public static void SetDifferentColor(UltraGrid grid)
        {
            // Colors only the rows currently in the top-level Rows collection, so call it after
            // binding and again whenever the rows change. Index 0 is white, index 1 gets the tint,
            // and so on.
            foreach (UltraGridRow row in grid.Rows)
                row.Appearance.BackColor = row.Index % 2 == 0 ? Color.White : alternateColor;
        }
    }
}
