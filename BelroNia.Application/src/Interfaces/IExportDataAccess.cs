/*
 * Writes export data for given parameters to an IExportWriter and reports integer progress through
 * a callback.
 */
using BelroNia.Application.ViewModels;

namespace BelroNia.Application.Interfaces
{
    public interface IExportDataAccess
    {
        Task ExportPagedEavDataAsync(IExportWriter exportWriter, RecordModel model, List<IParameter> parameters, bool isCustom, Action<int> callback);
    }
}
