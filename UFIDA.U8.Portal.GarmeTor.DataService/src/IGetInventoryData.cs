/*
 * Contract for sources that compute single inventory and fund figures (stock quantity and value,
 * bank, cash and fixed-deposit balances) from a U8 login and a date dimension.
 */
namespace UFIDA.U8.Portal.GarmeTor.DataService
{
    public interface IGetInventoryData
    {
        //查询库存数量
        double GetInventoryCount(U8Login.clsLogin clsLogin, DateDimension dd);

        //查询库存金额
        double GetInventoryCost(U8Login.clsLogin clsLogin, DateDimension dd);

        
        //银行存款余额
        double GetFundBalances(U8Login.clsLogin clsLogin, DateDimension dd);
    
        //库存现金余额
        double GetFundCash(U8Login.clsLogin clsLogin, DateDimension dd);
   
        //定期存款余额
        double GetFundDeposit(U8Login.clsLogin clsLogin, DateDimension dd);
    
        
    }
}
