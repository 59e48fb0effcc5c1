// 004 示例：像单据表单那样调用协同客户端。登录演示账套（LoginSettings.xml），用 --seed 时先写入演示数据
// （集团登记、客商对照、两节点协同路线 DEMO、一张销售订单），再依次调用 Register、GetStatus、Submit、
// IsGCVoucher、Rollback、Abort、Resume、Reset 并打印结果。
using System;
using System.Data.SqlClient;
using System.Xml.Linq;
using peldavik.U8.GC.Entity.Data;
using U8GCClient;

/// <summary>
/// Logs in, optionally seeds a demo route and sales order, then runs one GCTaskClient through its
/// calls on a single voucher descriptor. It prints each result and message, plus the status after
/// each call that changes state. Seed writes to both the UFSystem database and the account database
/// through Exec, which takes alternating parameter names and values. Reset needs the task's numeric
/// id, so the task is looked up through TaskData afterwards, and Reset is skipped when no task is
/// found.
/// </summary>
class Program
{
    static int Main(string[] args)
    {
        // The first argument is the account unless it is --seed. --seed is detected anywhere in
        // args, so "002 --seed" seeds account 002.
        string account = args.Length > 0 && args[0] != "--seed" ? args[0] : "001";
        var net = new UFSoft.U8.Framework.Login.UI.clsLogin();
        if (!net.login("GC", "demo", "", "127.0.0.1", DateTime.Today.ToString("yyyy-MM-dd"), account, "zh-CN", false))
        {
            Console.WriteLine("登录失败：" + net.ErrDescript);
            return 1;
        }
        U8Login.clsLogin login = new U8Login.clsLogin();
        // Only the user token is passed; the login info argument is null.
        login.ConstructLoginEx(net.userToken, null);
        if (Array.IndexOf(args, "--seed") >= 0) Seed(login);

        // The descriptor names route DEMO, card number 17 and voucher id 9001, which match the
        // route and sales order that Seed writes.
        string info = new XElement("voucher", new XElement("gcroutecode", "DEMO"), new XElement("cardnumber", "17"), new XElement("voucherid", "9001")).ToString();
        var client = new GCTaskClient();
        string message;
        // Each call overwrites message, so each printed line shows only that call's message.
        Console.WriteLine("Register: {0} {1}", client.Register(login, info, out message), message);
        Console.WriteLine("GetStatus: {0}", client.GetStatus(login, info, out message));
        Console.WriteLine("Submit: {0} {1}", client.Submit(login, info, out message), message);
        Console.WriteLine("GetStatus: {0}", client.GetStatus(login, info, out message));
        Console.WriteLine("IsGCVoucher: {0} {1}", client.IsGCVoucher(login, info, out message), message);
        Console.WriteLine("Rollback: {0} {1}", client.Rollback(login, info, out message), message);
        Console.WriteLine("GetStatus: {0}", client.GetStatus(login, info, out message));
        Console.WriteLine("Abort: {0} {1}", client.Abort(login, info, out message), message);
        Console.WriteLine("GetStatus: {0}", client.GetStatus(login, info, out message));
        Console.WriteLine("Resume: {0} {1}", client.Resume(login, info, out message), message);
        Console.WriteLine("GetStatus: {0}", client.GetStatus(login, info, out message));
        // GetTask takes the route code, card number and voucher id as separate strings.
        var task = TaskData.GetTask(login.DataSource, "DEMO", "17", "9001");
        // Format arguments are evaluated left to right, so Reset's result and message are captured
        // before GetStatus overwrites message.
        if (task != null)
            Console.WriteLine("Reset({0}): {1} {2} -> {3}", task.autoId, client.Reset(login, (int)task.autoId, out message), message, client.GetStatus(login, info, out message));
        return 0;
    }

    /// <summary>演示数据：本账套登记为主组织 DEMOA，客户 DC01 对应组织 DEMOB；路线 DEMO 为 17（本组织）-> 88（对方组织）。</summary>
    static void Seed(U8Login.clsLogin login)
    {
        string data = login.UFDataConnstringForNet;
        // Uses the same server and credentials as the account database, with the catalog switched
        // to UFSystem.
        string sys = new SqlConnectionStringBuilder(data) { InitialCatalog = "UFSystem" }.ConnectionString;
        // server is the local machine name. It is written together with ds into both the
        // main-account rows and the register rows.
        string db = Utils.GetDbName(data), ds = Utils.GetDataSourceName(login.DataSource), server = Environment.MachineName;
        // Deletes every GC_MainAccount row, leaving this account as the only main account.
        Exec(sys, "delete from GC_MainAccount; insert into GC_MainAccount (nAppServer,nDataSource,nAccount) values (@server,@ds,@acc)", "@server", server, "@ds", ds, "@acc", login.cAcc_Id);
        Exec(sys, "delete from UA_AccountDatabase where cAcc_Id=@acc; insert into UA_AccountDatabase (cAcc_Id,iBeginYear,cDatabase) values (@acc,@year,@db)", "@acc", login.cAcc_Id, "@year", login.cIYear, "@db", db);
        Exec(sys, "delete from GC_Route where cCode='DEMO'; delete from GC_Routedetail where cRouteCode='DEMO'; insert into GC_Route (cCode,cName,bEnable) values ('DEMO',@name,1)", "@name", "演示路线");
        // Node 88 takes 17 as its source and is flagged as another unit, which gives the two-step
        // route 17 -> 88.
        Exec(sys, "insert into GC_Routedetail (cRouteCode,cCardNum,cSourceCardNum,bOtherUnit) values ('DEMO','17',null,0); insert into GC_Routedetail (cRouteCode,cCardNum,cSourceCardNum,bOtherUnit) values ('DEMO','88','17',1)");
        // DEMOA gets this login's account and is marked as main. DEMOB is registered with account
        // 999 and is not main.
        Exec(data, "delete from GC_AccountRegister where gcCode in ('DEMOA','DEMOB'); insert into GC_AccountRegister (U870_0014_E001_PK,gcCode,gcName,appServer,nDatasource,account,bUsed,bMainAccount) values ('DEMOA','DEMOA',@a,@server,@ds,@acc,1,1); insert into GC_AccountRegister (U870_0014_E001_PK,gcCode,gcName,appServer,nDatasource,account,bUsed,bMainAccount) values ('DEMOB','DEMOB',@b,@server,@ds,'999',1,0)", "@a", "演示组织A", "@b", "演示组织B", "@server", server, "@ds", ds, "@acc", login.cAcc_Id);
        // Maps DEMOA's customer DC01 to the receiving organization DEMOB, with vendor DV01 on that
        // side.
        Exec(data, "delete from GC_AccountCustomerSub where U870_0015_E001_PK='DEMO'; delete from GC_AccountCustomer where U870_0015_E001_PK='DEMO'; insert into GC_AccountCustomer (U870_0015_E001_PK,gcStart) values ('DEMO','DEMOA'); insert into GC_AccountCustomerSub (U870_0015_E001_PK,gcStartCusCode,gcReceive,gcReceiveVendor) values ('DEMO','DC01','DEMOB','DV01')");
        // Sales order 9001 uses customer DC01 and route DEMO, the pair the client descriptor
        // refers to.
        Exec(data, "delete from SaleOrder where id=9001; delete from SaleOrderDetail where id=9001; insert into SaleOrder (id,ccode,ddate,ccuscode,cGCRouteCode) values (9001,'DEMO-SO-1',getdate(),'DC01','DEMO'); insert into SaleOrderDetail (autoid,id,cinvcode,iquantity) values (9001,9001,'INV01',10)");
        Console.WriteLine("演示数据已写入。");
    }

    /// <summary>执行 SQL；nameValues 为参数名与值交替排列。</summary>
    static void Exec(string connStr, string sql, params object[] nameValues)
    {
        using (var conn = new SqlConnection(connStr))
        {
            conn.Open();
            var cmd = new SqlCommand(sql, conn);
            // Names and values are read in pairs. A trailing unpaired element is ignored, and with
            // no pairs the SQL runs without parameters.
            for (int i = 0; i + 1 < nameValues.Length; i += 2) cmd.Parameters.AddWithValue((string)nameValues[i], nameValues[i + 1]);
            cmd.ExecuteNonQuery();
        }
    }
}
