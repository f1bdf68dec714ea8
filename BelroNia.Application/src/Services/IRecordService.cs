/*
 * Contract for records: creating or updating them, fetching by id, unique name or dataset,
 * building record view models with pivoted parameter values from a stored procedure, getting min
 * and max values, and setting sync flags per record or per dataset.
 */
using BelroNia.Application.Dtos;
using BelroNia.Application.Models;
using BelroNia.Application.ViewModels;
using BelroNia.Domain.Entities;
using System.Linq.Expressions;

namespace BelroNia.Application.Services
{
    public interface IRecordService : IDisposable
    {
        Task CreateRecord(Record record);
        Task<List<Record>> GetAllRecords();
        RecordViewModel GetAllRecordsWithParameters();
        void CreateRecordViewModelFromSQLResult(RecordViewModel viewModel, List<RecordsWithSelectedParametersModel> recordsWithSelectedParameters, RecordModel recModel);
        /// <summary>
        /// Nullable result, so there may be no record for the id.
        /// </summary>
        Task<Record?> GetRecord(int id);
        /// <summary>
        /// Nullable id, so there may be no record with that unique name.
        /// </summary>
        Task<int?> GetRecordIdFromUniqueName(string uniqueName);
        Task<List<Record>> GetRecordsByDatasetId(Guid id);
        Task<RecordViewModel> GetPivotedParametersValuesFromStoreProcedure(RecordModel model,RecordViewModel viewModel);
        Task<MinMaxViewModel> MinMax(int id);
        Task<List<RecordDto>> GetRecordsFromRecordUniqueName(List<string> recordsUniqueName);
        Task<int> UpdateOrCreateRecord(Record record);
        Task SetRecordsSync(int recordId, bool isSynced);
        Task SetAllRecordSync(Guid datasetId, bool isSynced);
    }
}
