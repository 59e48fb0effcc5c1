/*
 * Rewrites the header and body XML of a voucher being created from a source voucher. It stamps the
 * trader, route code and maker, plus per-row lineage fields, then puts the edited pair back into
 * the same collection. doms must hold the header at index 0 and the body at index 1. Any later
 * items are dropped. Any exception, including too few items, gives false with the exception text
 * in message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using peldavik.U8.GC.Entity;
using peldavik.U8.GC.Entity.Data;

namespace peldavik.U8.GC.Service.Biz
{
	static class VoucherMapping
	{
		public static bool GCMapping(Group group, string routeCode, VoucherInfo source, Voucher sourceVoucher, Trader trader, VoucherInfo target,
			ICollection<string> doms, out string message)
		{
			try
			{
				string head = doms.ElementAt(0);
				ADODom hdom = new ADODom(head);

				hdom.SetData(target.TraderField, trader.Code);
				hdom.SetData("cGCRouteCode", routeCode);
				if (target.CardNumber == "24")
				{
					// 订单需要采购类型作为默认值
					hdom.SetDataIfNull("cbustype", "普通采购");
					hdom.SetDataIfNull("csource", "采购订单");
				}
				// The maker name is looked up for the group's default user in the ufsystem
				// database of the group's data source and account.
				string userName = GroupData.GetUserName(group.DefaultUser, group.AppServer.GetSqlConnStr(string.Format("{0}@{1}", group.DataSource, group.AccId), "ufsystem"));
				hdom.SetData("cmaker", userName);
				string body = doms.ElementAt(1);
				ADODom bdom = new ADODom(body);
				int rowCount = bdom.GetRowCount();
				for (int row = 0; row < rowCount; row++)
				{
					// 上游来源ID，如果上游来源ID不存在则使用单据ID替代
					int sourceId = sourceVoucher.GetValue<int>("GCSourceId", row);
					if (sourceVoucher.CardNumber == "88")
					{
						// 直接按自己的ID保存
						sourceId = 0;
					}
					if (sourceId == 0)
						sourceId = (int)sourceVoucher.VoucherId;
					// The row number is 1-based, and it is written with SetDataIfNull so that a
					// value already present is not replaced.
					if (!string.IsNullOrEmpty(target.RowNumField))
						bdom.SetDataIfNull(target.RowNumField, row + 1, row);
					bdom.SetData("GCSourceId", sourceId, row);
					bdom.SetData("GCupCardNum", source.CardNumber, row);
					bdom.SetData("GCUpId", (int)sourceVoucher.VoucherId, row);
					string upId = sourceVoucher.GetValue<string>(source.SubKey, row);
					string sourceIds = sourceVoucher.GetValue<string>("GCSourceIds", row);
					// 新发起的业务图，如入库申请，当前ids为0，则需要以单据ID向下传递
					if (string.IsNullOrEmpty(sourceIds) || sourceIds == "0")
						sourceIds = upId;

					// GCSourceIds carries the origin key down the chain. When the source row has
					// none or "0", the source's own SubKey value, also written as GCUpIds, starts
					// it.
					bdom.SetData("GCSourceIds", sourceIds, row);
					bdom.SetData("GCUpIds", upId, row);
					if (target.CardNumber == "24")
					{
						hdom.SetDataIfNull("iposid", string.Format("{0}", sourceIds));
					}


				}
				// The caller reads the result from doms, because the edited strings replace the
				// inputs there.
				doms.Clear();
				doms.Add(hdom.ToString());
				doms.Add(bdom.ToString());

				message = null;
				return true;
			}
			catch (Exception e)
			{
				// ToString gives the exception type, message and stack trace.
				message = e.ToString();
				return false;
			}
		}
	}
}
