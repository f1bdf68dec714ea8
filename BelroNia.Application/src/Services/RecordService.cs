/*
 * Serves record data to the rest of the application. Reads go through the repository;
 * GetPivotedParametersValuesFromStoreProcedure decides whether to run the parameter pivot in
 * IRecordDataAccess and then passes the rows to CreateRecordViewModelFromSQLResult, which builds
 * the column headers and one JSON string per row. Every write ends with a commit on the shared
 * unit of work, and Dispose disposes that unit of work, so the service must not be used
 * afterwards.
 */
using Microsoft.EntityFrameworkCore;
using BelroNia.Application.Dtos;
using BelroNia.Application.Interfaces;
using BelroNia.Application.Logic;
using BelroNia.Application.Models;
using BelroNia.Application.ViewModels;
using BelroNia.Domain.Entities;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BelroNia.Application.Services;

public class RecordService : IRecordService
{
    private readonly IRecordRepository _repository;
    private readonly IParameterValueLogic _parameterValueLogic;
    private readonly IRecordDataAccess _recordDataAccess;
    private readonly IUnitOfWork _unitOfWork;

    public RecordService(IRecordRepository repository, IUnitOfWork unitOfWork, IParameterValueLogic parameterValueLogic, IRecordDataAccess recordDataAccess)
    {
        _repository = repository;
        _parameterValueLogic = parameterValueLogic;
        _recordDataAccess = recordDataAccess;
        _unitOfWork = unitOfWork;
    }
    /// <summary>
    /// A null result from the repository becomes an empty list, so callers never receive null.
    /// </summary>
    public async Task<List<Record>> GetAllRecords()
    {
        IEnumerable<Record>? res = await _repository.GetAllAsync();
        if (res == null)
        {
            return new List<Record>();
        }
        return res.ToList();
    }

    public async Task<List<Record>> GetRecordsByDatasetId(Guid id)
    {
        return await _repository.GetRecordsByDatasetId(id);
    }

    /// <summary>
    /// Runs no query and only returns a new, unfilled view model.
    /// </summary>
    public RecordViewModel GetAllRecordsWithParameters()
    {
        return new RecordViewModel();
    }
    /// <summary>
    /// The headers start with a synthetic "Id" column (Id 0, string type), followed by one header
    /// for each RecordHeaders entry in the same order. Each row becomes a JSON object keyed by
    /// header name, where the "Id" value joins the record id and unique name with a semicolon:
    /// RecordId 5 and name "R1" give "5;R1", and a null RecordId gives "0;R1".
    /// </summary>
    public void CreateRecordViewModelFromSQLResult(RecordViewModel viewModel, List<RecordsWithSelectedParametersModel> recordsWithSelectedParameters, RecordModel recModel)
    {
        List<RecordHeaderViewModel> headers = new List<RecordHeaderViewModel>();
        string idString = "Id";
        headers.Add(new RecordHeaderViewModel { Name = idString, Id = 0, FilterType = Types.UnitType.STRING, IsIdentifier = false });
        for (int i = 0; i < recModel.RecordHeaders.Count; i++)
        {
            headers.Add(new RecordHeaderViewModel
            {
                Name = recModel.RecordHeaders[i].Name,
                ParameterUniqueId = recModel.RecordHeaders[i].ParameterUniqueId,
                Id = recModel.RecordHeaders[i].Id,
                FilterType = (Types.UnitType)recModel.RecordHeaders[i].FilterType,
                IsIdentifier = recModel.RecordHeaders[i].IsIdentifier
            });
        }

        viewModel.Header = headers;
        viewModel.Items = new List<string>();
        foreach (var item in recordsWithSelectedParameters)
        {
            Dictionary<string, string> itemMap = new Dictionary<string, string>();

            itemMap.Add(idString, item.RecordId.GetValueOrDefault(0).ToString() + ";" + item.RecordUniqueName);
            foreach (var sqlItem in item.SQLProcedureParameterModels)
            {
                // Parameters are matched to headers by Id, and any parameter without a header is
                // dropped. Dictionary.Add throws if the header name is already in the row, as
                // happens with two headers of the same name or with a parameter whose Id is 0,
                // which matches the synthetic Id column.
                var found = headers.Find(m => m.Id == sqlItem.Id);
                if (found != null)
                {
                    var parameterValue = _parameterValueLogic.ConvertParameterValueToString(sqlItem);
                    itemMap.Add(found.Name, parameterValue);
                }
            }

            var json = Newtonsoft.Json.JsonConvert.SerializeObject(itemMap);
            viewModel.Items.Add(json);
        }
        // The total row count is read from the first row only; with no rows it is 0, and
        // SortColumn keeps its previous value.
        if (recordsWithSelectedParameters.Count == 0)
        {
            viewModel.TotalRows = 0;
            viewModel.Rows = recModel.Rows;
            viewModel.Offset = recModel.Offset;
        }
        else
        {
            viewModel.TotalRows = recordsWithSelectedParameters[0].RowCount;
            viewModel.Rows = recModel.Rows;
            viewModel.Offset = recModel.Offset;
            viewModel.SortColumn = recModel.SortColumn;
        }

        viewModel.Filters = recModel.Filters;
    }

    public async Task<List<RecordDto>> GetRecordsFromRecordUniqueName(List<string> recordsUniqueName)
    {
        return await _repository.GetRecordsThatContainFollowingRecordNames(recordsUniqueName, 1000);
    }

    public async Task<Record?> GetRecord(int id)
    {
        return await _repository.GetByIdAsync(id);
    }
    /// <summary>
    /// Returns null when no record has that unique name.
    /// </summary>
    public async Task<int?> GetRecordIdFromUniqueName(string uniqueName)
    {
        var record = await _repository.GetRecordByRecordUniqueName(uniqueName);
        if (record == null)
            return null;

        return record.Id;
    }
    /// <summary>
    /// Without headers, the view model comes back untouched. Otherwise the pivot runs when Force or
    /// IsAllRecords is true or at least one filter is set; in every other case an empty row list is
    /// used, so the view model still gets its headers, zero total rows and the model's paging
    /// values.
    /// </summary>
    public async Task<RecordViewModel> GetPivotedParametersValuesFromStoreProcedure(RecordModel model, RecordViewModel viewModel)
    {

        if (model.RecordHeaders == null || model.RecordHeaders.Count == 0)
        {
            return viewModel;
        }
        List<RecordsWithSelectedParametersModel>? res = null;
        // With Force set the pivot runs once and its result is kept, whatever IsAllRecords and
        // the filters say.
        if (model.Force.GetValueOrDefault(false))
        {
            res = await _recordDataAccess.PivotParameterValues(model);
        }
        else if (model.IsAllRecords.GetValueOrDefault())
        {
            res = await _recordDataAccess.PivotParameterValues(model);
        }
        else if (model.RecordHeaders.Count != 0 && model.Filters.Count > 0)
        {
            res = await _recordDataAccess.PivotParameterValues(model);
        }
        else
        {
            res = new List<RecordsWithSelectedParametersModel>();
        }

        CreateRecordViewModelFromSQLResult(viewModel, res, model);


        return viewModel;

    }

    public async Task CreateRecord(Record record)
    {
        await _repository.AddAsync(record);
        await _unitOfWork.CommitAsync();
    }

    /// <summary>
    /// Looks the record up by Id. If it is absent, the passed record is added; if it exists, only
    /// DatasetId, FullPath, LastUpdated, IsSynced and ErrorStatus are copied onto the stored
    /// entity, and its other fields keep their stored values. One commit covers both paths, and the
    /// returned value is the Id on the passed record.
    /// </summary>
    public async Task<int> UpdateOrCreateRecord(Record record)
    {
        var recordEntity = await _repository.GetByIdAsync(record.Id);
        if (recordEntity == null)
        {
            await _repository.AddAsync(record);
        }
        else
        {
            recordEntity.DatasetId = record.DatasetId;
            recordEntity.FullPath = record.FullPath;
            recordEntity.LastUpdated = record.LastUpdated;
            recordEntity.IsSynced = record.IsSynced;
            recordEntity.ErrorStatus = record.ErrorStatus;
        }
        await _unitOfWork.CommitAsync();
        return record.Id;
    }

    public async Task<MinMaxViewModel> MinMax(int id)
    {
        return await _recordDataAccess.MinMaxProcedure(id);
    }

    /// <summary>
    /// Does nothing, not even a commit, when no record has that Id.
    /// </summary>
    public async Task SetRecordsSync(int recordId, bool isSynced)
    {
        var record = await _repository.GetByIdAsync(recordId);
        if (record != null)
        {
            record.IsSynced = isSynced;
            await _unitOfWork.CommitAsync();
        }
    }
    /// <summary>
    /// Also clears ErrorStatus on every record of the dataset and saves all of them with a single
    /// commit.
    /// </summary>
    public async Task SetAllRecordSync(Guid datasetId, bool isSynced)
    {
        var records = await _repository.GetRecordsByDatasetId(datasetId);
        if (records == null)
            return;

        foreach (var record in records)
        {
            record.IsSynced = isSynced;
            record.ErrorStatus = null;
        }
        await _unitOfWork.CommitAsync();
    }
    
    public void Dispose()
    {
        _unitOfWork.Dispose();
    }
}
