using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace UFIDA.U8.Portal.GarmeTor.WelroDor
{
    public partial class BaseRankUserControl
    {
        /// <summary> 
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Panel pl_chart;
        private System.Windows.Forms.Button btn_year;
        private System.Windows.Forms.Button btn_Season;
        private System.Windows.Forms.Button btn_month;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.Label lb_rptName;
        protected System.Windows.Forms.HelpProvider helpProvider1;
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
            this.panel1 = new System.Windows.Forms.Panel();
            this.pl_chart = new System.Windows.Forms.Panel();
            this.panel2 = new System.Windows.Forms.Panel();
            this.lb_rptName = new System.Windows.Forms.Label();
            this.btn_year = new System.Windows.Forms.Button();
            this.btn_Season = new System.Windows.Forms.Button();
            this.btn_month = new System.Windows.Forms.Button();
            this.helpProvider1 = new System.Windows.Forms.HelpProvider();
            this.panel1.SuspendLayout();
            this.panel2.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.pl_chart);
            this.panel1.Controls.Add(this.panel2);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(906, 484);
            this.panel1.TabIndex = 0;
            // 
            // pl_chart
            // 
            this.pl_chart.BackColor = System.Drawing.Color.White;
            this.pl_chart.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pl_chart.Location = new System.Drawing.Point(0, 40);
            this.pl_chart.Name = "pl_chart";
            this.pl_chart.Size = new System.Drawing.Size(906, 444);
            this.pl_chart.TabIndex = 1;
            // 
            // panel2
            // 
            this.panel2.BackColor = System.Drawing.Color.White;
            this.panel2.Controls.Add(this.lb_rptName);
            this.panel2.Controls.Add(this.btn_year);
            this.panel2.Controls.Add(this.btn_Season);
            this.panel2.Controls.Add(this.btn_month);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel2.Location = new System.Drawing.Point(0, 0);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(906, 40);
            this.panel2.TabIndex = 0;
            // 
            // lb_rptName
            // 
            this.lb_rptName.AutoSize = true;
            this.lb_rptName.Font = new System.Drawing.Font("微软雅黑", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.lb_rptName.Location = new System.Drawing.Point(3, 4);
            this.lb_rptName.Name = "lb_rptName";
            this.lb_rptName.Size = new System.Drawing.Size(74, 21);
            this.lb_rptName.TabIndex = 0;
            this.lb_rptName.Text = "报表名称";
            // 
            // btn_year
            // 
            this.btn_year.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.btn_year.BackColor = System.Drawing.Color.Transparent;
            this.btn_year.FlatAppearance.BorderSize = 0;
            this.btn_year.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btn_year.Font = new System.Drawing.Font("微软雅黑", 10.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.btn_year.Image = global::UFIDA.U8.Portal.GarmeTor.WelroDor.Properties.Resources.btnGray;
            this.btn_year.Location = new System.Drawing.Point(823, 4);
            this.btn_year.Name = "btn_year";
            this.btn_year.Size = new System.Drawing.Size(80, 36);
            this.btn_year.TabIndex = 2;
            this.btn_year.Text = "本年";
            this.btn_year.UseVisualStyleBackColor = false;
            this.btn_year.Click += new System.EventHandler(this.btn_year_Click);
            // 
            // btn_Season
            // 
            this.btn_Season.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.btn_Season.BackColor = System.Drawing.Color.Transparent;
            this.btn_Season.FlatAppearance.BorderSize = 0;
            this.btn_Season.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btn_Season.Font = new System.Drawing.Font("微软雅黑", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.btn_Season.Image = global::UFIDA.U8.Portal.GarmeTor.WelroDor.Properties.Resources.btnGray;
            this.btn_Season.Location = new System.Drawing.Point(737, 4);
            this.btn_Season.Name = "btn_Season";
            this.btn_Season.Size = new System.Drawing.Size(80, 36);
            this.btn_Season.TabIndex = 1;
            this.btn_Season.Text = "本季";
            this.btn_Season.UseVisualStyleBackColor = false;
            this.btn_Season.Click += new System.EventHandler(this.btn_quarter_Click);
            // 
            // btn_month
            // 
            this.btn_month.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.btn_month.BackColor = System.Drawing.Color.Transparent;
            this.btn_month.FlatAppearance.BorderSize = 0;
            this.btn_month.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btn_month.Font = new System.Drawing.Font("微软雅黑", 10.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.btn_month.ForeColor = System.Drawing.Color.Red;
            this.btn_month.Image = global::UFIDA.U8.Portal.GarmeTor.WelroDor.Properties.Resources.buttonRed;
            this.btn_month.Location = new System.Drawing.Point(651, 2);
            this.btn_month.Name = "btn_month";
            this.btn_month.Size = new System.Drawing.Size(80, 38);
            this.btn_month.TabIndex = 0;
            this.btn_month.Text = "本月";
            this.btn_month.UseVisualStyleBackColor = false;
            this.btn_month.Click += new System.EventHandler(this.btn_month_Click);
            // 
            // BaseRankUserControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.panel1);
            this.Name = "BaseRankUserControl";
            this.Size = new System.Drawing.Size(906, 484);
            this.panel1.ResumeLayout(false);
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion
    }
}
