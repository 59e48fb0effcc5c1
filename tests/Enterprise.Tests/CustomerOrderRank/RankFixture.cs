/*
 * Shared by the ranking report tests: it seeds one account and its registration, inserts order
 * rows into Org_SO_SOdata, and computes dates relative to today. Open then drives the page the way
 * the portal does: login, sub-system login, CallFunction, and showing the frame. It keeps the page
 * and its grid for the tests.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Infragistics.Win.UltraWinGrid;
using UFIDA.U8.Portal.Framework.MainFrames;
using UFIDA.U8.Portal.Proxy.PortalDataAgents;
using UFIDA.U8.Portal.Proxy.supports;

namespace Enterprise.Tests.CustomerOrderRank
{
    /// <summary>
    /// 009、010 排名报表共用：SQL 替身与登录设置（账套 001，库 UFDATA_001_2024），订单行写入 Org_SO_SOdata，
    /// 本月、同季别月、同年别季三个日期（与今天相对，任何日子都成立），经门户替身打开菜单。
    /// </summary>
    public sealed class RankFixture : IDisposable
    {
        readonly SqlServerFixture sql = new SqlServerFixture();
        /// <summary>
        /// SameQuarter and SameYear are set in the constructor.
        /// </summary>
        public readonly DateTime Today = DateTime.Today, SameQuarter, SameYear;
        public PortalFrame Frame;
        public Control Page;
        public UltraGrid Grid;

        public RankFixture()
        {
            TestEnv.Init();
            LoginSettings.Write(sql);
            // Registers account 001 so its orders count; orders under other organisation codes are
            // not registered.
            sql.Execute("UFDATA_001_2024", "INSERT INTO GC_AccountRegister (U870_0014_E001_PK, account) VALUES ('R1', '001')");
            // First month of today's quarter: for May, (5 - 1) / 3 * 3 + 1 = 4.
            int first = (Today.Month - 1) / 3 * 3 + 1;
            // Another month of the same quarter: the quarter's first month, or the second month
            // when today is already in the first. For May this gives April; for January it gives
            // February.
            SameQuarter = new DateTime(Today.Year, Today.Month == first ? first + 1 : first, 1);
            // A month of the same year outside today's quarter: December, unless today's quarter
            // ends in December, in which case January.
            SameYear = new DateTime(Today.Year, first == 1 ? 12 : 1, 1);
        }

        /// <summary>一张订单：组织（账套）、客户、存货、金额、日期。</summary>
        public void Order(string org, string customer, string invCode, string invName, double sum, DateTime date)
        {
            // Names go in as N'' literals so Chinese text survives; the date is formatted as
            // yyyy-MM-dd.
            sql.Execute("UFDATA_001_2024", string.Format("INSERT INTO Org_SO_SOdata (cOrgCode, cCusName, cInvCode, cInvName, iSum, fdtmDate) VALUES ('{0}', N'{1}', '{2}', N'{3}', {4}, '{5:yyyy-MM-dd}')",
                org, customer, invCode, invName, sum, date));
        }

        /// <summary>像门户替身那样：登录、SubSysLogin、CallFunction，显示窗口，取页面与其中的表格。</summary>
        public void Open(NetLoginable loginable)
        {
            Frame = new PortalFrame();
            loginable.Frame = Frame;
            loginable.Login = LoginAgent.Login("001", "demo");
            // The page is only requested once the sub-system login succeeds.
            if (!loginable.SubSysLogin())
                throw new InvalidOperationException("子系统登录失败");
            loginable.CallFunction("GC09", "rank", "", "");
            Frame.Show();
            // The frame is expected to hold exactly one control, the page that CallFunction
            // placed.
            Page = Frame.Controls.Cast<Control>().Single();
            // Searches the page and all its children for the grid named rptGrid.
            Grid = Page.Controls.Find("rptGrid", true).Cast<UltraGrid>().Single();
        }

        public void Click(string button)
        {
            ((Button)Page.Controls.Find(button, true).Single()).PerformClick();
        }

        public void Dispose()
        {
            // Frame is null when a test fails before Open.
            if (Frame != null)
                Frame.Dispose();
            sql.Dispose();
        }
    }
}
