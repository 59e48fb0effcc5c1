/*
 * Contract for sources that compute single sales-order and purchase-order totals, as product
 * quantity or amount, for a given U8 login and date dimension.
 */
namespace UFIDA.U8.Portal.GarmeTor.DataService
{
    public interface IGetSaledata
    {
        //销售订单产品数量
        double GetSoDataCount(U8Login.clsLogin clsLogin, DateDimension dd);

        //销售订单金额
        double GetSoDataMoney(U8Login.clsLogin clsLogin, DateDimension dd);


        //采购订单产品数量
        double GetPoDataCount(U8Login.clsLogin clsLogin, DateDimension dd);

        //采购订单金额
        double GetPoDataMoney(U8Login.clsLogin clsLogin, DateDimension dd);

    }
}
