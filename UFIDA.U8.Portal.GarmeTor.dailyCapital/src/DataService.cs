/*
 * Builds the daily cash report for the portal page. Init loads the account's fund rows once
 * through GetData, keeps them in m_dt, and derives every view from that one table. The total, cash
 * (ccode 1001) and deposit (ccode 1002) balances go into public fields that the caller reads after
 * Init. A doughnut chart shows each organisation's share of today's balance, Grid1 sums by fund
 * item and Grid2 by organisation, and both grid tables end in a 合计 row. u8login must be assigned
 * before Init, because GetData and GetOrgName both read the login from it.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using U8Login;


namespace UFIDA.U8.Portal.GarmeTor.dailyCapital
{
    public class DataService
    {
        private Chart chart1;
        private DataGridView MsGrid1;
        private DataGridView MsGrid2;
        public clsLogin u8login;
        private System.Data.DataTable m_dt;
        public string sOrgName = string.Empty;
        /// <summary>
        /// Sum of me_f over every loaded row; stays 0 when GetData returns no rows.
        /// </summary>
        public double fAmount = 0;
        /// <summary>
        /// me_f sums for ccode 1001 and 1002, set by Init and read by the caller for the title;
        /// both stay 0 when there are no rows.
        /// </summary>
        public double f1001 = 0;
        public double f1002 = 0;
        private static double m_fAmount = 0;

        /// <summary>
        /// 控件的初始化函数
        /// </summary>
        public void Init(UserControl_daily userControl_daily)
        {
            Debug.WriteLine("资金日报：Init()");
            // Every later step works on m_dt, so the data is fetched only once per Init.
            m_dt = GetData(u8login);
            sOrgName = GetOrgName(u8login);
            Debug.WriteLine("资金日报得到数据");
            if (m_dt.Rows.Count > 0)
            {
                // The filter "true" selects all rows, so this is today's balance summed over the
                // whole table.
                fAmount = Convert.ToDouble(m_dt.Compute("sum(me_f)", "true"));
                m_fAmount = fAmount;
                f1001 = GetCashAmount(m_dt);
                f1002 = GetDepositAmount(m_dt);
            }
            
            Debug.WriteLine("资金日报：基本数据");
            chart1 = new Chart();
            // An empty table hides the chart, but it is still configured and added below, and
            // GetGroupbyOrgAmount gives it a single 无数据 row.
            if (m_dt.Rows.Count <= 0)
            {
                chart1.Visible = false;
            }
            SetChartView(ref chart1);
            userControl_daily.AddChart(chart1);
            // Organisations are sorted by today's balance, largest first, so the doughnut segments
            // and the legend run from the biggest share to the smallest; column 1 is the renamed
            // balance column.
            System.Data.DataTable ChartSource = GetGroupbyOrgAmount(m_dt);
            DataView dv = ChartSource.DefaultView;
            dv.Sort = ChartSource.Columns[1].ColumnName + " desc";
            int i = 0;
            foreach (DataRow dr in dv.ToTable().Rows)//循环赋值  
            {
                // Each organisation becomes one point; #PERCENT{P2} makes the chart show the
                // point's share of the series total with two decimals, so 150 out of a total of
                // 180 shows as 83.33%.
                i = chart1.Series["data"].Points.AddY(dr[1].ToString());
                chart1.Series["data"].Points[i].Label = "#PERCENT{P2}";//提示数字加百分比  
                chart1.Series["data"].Points[i].LegendText = dr[0].ToString() + "#PERCENT{P2}";//显示的格式  
            }
            Debug.WriteLine("资金日报：标题图表结束");
            MsGrid1 = new DataGridView();
            userControl_daily.AddMsGrid1(MsGrid1);
            System.Data.DataTable MsGridSource1 = GetGroupbyItem(m_dt);
            MsGrid1.DataSource = MsGridSource1;
            // The grid is added to the control before its DataSource is set, and SetGridView runs
            // afterwards, so the column loop in SetGridView sees the bound columns.
            SetGridView(ref MsGrid1);
            MsGrid1.DataBindingComplete += MsGrid1_DataBindingComplete;
            Debug.WriteLine("资金日报：Grid1结束");
            MsGrid2 = new DataGridView();
            userControl_daily.AddMsGrid2(MsGrid2);
            System.Data.DataTable MsGridSource2 = GetGroupbyOrg(m_dt);
            MsGrid2.DataSource = MsGridSource2;
            SetGridView(ref MsGrid2);
            MsGrid2.DataBindingComplete += new DataGridViewBindingCompleteEventHandler(MsGrid2_DataBindingComplete);
            Debug.WriteLine("资金日报：Grid2结束");
        }
        /// <summary>
        /// Grid1的数据绑定
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MsGrid1_DataBindingComplete(object sender, DataGridViewBindingCompleteEventArgs e)
        {
            // The second-to-last grid row gets a highlight colour and a 12-point font, which needs
            // at least two rows; the 合计 row that GetGroupbyItem appends is the last data row.
            if (MsGrid1.Rows.Count != 0)
            {
                if (MsGrid1.Rows.Count >= 2)
                {
                    MsGrid1.Rows[MsGrid1.Rows.Count - 2].DefaultCellStyle.BackColor = System.Drawing.ColorTranslator.FromHtml("#F4F9FF");
                    MsGrid1.Rows[MsGrid1.Rows.Count - 2].DefaultCellStyle.Font = new Font("微软雅黑", 12F);
                    MsGrid1.Rows[MsGrid1.Rows.Count - 2].DefaultCellStyle.ForeColor = System.Drawing.ColorTranslator.FromHtml("#0F616B");
                }
                // Clearing the selection keeps the first row from showing as selected after
                // binding.
                MsGrid1.ClearSelection();
            }
        }
        /// <summary>
        /// Grid2的数据绑定
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MsGrid2_DataBindingComplete(object sender, DataGridViewBindingCompleteEventArgs e)
        {
            if (MsGrid2.Rows.Count != 0)
            {
                if (MsGrid2.Rows.Count >= 2)
                {
                    MsGrid2.Rows[MsGrid2.Rows.Count - 2].DefaultCellStyle.BackColor = System.Drawing.ColorTranslator.FromHtml("#F2F2F2");
                    MsGrid2.Rows[MsGrid2.Rows.Count - 2].DefaultCellStyle.Font = new Font("微软雅黑", 12F);
                    MsGrid2.Rows[MsGrid2.Rows.Count - 2].DefaultCellStyle.ForeColor = System.Drawing.ColorTranslator.FromHtml("#0F616B");
                }
                // Every other row, starting at index 0, gets a light blue background, which gives
                // striped rows.
                for (int j = 0; j < MsGrid2.Rows.Count; j += 2)
                {
                    MsGrid2.Rows[j].DefaultCellStyle.BackColor = System.Drawing.ColorTranslator.FromHtml("#F4F9FF");
                }
                MsGrid2.ClearSelection();
            }
        }   
        /// <summary>
        /// 设置DataGridView的格式
        /// </summary>
        /// <param name="Dg">传入需要设置格式的DataGridView</param>
        private void SetGridView(ref DataGridView Dg)
        {
            Dg.Dock = DockStyle.Fill;
            Dg.AdvancedColumnHeadersBorderStyle.All = DataGridViewAdvancedCellBorderStyle.None;
            Dg.AdvancedRowHeadersBorderStyle.All = DataGridViewAdvancedCellBorderStyle.None;
            Dg.AdvancedCellBorderStyle.All = DataGridViewAdvancedCellBorderStyle.None;
            Dg.RowHeadersVisible = false;//隐藏行标题 
            Dg.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;//设置自适应列宽
            Dg.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;//列宽填充DataGridView控件的客户区空间
            Dg.SelectionMode = DataGridViewSelectionMode.FullRowSelect;//设置整行选择
            Dg.RowTemplate.Height = 43;
            Dg.EnableHeadersVisualStyles = false;
            Dg.ColumnHeadersDefaultCellStyle.Font= new Font("微软雅黑", 11F);
            Dg.ColumnHeadersHeight = 30;
            Dg.ColumnHeadersDefaultCellStyle.BackColor = System.Drawing.ColorTranslator.FromHtml("#F0F0F0");
            Dg.DefaultCellStyle.Font = new Font("微软雅黑", 9F);
            Dg.DefaultCellStyle.ForeColor = System.Drawing.Color.Black;
            Dg.BackgroundColor = System.Drawing.Color.White;
            Dg.BorderStyle = BorderStyle.None;
            // Column 0 holds the item or organisation name and is centred. Every later column is
            // an amount, shown in the current culture's currency format "C" and right-aligned.
            for (int i = 0; i < Dg.ColumnCount; i++)
            {
                if (i == 0)
                {
                    Dg.Columns[i].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
                    Dg.Columns[i].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                }
                else
                {
                    Dg.Columns[i].DefaultCellStyle.Format = "C";
                    Dg.Columns[i].SortMode = DataGridViewColumnSortMode.NotSortable;
                    Dg.Columns[i].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                    Dg.Columns[i].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
                }
            }
            // No column can be sorted by clicking its header, so the 合计 row stays at the bottom,
            // where the binding handlers style it.
            foreach (DataGridViewColumn dc in Dg.Columns)
            {
                dc.SortMode = DataGridViewColumnSortMode.NotSortable;
            }
            Dg.ReadOnly = true;
            Dg.ClearSelection();

        }
        /// <summary>
        /// 设置Chart的格式
        /// </summary>
        /// <param name="ct"></param>
        private void SetChartView(ref Chart ct)
        {
            ct.Location = new System.Drawing.Point(4, 20);
            ct.ChartAreas.Add(new ChartArea("chartArea"));
            ct.ChartAreas["chartArea"].AxisX.IsMarginVisible = false;
            ct.ChartAreas["chartArea"].Area3DStyle.Enable3D = false;
            // The series name "data" must match the name Init uses to add points.
            ct.Series.Add("data");
            ct.Series["data"].ChartType = SeriesChartType.Doughnut;
            // Point labels are drawn inside the doughnut segments.
            ct.Series["data"]["PieLabelStyle"] = "Inside";
            ct.Series["data"]["PieLineColor"] = "Black";
           
            ct.Legends.Add(new Legend("legend"));
            ct.Palette = ChartColorPalette.BrightPastel;
        }
        /// <summary>
        /// 获取基础数据
        /// </summary>
        /// <param name="clsLogin">系统登录的用户</param>
        /// <returns></returns>
        public System.Data.DataTable GetData(clsLogin clsLogin)
        {
            // Data comes from GarmeTor.DataService; the columns used later are ccode, ccode_name,
            // cOrgCode, cOrgName, mb_f, md, mc and me_f.
            return new GarmeTor.DataService.GetdailyCapitalData(clsLogin).GetData();
        }
        /// <summary>
        /// 获取组织名称
        /// </summary>
        /// <param name="clsLogin"></param>
        /// <returns></returns>
        private string GetOrgName(clsLogin clsLogin)
        {
            //根据当前登录账套取组织
            string accName = Convert.ToString(clsLogin.cAccName);
            // Builds a display name in the form name(code) from GC_AccountRegister for the current
            // account; a single quote in the account name is doubled so the SQL string literal
            // stays intact.
            string tempSql = string.Format("select gcName+'(' + gcCode + ')' as gcName from GC_AccountRegister where accountName = '{0}'", accName.Replace("'", "''"));
            System.Data.DataTable tempDt = GarmeTor.DataService.DbHelper.FillDataTable(clsLogin.UFDataConnstringForNet, tempSql);

            // Only the first matching row is used; no match gives an empty string.
            if (tempDt.Rows.Count > 0)
            {
                return tempDt.Rows[0][0].ToString();
            }
            else
            {
                return "";
            }
        }
        /// <summary>
        /// 从总的数据表里按照组织分组取组织组的收入和总和为图表提供数据（Chart）
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        private System.Data.DataTable GetGroupbyOrgAmount(System.Data.DataTable dt)
        {
            System.Data.DataTable result = new System.Data.DataTable();
            result.Columns.AddRange(new DataColumn[] { new DataColumn("cOrgName", typeof(string)), new DataColumn("me_f", typeof(double)) });
            result.Columns["cOrgName"].MaxLength = 500;
            dt.Columns["cOrgName"].MaxLength = 500;
            // For each input row, all rows sharing its cOrgCode are copied into dtRows and summed.
            // The name(code) key checked in result lets only the first row of each organisation
            // add an entry. For example, rows A/01 100, A/01 50 and B/02 30 give A(01) 150 and
            // B(02) 30.
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                string tempName = dt.Rows[i]["cOrgName"].ToString();
                string cOrgCode = dt.Rows[i]["cOrgCode"].ToString();
                DataRow[] tempRows = dt.Select("cOrgCode='" + cOrgCode.Replace("'", "''") + "'");
                // A quote inside a name or code is doubled so that the filter expression parses.
                DataRow[] selectRows = result.Select("cOrgName='" + (tempName + "(" + cOrgCode + ")").Replace("'", "''") + "'");//获取已经记录过的组织用以后续步骤判断是否计算过
                // Clone copies only the schema, so Compute below sums just the rows of this one
                // group.
                System.Data.DataTable dtRows = dt.Clone();
                foreach (DataRow dr in tempRows)
                {
                    dtRows.Rows.Add(dr.ItemArray);
                }
                if (selectRows.Length == 0)
                {
                    DataRow drow = result.NewRow();
                    drow["cOrgName"] = tempName + "(" + cOrgCode + ")";
                    drow["me_f"] = dtRows.Compute("sum(me_f)", "");
                    result.Rows.Add(drow);
                }
            }
            // With no input rows, a single 无数据 row with 0 is added so the chart still has one
            // point.
            if (result.Rows.Count <= 0)
            {
                DataRow dr = result.NewRow();
                dr["cOrgName"] = "无数据";
                dr["me_f"] = "0";
                result.Rows.Add(dr);
            }
            // Columns are renamed only after all Select and Compute calls, which rely on the
            // original names; Init then reads these columns by position.
            result.Columns["cOrgName"].ColumnName = "组织";
            result.Columns["me_f"].ColumnName = "今日余额";
            return result;
        }
        /// <summary>
        /// 获取grid1数据整理结果
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        private System.Data.DataTable GetGroupbyItem(System.Data.DataTable dt)
        {
            System.Data.DataTable result = new System.Data.DataTable();
            result.Columns.AddRange(new DataColumn[] { new DataColumn("ccode_name", typeof(string)), new DataColumn("mb_f", typeof(double)), new DataColumn("md", typeof(double)), new DataColumn("mc", typeof(double)), new DataColumn("me_f", typeof(double)) });
            // Same grouping as GetGroupbyOrgAmount, but keyed on ccode_name alone. It sums
            // yesterday's balance, today's income, today's outflow and today's balance for each
            // item.
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                // A quote in ccode_name is doubled so that the filter expression parses.
                DataRow[] tempRows = dt.Select("ccode_name='" + dt.Rows[i]["ccode_name"].ToString().Replace("'", "''") + "'");
                DataRow[] selectRows = result.Select("ccode_name='" + dt.Rows[i]["ccode_name"].ToString().Replace("'", "''") + "'");//获取已经记录过的科目用以后续步骤判断是否计算过
                System.Data.DataTable dtRows = dt.Clone();
                foreach (DataRow dr in tempRows)
                {
                    dtRows.Rows.Add(dr.ItemArray);
                }
                if (selectRows.Length == 0)
                {
                    DataRow drow = result.NewRow();
                    drow["ccode_name"] = dt.Rows[i]["ccode_name"].ToString();
                    drow["mb_f"] = dtRows.Compute("sum(mb_f)", "");
                    drow["md"] = dtRows.Compute("sum(md)", "");
                    drow["mc"] = dtRows.Compute("sum(mc)", "");
                    drow["me_f"] = dtRows.Compute("sum(me_f)", "");
                    result.Rows.Add(drow);
                }
            }
            // The totals are summed over this copy, which holds only the per-item rows, so the 合计
            // row added next is not counted in its own sums; items with me_f 12 and 80 give 合计 92.
            System.Data.DataTable DtResultTemp = result.Clone();
            foreach (DataRow dr in result.Rows)
            {
                DtResultTemp.Rows.Add(dr.ItemArray);
            }
            // An empty input gets no 合计 row, so the grid has no data rows.
            if (result.Rows.Count > 0)
            { 
                DataRow dremp = result.NewRow();
                dremp["ccode_name"] = "合计";
                dremp["mb_f"] = DtResultTemp.Compute("sum(mb_f)", "");
                dremp["md"] = DtResultTemp.Compute("sum(md)", "");
                dremp["mc"] = DtResultTemp.Compute("sum(mc)", "");
                dremp["me_f"] = DtResultTemp.Compute("sum(me_f)", "");
                result.Rows.Add(dremp);
            }
            result.Columns["ccode_name"].ColumnName = "资金项目";
            result.Columns["mb_f"].ColumnName = "昨日余额";
            result.Columns["md"].ColumnName = "今日收入";
            result.Columns["mc"].ColumnName = "今日支出";
            result.Columns["me_f"].ColumnName = "今日余额";
            return result;
        }
        /// <summary>
        ///  获取grid2数据整理结果
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        private System.Data.DataTable GetGroupbyOrg(System.Data.DataTable dt)
        {
            System.Data.DataTable result = new System.Data.DataTable();
            result.Columns.AddRange(new DataColumn[] { new DataColumn("cOrgName", typeof(string)), new DataColumn("mb_f", typeof(double)), new DataColumn("md", typeof(double)), new DataColumn("mc", typeof(double)), new DataColumn("me_f", typeof(double)) });
            result.Columns["cOrgName"].MaxLength = 500;
            dt.Columns["cOrgName"].MaxLength = 500;
            // Groups by cOrgCode under the name(code) label, as GetGroupbyOrgAmount does, but sums
            // all four amount columns.
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                string tempName = dt.Rows[i]["cOrgName"].ToString() ;
                string cOrgCode = dt.Rows[i]["cOrgCode"].ToString();
                DataRow[] tempRows = dt.Select("cOrgCode='" + cOrgCode.Replace("'", "''") + "'");
                DataRow[] selectRows = result.Select("cOrgName='" + (tempName + "(" + cOrgCode + ")").Replace("'", "''") + "'");//获取已经记录过的组织用以后续步骤判断是否计算过
                System.Data.DataTable dtRows = dt.Clone();
                foreach (DataRow dr in tempRows)
                {
                    dtRows.Rows.Add(dr.ItemArray);
                }
                if (selectRows.Length == 0)
                {
                    DataRow drow = result.NewRow();
                    drow["cOrgName"] = tempName+ "(" + cOrgCode + ")";
                    drow["mb_f"] = dtRows.Compute("sum(mb_f)", "");
                    drow["md"] = dtRows.Compute("sum(md)", "");
                    drow["mc"] = dtRows.Compute("sum(mc)", "");
                    drow["me_f"] = dtRows.Compute("sum(me_f)", "");
                    result.Rows.Add(drow);
                }
            }
            // As in GetGroupbyItem, the 合计 row sums a copy that holds only the organisation rows.
            System.Data.DataTable DtResultTemp = result.Clone();
            foreach (DataRow dr in result.Rows)
            {
                DtResultTemp.Rows.Add(dr.ItemArray);
            }
            if (result.Rows.Count > 0)
            {
                DataRow dremp = result.NewRow();
                dremp["cOrgName"] = "合计";
                dremp["mb_f"] = DtResultTemp.Compute("sum(mb_f)", "");
                dremp["md"] = DtResultTemp.Compute("sum(md)", "");
                dremp["mc"] = DtResultTemp.Compute("sum(mc)", "");
                dremp["me_f"] = DtResultTemp.Compute("sum(me_f)", "");
                result.Rows.Add(dremp);
            }
            result.Columns["cOrgName"].ColumnName = "组织";
            result.Columns["mb_f"].ColumnName = "昨日余额";
            result.Columns["md"].ColumnName = "今日收入";
            result.Columns["mc"].ColumnName = "今日支出";
            result.Columns["me_f"].ColumnName = "今日余额";
            return result;
        }
        /// <summary>
        /// 取一级科目金额（Label）
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        public Double GetCashAmount(System.Data.DataTable dt)
        {
            double amount = 0;
            // ccode is matched exactly, so only rows whose code is 1001 itself are summed, not
            // longer codes that start with it; no match returns 0.
            DataRow[] data = dt.Select("ccode='1001'");
            foreach (DataRow dr in data)
            {
                amount = amount + Convert.ToDouble(dr["me_f"]);
            }
            return amount;
        }
        /// <summary>
        /// 取一级科目金额（Label）
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        public Double GetDepositAmount(System.Data.DataTable dt)
        {
            double amount = 0;
            // Works like GetCashAmount, but with ccode 1002; Init stores the result in f1002 for
            // the title.
            DataRow[] data = dt.Select("ccode='1002'");
            foreach (DataRow dr in data)
            {
                amount = amount + Convert.ToDouble(dr["me_f"]);
            }
            return amount;
        }
    }
}
