/*
 * Contract for report parameters: getting default parameters from Noxturnal or the database,
 * selecting parameters for record headers and export, reading parameter values from a record's
 * XML, storing them, and exporting the parameter configuration.
 */
using BelroNia.Application.Dtos;
using BelroNia.Application.Logic;
using BelroNia.Application.Models;
using BelroNia.Application.ViewModels;
using BelroNia.Domain.Entities;

namespace BelroNia.Application.Services
{
    public interface IParameterService : IDisposable
    {
        Task<List<ParameterViewModel>> GetAllSelectedParameters(List<RecordHeaderModel> headers, List<ParameterViewModel> paramList);
        Task<List<RecordHeaderModel>> GetAllParametersToRecordHeader();
        void UpdateHeaders(List<RecordHeaderModel> fromTable, List<RecordHeaderModel> allParameters);
        Task GetSelectedParametersFromHeaders(List<ParameterViewModel> paramViewModel, RecordModel model);
        Task GetAllSelectedParametersForExport(List<ParameterViewModel> paramViewModel, ExportModel model);
        Task<List<ParameterViewModel>> GetDefaultParameters(bool fromDB);
        Task UpdateParameterType(int id, int type);
        /// <summary>
        /// Reuses the SyncResult enum from the record logic, so callers can check for
        /// ScanningInProcess as well as success or error.
        /// </summary>
        Task<SyncResult> GetDefaultParametersFromNoxturnal(bool force);
        /// <summary>
        /// The caller receives a bool through the callback rather than through a return value.
        /// </summary>
        Task CreateParameter(List<ParameterViewModel> parameter, Action<bool> isModifiedCallback);
        Task ImportDefaultParametersToDatabase();
        XMLParameters ReadParameters(string recordPath,int reportParameterIndex);
        Task<List<ParametersValue>> GetParameterValues(XMLParameters xmlParameters,int recordId);
        Task UpdateParameterValues(List<ParametersValue> parameterValues);
        void ParametersFromNoxturnalToDatabase();
        /// <summary>
        /// The XML parameters argument is optional and defaults to null.
        /// </summary>
        void XMLParametersToParameterViewModel(List<ParameterViewModel> paramViewModel, XMLParameters? parameters = null);
        Task<string> ExportParameterConfig();
    }
}
