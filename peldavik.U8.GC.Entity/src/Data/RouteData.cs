/*
 * Loads a route and its detail rows from the main system database in one batch, and turns each
 * detail row into a RouteNode with source and target voucher metadata.
 */
namespace peldavik.U8.GC.Entity.Data
{
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.Linq;
    using Dapper;

    /// <summary>
    /// 路线数据提供器
    /// 主要对应GC_ROUTE\GC_ROUTEDETAIL\GC_RELATION三张表
    /// </summary>
    public class RouteData
    {
        /// <summary>
        /// 根据路线编码获取集团整理路线
        /// </summary>
        /// <param name="routeId">路线编码</param>
        /// <returns>路线编码对应的集团整理路线</returns>
        public static GCRoute GetRoute(string routeId) {
            // Dapper opens the connection for the batch if it is closed.
            using (SqlConnection conn = Context.GetMainSysConn()) {
                var sql = @"select cCode code,cName name, bEnable enabled from GC_Route with(nolock) where cCode = @code 
select * from GC_Routedetail with(nolock) where cRouteCode = @code order by iAutoId";
                using (var multi = conn.QueryMultiple(sql, new {code = routeId}, commandType: System.Data.CommandType.Text)) {
                    // 路线编码不存在时返回 null
                    var route = multi.Read<GCRoute>().SingleOrDefault();
                    if (route == null) return null;
                    var nodes = multi.Read<RouteNodeEntity>().ToList();
                    route.Nodes = new List<RouteNode>();
                    for (var i = 0; i < nodes.Count; i++) {
                        var n = nodes[i];
                        var rn = new RouteNode();
                        // IndexOf matches by reference here, so Number is the zero-based position
                        // in iAutoId order.
                        rn.Number = nodes.IndexOf(n);
                        rn.Source = VoucherData.GetVoucherInfo(n.cSourceCardNum);
                        rn.Voucher = VoucherData.GetVoucherInfo(n.cCardNum);
                        // A node is a GC node when the next node's bOtherUnit differs; the last
                        // node never is. Example: flags false, false, true give false, true,
                        // false.
                        rn.IsGCNode = i < (nodes.Count - 1) && !(n.bOtherUnit == nodes[i+1].bOtherUnit);
                        rn.Entity = n;
                        route.Nodes.Add(rn);
                    }
                    return route;
                }
            }
        }
    }
}
