/*
 * Declares what each voucher type supplies: a card number, a notify event ID, and Save and Audit
 * calls that return success and an out message.
 */
using System;
using U8Login;

namespace peldavik.U8.GC.Service.Biz
{
	internal interface IVoucherCO
	{
		string CardNumber { get; }

		/// <summary>
		/// 保存voucher
		/// </summary>
		bool Save(clsLogin login, string domHead, string domBody, out string message);
		bool Audit(clsLogin login, string voucherId, out string message);

		string BizNotifyEventId { get; }


	}

}
