using BelroNia.Application.Models;
using BelroNia.Application.ViewModels;

namespace BelroNia.Application.Interfaces
{
    public interface IRecordDataAccess
    {
        /// <summary>
        /// Min and max values of one parameter, used to bound filter ranges.
        /// </summary>
        Task<MinMaxViewModel> MinMaxProcedure(int id);

        /// <summary>
        /// Fetches the Pivot Data.
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        Task<List<RecordsWithSelectedParametersModel>> PivotParameterValues(RecordModel model);
    }
}
