/*
 * Checks rules of the collaboration entity library: card metadata per voucher type, value lookup
 * on a voucher, route nodes, where a generated task takes its source, and fetching a voucher
 * through ADO as recordset XML. A static constructor seeds the data once and makes one client call
 * so that the library's context is set up from a login before any test runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Enterprise.Tests.U8GCClient;
using peldavik.U8.GC.Entity;
using peldavik.U8.GC.Entity.Data;
using Xunit;

namespace Enterprise.Tests.Entity
{
    /// <summary>
    /// 013 协同实体库的规则：单据元数据（Confirm）、取值、路线节点、任务来源、ADO 取单据。
    /// </summary>
    public class EntityRulesTests
    {
        /// <summary>
        /// Runs once before the first test; the GetStatus call is made for its side effect on the
        /// context, and its result and message are not used.
        /// </summary>
        static EntityRulesTests()
        {
            GcData.Init();
            var login = GcData.Login("001");
            string msg;
            // 协同客户端的一次调用按登录初始化 Context（当前账套 001，主系统库）
            new global::U8GCClient.GCTaskClient().GetStatus(login, GcData.Info("R1", "17", 0), out msg);
        }

        [Fact]
        public void GetVoucherInfo_ConfirmFillsPerCardRules()
        {
            // Card 88 resolves to purchase-order tables with the vendor as trader and its own
            // audit and date fields.
            var po = VoucherData.GetVoucherInfo("88");
            Assert.Equal(("PurchaseOrder", "poid", "id", "cauditdate", TraderType.Vender, "cvencode", "dpodate"), (po.MainTable, po.MainKey, po.SubKey, po.AuditField, po.TraderType, po.TraderField, po.DateField));
            var so = VoucherData.GetVoucherInfo("17");
            Assert.Equal(("autoid", "dverifydate", TraderType.Customer, "ccuscode"), (so.SubKey, so.AuditField, so.TraderType, so.TraderField));
            Assert.Equal("irowno", VoucherData.GetVoucherInfo("24").RowNumField);
            Assert.Equal(("dveridate", TraderType.Customer), (VoucherData.GetVoucherInfo("0303").AuditField, VoucherData.GetVoucherInfo("0303").TraderType));
            // A card with no specific rules: the code key is the receipt field name before {##},
            // so 'cCode{##}x' gives cCode. The row key and audit field fall back to defaults, and
            // there is no trader field.
            GcData.Exec("UFDATA_001_2024", "insert into vouchers (CardNumber,ccardname,BTQName,BWQName,ReceiptNOFieldName,VchTblPrimarykeyNames) values ('T1','t','M','S','cCode{##}x','id')");
            var t = VoucherData.GetVoucherInfo("T1");
            Assert.Equal(("cCode", "autoid", "cAuditDate", null), (t.CodeKey, t.SubKey, t.AuditField, t.TraderField));
            // An unknown card number gives null.
            Assert.Null(VoucherData.GetVoucherInfo("none"));
        }

        [Fact]
        public void Voucher_GetValue_ReadsHeaderOrRow_IgnoringCase()
        {
            var v = new Voucher
            {
                Header = new Dictionary<string, object> { { "cCode", "SO1" }, { "iAmount", 3 }, { "cMemo", null } },
                Rows = new[] { new Dictionary<string, object> { { "GCSourceId", 7 } } }
            };
            // Names match ignoring case. A null header value reads as an empty string, a row index
            // reads from that row, and the integer 7 read as a string gives "7".
            Assert.Equal(("SO1", 3, "", 7, "7"), (v.GetValue<string>("CCODE"), v.GetValue<int>("iamount"), v.GetValue<string>("cMemo"), v.GetValue<int?>("gcsourceid", 0), v.GetValue<string>("GCSourceId", 0)));
            // A row index past the end gives null rather than throwing.
            Assert.Null(v.GetValue<int?>("GCSourceId", 1));
            // A missing name gives null.
            Assert.Null(v.GetValue<string>("missing"));
        }

        [Fact]
        public void GetRoute_MarksGCNodesWhereTheOrganisationChanges_FindNodeIgnoresCase()
        {
            GCRoute r = RouteData.GetRoute("R1");
            Assert.Equal(("集团购销", true), (r.Name, r.Enabled));
            // The first two nodes are expected to be collaboration nodes, where the organisation
            // changes, and the last is not; nodes are numbered from 0 in route order.
            Assert.Equal(new[] { true, true, false }, r.Nodes.Select(n => n.IsGCNode));
            Assert.Equal(new[] { 0, 1, 2 }, r.Nodes.Select(n => n.Number));
            // FindNode matches a node's card number; FindNodeBySource matches the card a node
            // takes as its source. Card 24 is in neither role and gives null.
            Assert.Same(r.Nodes.ElementAt(2), r.FindNode("0303"));
            Assert.Same(r.Nodes.ElementAt(1), r.FindNodeBySource("17"));
            Assert.Null(r.FindNode("24"));
        }

        [Fact]
        public void Generate_SourceFromGCUpId_RootVoucher_OrSiblingOfPreviousNode()
        {
            GCRoute r = RouteData.GetRoute("R1");
            var v = new Voucher { CardNumber = "0303", VoucherId = 5, VoucherCode = "D5", GCRouteId = "R1" };
            var root = new GCTask { autoId = -77, cVoucherType = "17", cVoucherId = 40 };
            GCTask main = TaskData.Generate(v, r, r.Nodes.ElementAt(0), null);
            // The first node with no root yields the main task with status -1 and no source.
            Assert.Equal((true, true, "-1", (long?)null), (main.bMainTask, main.bGCTask, main.cStatus, main.cSourceId));

            // 前一节点（88）没有兄弟任务：取主任务的单据
            GCTask t = TaskData.Generate(v, r, r.Nodes.ElementAt(2), root);
            // With no sibling task at the previous node (card 88), the source is the root's
            // voucher 40. The status is 1 with a 'saved' description, the father is the root's id,
            // and the grade equals the node number 2.
            Assert.Equal(((long?)40, "1", "单据已保存", (long?)-77, 2), (t.cSourceId, t.cStatus, t.cErrorDesc, t.fatherId, t.iGride));
            GcData.Exec("UFSystem", "insert into GC_SynergismTaskLog (fatherId,cVoucherType,cVoucherId,cStatus,bMainTask,bGCTask) values (-77,'88',41,'0',0,1)");
            // Once a task of card 88 exists under father -77, node 2 takes that sibling's voucher
            // 41 as its source.
            Assert.Equal(41, TaskData.Generate(v, r, r.Nodes.ElementAt(2), root).cSourceId);
            // Node 1 still takes the root's voucher, since the new row does not change its source.
            Assert.Equal(40, TaskData.Generate(v, r, r.Nodes.ElementAt(1), root).cSourceId);
            // A GCUpId environment value overrides both other sources.
            Environment.SetEnvironmentVariable("GCUpId", "99");
            try
            {
                Assert.Equal(99, TaskData.Generate(v, r, r.Nodes.ElementAt(2), root).cSourceId);
            }
            finally
            {
                // Cleared in finally so the override cannot leak into other tests in the process.
                Environment.SetEnvironmentVariable("GCUpId", null);
            }
        }

        [Fact]
        public void GetVoucherData_ThroughADO_GivesHeaderAndBodyInRecordsetXml()
        {
            int so = GcData.SaleOrder("C01");
            var info = VoucherData.GetVoucherInfo("17");
            // The SQLOLEDB provider prefix is required for ADO. The result is one recordset XML
            // per part, header first and body second.
            var xml = VoucherData.GetVoucherData(info, so, "PROVIDER=SQLOLEDB;" + GcData.ConnStr("UFDATA_001_2024")).ToList();
            XElement head = XElement.Parse(xml[0]);
            XNamespace rs = head.GetNamespaceOfPrefix("rs"), z = head.GetNamespaceOfPrefix("z");
            // The header recordset is expected to hold exactly one z:row.
            XElement row = head.Element(rs + "data").Elements(z + "row").Single();
            // The order is not audited, so its dverifydate attribute is absent and reads as null.
            Assert.Equal(("SO" + so, "C01", null), ((string)row.Attribute("ccode"), (string)row.Attribute("ccuscode"), (string)row.Attribute("dverifydate")));
            Assert.Equal("I01", (string)XElement.Parse(xml[1]).Element(rs + "data").Element(z + "row").Attribute("cinvcode"));
            // A voucher id with no rows gives null as the first element.
            Assert.Null(VoucherData.GetVoucherData(info, 99999, "PROVIDER=SQLOLEDB;" + GcData.ConnStr("UFDATA_001_2024")).First());
        }
    }
}
