// 005 示例：读取上传配置（间隔与某个节点的值），再经 SQL 替身列出 OMI_Customer、读取并（可选）更新服务号。
using System;
using System.Data;
using U8UpLoadAlert;

/// <summary>
/// Reads the interval and service URL from the upload configuration file. It then lists, and
/// optionally updates, the service id in OMI_Customer through CustomerOpt, using the connection
/// string given on the command line.
/// </summary>
class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.WriteLine("用法: mono Example005.exe <标记目录/> <配置文件名> <连接串> [新服务号]");
            return 1;
        }
        var config = new ConfigOperate();
        // Both reads take the marker directory and file name as given. The third argument names
        // the node to read.
        Console.WriteLine("Interval: " + config.GetInterval(args[0], args[1], "Interval"));
        Console.WriteLine("ServiceUrl: " + config.GetConfigValue(args[0], args[1], "ServiceUrl"));

        var customer = new CustomerOpt(args[2]);
        // A fourth argument runs the update first, so the listing below already shows the new
        // value.
        if (args.Length > 3)
            Console.WriteLine("UpdateCustomerInfo: " + customer.UpdateCustomerInfo(args[3]) + " 行");
        DataTable table = customer.GetCustomerInfo();
        Console.WriteLine("OMI_Customer: " + table.Rows.Count + " 行");
        foreach (DataRow row in table.Rows)
            Console.WriteLine("  " + row["chrServiceId"]);
        Console.WriteLine("GetServiceId: " + customer.GetServiceId());
        return 0;
    }
}
