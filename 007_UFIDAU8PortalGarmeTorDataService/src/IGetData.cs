using System.Data;

namespace UFIDA.U8.Portal.GarmeTor.DataService
{
    public enum DateDimension
    {
        /// <summary>
        /// Values start at 1, so default(DateDimension), which is 0, matches none of them.
        /// </summary>
        Month = 1,
        //季度
        Quarter = 2,
        Year = 3,
    }

    public interface IGetData
    {
        DataTable GetData();


        DataTable GetData(DateDimension datedimension);
    }
}
