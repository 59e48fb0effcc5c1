// 008 示例：在窗口中显示销售毛利分析控件（报表名、月份与商品分类筛选栏、InitData 放好的表格）。
using System;
using System.Windows.Forms;
using UFIDA.U8.Portal.GarmeTor.WelroDor;

/// <summary>
/// Hosts the gross profit control, filling a window, and runs the message loop until the form
/// closes.
/// </summary>
class Program
{
    /// <summary>
    /// Windows Forms needs the single-threaded apartment that STAThread sets for the main thread.
    /// </summary>
    [STAThread]
    static void Main()
    {
        var control = new RptSaleGrossProfitAnalysisUserControl { Dock = DockStyle.Fill };
        control.InitData();
        var form = new Form { Text = "销售毛利分析", Width = 1100, Height = 640 };
        form.Controls.Add(control);
        Application.Run(form);
    }
}
