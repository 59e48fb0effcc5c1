/*
 * Describes a consolidation route as an ordered node list. RouteData fills GCRoute with RouteNode
 * objects, and each one wraps its raw RouteNodeEntity row and the voucher metadata for its source
 * and target card numbers. FindNode and FindNodeBySource locate a node by target or by source card
 * number.
 */
namespace peldavik.U8.GC.Entity {
    using System;
    using System.Collections.Generic;
    using System.Linq;


    /// <summary>
    /// 集团整理路线实体
    /// 主要对应GC_ROUTE\GC_ROUTEDETAIL\GC_RELATION三张表
    /// </summary>
    public class GCRoute {
        #region 路线定义

        /// <summary>
        /// 路线代码
        /// 对应数据表GC_ROUTE中的cCode字段
        /// </summary>
        public string Code { get; set; }

        /// <summary>
        /// 路线名称
        /// 对应数据表GC_ROUTE中的cName字段
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 是否启用此路线
        /// 对应数据表GC_ROUTE中的bEnable字段
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// 路线单据节点列表
        /// 对应数据表GC_ROUTEDETAIL中相关路线编码的行集合
        /// </summary>
        public ICollection<RouteNode> Nodes { get; set; }
        #endregion

        #region 实例方法

        public RouteNode FindNode(string cardNumber) {
            // Returns null when Nodes is null or nothing matches, and throws when several nodes
            // share the card number; every node's Voucher must be set, since it is read without a
            // check.
            return Nodes?.SingleOrDefault(n => n.Voucher.CardNumber.Equals(cardNumber, StringComparison.OrdinalIgnoreCase));
        }

        public RouteNode FindNodeBySource(string cardNumber) {
            // Unlike FindNode, a node with no Source simply does not match.
            return Nodes?.SingleOrDefault(n => string.Equals(n.Source?.CardNumber, cardNumber, StringComparison.OrdinalIgnoreCase));
        }

        public override string ToString() {
            // Example: code R01 and name Sales print as "[R01]Sales".
            return $"[{Code}]{Name}";
        }
        #endregion
    }

    /// <summary>
    /// Property names match GC_Routedetail column names, so Dapper can fill them from select *;
    /// bOtherUnit decides RouteNode.IsGCNode.
    /// </summary>
    public class RouteNodeEntity {
        public int iAutoId { get; set; }
        public string cRouteCode { get; set; }
        public string cCardNum { get; set; }
        public string cSourceCardNum { get; set; }
        public bool bOtherUnit { get; set; }
        public string cBillStatus { get; set; }
    }

    /// <summary>
    /// 单据起始节点
    /// </summary>
    public class RouteNode {
        /// <summary>
        /// 单据编号
        /// 对应数据表GC_ROUTEDETAIL中的rowno字段
        /// </summary>
        public int Number { get; set; }

        /// <summary>
        /// 单据起始关系
        /// </summary>
        public TradeFlow Flow { get; set; }

        /// <summary>
        /// 目标账套的分组信息
        /// 单据改变时的分组信息
        /// </summary>
        public Group SourceGroup { get; set; }

        /// <summary>
        /// 起始单据
        /// </summary>
        public VoucherInfo Source { get; set; }

        /// <summary>
        /// 目标账套的分组信息
        /// 单据改变后的分组信息
        /// </summary>
        public Group Group { get; set; }

        /// <summary>
        /// 目标单据
        /// </summary>
        public VoucherInfo Voucher { get; set; }

        /// <summary>
        /// 当前节点是否是集团整理节点
        /// i.e. 此节点的源单据和目标单据不属于同一个账套
        /// 而此类节点是在集团整理任务生成的
        /// </summary>
        public bool IsGCNode { get; set; }

        /// <summary>
        /// 起始单据与目标单据的字段匹配信息
        /// </summary>
        public Mapping Mapping { get; set; }

        public VoucherState SourceState { get; set; }

        /// <summary>
        /// The unmodified detail row the node was built from.
        /// </summary>
        public RouteNodeEntity Entity { get; set; }
    }
}
