using BelroNia.Application.Dtos;
using BelroNia.Application.Models;
using BelroNia.Application.ViewModels;
using BelroNia.Domain.Entities;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BelroNia.Application.Services
{
    /// <summary>
    /// Calling Dispose also disposes the unit of work that the service shares with its caller.
    /// </summary>
    public interface IRecordService : IDisposable
    {
        public Task<List<Record>> GetAllRecords();
        public RecordViewModel GetAllRecordsWithParameters();

        public void CreateRecordViewModelFromSQLResult(RecordViewModel viewModel, List<RecordsWithSelectedParametersModel> recWithSelmodel, RecordModel recModel);
        public Task<RecordViewModel> GetPivotedParametersValuesFromStoreProcedure(RecordModel model, RecordViewModel viewModel);
        public Task<List<RecordDto>> GetRecordsFromRecordUniqueName(List<string> recordsUniqueName);

        public Task CreateRecord(Record record);

        public Task<int> UpdateOrCreateRecord(Record record);
        public Task<Record?> GetRecord(int id);
        public Task<int?> GetRecordIdFromyUniqueName(string uniqueName);
        public Task<List<Record>> GetRecordsByDatasetId(Guid id);
        public Task<MinMaxViewModel> MinMax(int id);
        public Task SetRecordsSync(int recordId, bool isSynced);
        public Task SetAllRecordSync(Guid datasetId, bool isSynced);
    }
}

namespace BelroNia.Application.Interfaces
{
    public interface IRecordDataAccess
    {
        /// <summary>
        /// Returns one row per record, each carrying the overall row count used for paging.
        /// </summary>
        Task<List<RecordsWithSelectedParametersModel>> PivotParameterValues(RecordModel model);
        Task<MinMaxViewModel> MinMaxProcedure(int id);
    }
}
