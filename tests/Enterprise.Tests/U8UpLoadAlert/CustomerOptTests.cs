/*
 * Exercises CustomerOpt against a fresh SQL Server fixture: empty results and an empty service id
 * with no rows, the first row's service id once rows exist, and an update that rewrites every row.
 */
using U8UpLoadAlert;
using Xunit;

namespace Enterprise.Tests.U8UpLoadAlert
{
    /// <summary>005：UFSystem 的 OMI_Customer 经 U8UpLoadUtils.DbHelperSQL 读写（SQL 替身）</summary>
    public class CustomerOptTests : System.IDisposable
    {
        /// <summary>
        /// A new fixture per test instance, released in Dispose, so OMI_Customer starts empty.
        /// </summary>
        readonly SqlServerFixture sql = new SqlServerFixture();

        public void Dispose() => sql.Dispose();

        [Fact]
        public void CustomerInfo_ServiceIdOfFirstRow_UpdateSetsEveryRow_EmptyWhenNoRows()
        {
            // Given the master connection string, CustomerOpt still sees the rows inserted into
            // UFSystem below.
            var opt = new CustomerOpt(sql.ConnectionString("master"));
            Assert.Equal(0, opt.GetCustomerInfo().Rows.Count);
            Assert.Equal(string.Empty, opt.GetServiceId());

            sql.Execute("UFSystem", "insert into OMI_Customer (chrServiceId) values ('S1'); insert into OMI_Customer (chrServiceId) values ('S2')");
            Assert.Equal(2, opt.GetCustomerInfo().Rows.Count);
            Assert.Equal("S1", opt.GetServiceId());

            // The value contains a single quote; the result 2 is the number of rows changed, and
            // the reads after it show the quote survives unaltered.
            Assert.Equal(2, opt.UpdateCustomerInfo("N'ew"));
            Assert.Equal("N'ew", opt.GetServiceId());
            var rows = opt.GetCustomerInfo().Rows;
            Assert.Equal(("N'ew", "N'ew"), (rows[0][0], rows[1][0]));
        }
    }
}
