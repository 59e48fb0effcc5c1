 using Infragistics.Win.UltraWinGrid;

namespace UFIDA.U8.Portal.GarmeTor.WelroDor
{
    partial class RptSaleGrossProfitAnalysisUserControl
    {
        /// <summary> 
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// 数据源
        /// </summary>
        protected UltraGrid grid1 =new UltraGrid();

        private System.Windows.Forms.Panel pl_rptName;
        private System.Windows.Forms.Label lb_rptName;
        private System.Windows.Forms.Panel pl_Filter;
        private System.Windows.Forms.ComboBox cb_goodsclassify;//商品分类               
        private System.Windows.Forms.ComboBox cb_monthr;
        private System.Windows.Forms.ComboBox cb_monthl;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label lb_goodsclassify;
        private System.Windows.Forms.Label lb_month;
        private System.Windows.Forms.Panel pl_data;


        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region 组件设计器生成的代码

        /// <summary> 
        /// 设计器支持所需的方法 - 不要
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.pl_rptName = new System.Windows.Forms.Panel();
            this.pl_Filter = new System.Windows.Forms.Panel();
            this.pl_data = new System.Windows.Forms.Panel();
            this.lb_rptName = new System.Windows.Forms.Label();
            this.lb_month = new System.Windows.Forms.Label();
            this.lb_goodsclassify = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.cb_monthl = new System.Windows.Forms.ComboBox();
            this.cb_monthr = new System.Windows.Forms.ComboBox();
            this.cb_goodsclassify = new System.Windows.Forms.ComboBox();
            this.pl_rptName.SuspendLayout();
            this.pl_Filter.SuspendLayout();
            this.SuspendLayout();
            // 
            // pl_rptName
            // 
            this.pl_rptName.Controls.Add(this.lb_rptName);
            this.pl_rptName.Dock = System.Windows.Forms.DockStyle.Top;
            this.pl_rptName.Location = new System.Drawing.Point(0, 0);
            this.pl_rptName.Name = "pl_rptName";
            this.pl_rptName.Size = new System.Drawing.Size(906, 60);
            this.pl_rptName.TabIndex = 0;
            // 
            // pl_Filter
            // 
            this.pl_Filter.Controls.Add(this.cb_goodsclassify);
            this.pl_Filter.Controls.Add(this.cb_monthr);
            this.pl_Filter.Controls.Add(this.cb_monthl);
            this.pl_Filter.Controls.Add(this.label2);
            this.pl_Filter.Controls.Add(this.lb_goodsclassify);
            this.pl_Filter.Controls.Add(this.lb_month);
            this.pl_Filter.Dock = System.Windows.Forms.DockStyle.Top;
            this.pl_Filter.Location = new System.Drawing.Point(0, 60);
            this.pl_Filter.Name = "pl_Filter";
            this.pl_Filter.Size = new System.Drawing.Size(906, 40);
            this.pl_Filter.TabIndex = 1;
            // 
            // pl_data
            // 
            this.pl_data.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pl_data.Location = new System.Drawing.Point(0, 99);
            this.pl_data.Name = "pl_data";
            this.pl_data.Size = new System.Drawing.Size(906, 385);
            this.pl_data.TabIndex = 2;
            // 
            // lb_rptName
            // 
            this.lb_rptName.AutoSize = true;
            this.lb_rptName.Font = new System.Drawing.Font("宋体", 26.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.lb_rptName.Location = new System.Drawing.Point(404, 9);
            this.lb_rptName.Name = "lb_rptName";
            this.lb_rptName.Size = new System.Drawing.Size(231, 35);
            this.lb_rptName.TabIndex = 0;
            this.lb_rptName.Text = "销售毛利分析";
            // 
            // lb_month
            // 
            this.lb_month.AutoSize = true;
            this.lb_month.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.lb_month.Location = new System.Drawing.Point(19, 12);
            this.lb_month.Name = "lb_month";
            this.lb_month.Size = new System.Drawing.Size(56, 16);
            this.lb_month.TabIndex = 0;
            this.lb_month.Text = "月份：";
            // 
            // lb_goodsclassify
            // 
            this.lb_goodsclassify.AutoSize = true;
            this.lb_goodsclassify.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.lb_goodsclassify.Location = new System.Drawing.Point(425, 12);
            this.lb_goodsclassify.Name = "lb_goodsclassify";
            this.lb_goodsclassify.Size = new System.Drawing.Size(88, 16);
            this.lb_goodsclassify.TabIndex = 1;
            this.lb_goodsclassify.Text = "商品分类：";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.label2.Location = new System.Drawing.Point(166, 12);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(48, 16);
            this.label2.TabIndex = 2;
            this.label2.Text = "-----";
            // 
            // cb_monthl
            // 
            this.cb_monthl.FormattingEnabled = true;
            this.cb_monthl.Items.AddRange(new object[] {
            "1月",
            "2月",
            "3月",
            "4月",
            "5月",
            "6月",
            "7月",
            "8月",
            "9月",
            "10月",
            "11月",
            "12月"});
            this.cb_monthl.Location = new System.Drawing.Point(82, 12);
            this.cb_monthl.Name = "cb_monthl";
            this.cb_monthl.Size = new System.Drawing.Size(78, 20);
            this.cb_monthl.TabIndex = 3;
            // 
            // cb_monthr
            // 
            this.cb_monthr.FormattingEnabled = true;
            this.cb_monthr.Items.AddRange(new object[] {
            "1月",
            "2月",
            "3月",
            "4月",
            "5月",
            "6月",
            "7月",
            "8月",
            "9月",
            "10月",
            "11月",
            "12月"});
            this.cb_monthr.Location = new System.Drawing.Point(220, 13);
            this.cb_monthr.Name = "cb_monthr";
            this.cb_monthr.Size = new System.Drawing.Size(78, 20);
            this.cb_monthr.TabIndex = 4;
            // 
            // cb_goodsclassify
            // 
            this.cb_goodsclassify.FormattingEnabled = true;
            this.cb_goodsclassify.Location = new System.Drawing.Point(520, 11);
            this.cb_goodsclassify.Name = "cb_goodsclassify";
            this.cb_goodsclassify.Size = new System.Drawing.Size(121, 20);
            this.cb_goodsclassify.TabIndex = 5;
            // 
            // RptSaleGrossProfitAnalysisUserControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.pl_data);
            this.Controls.Add(this.pl_Filter);
            this.Controls.Add(this.pl_rptName);
            this.Name = "RptSaleGrossProfitAnalysisUserControl";
            this.Size = new System.Drawing.Size(906, 484);
            this.pl_rptName.ResumeLayout(false);
            this.pl_rptName.PerformLayout();
            this.pl_Filter.ResumeLayout(false);
            this.pl_Filter.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion
    }
}
