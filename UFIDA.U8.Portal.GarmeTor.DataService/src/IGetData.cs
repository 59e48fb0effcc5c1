/*
 * Contract for report sources returning a DataTable, optionally per date dimension.
 */
using System.Data;

namespace UFIDA.U8.Portal.GarmeTor.DataService
{
    public interface IGetData
    {
        DataTable GetData();


        DataTable GetData(DateDimension datedimension);
    }
}
