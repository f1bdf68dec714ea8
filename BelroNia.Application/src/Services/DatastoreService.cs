/*
 * Manages datastore entries, each a stored DataSet tied to a folder, and the records that belong
 * to them. It lists datastores, builds view models by joining a scan of each folder with stored
 * records, gathers record ids, creates datastores from chosen folders, updates status and forwards
 * sync commands. Every write goes through the repository and is then saved with the shared unit of
 * work's CommitAsync. CreateDataSet adds all its entries before one commit. The unit of work is
 * also what Dispose releases.
 */
using BelroNia.Application.Constants;
using BelroNia.Application.Dtos;
using BelroNia.Application.Interfaces;
using BelroNia.Application.Logic;
using BelroNia.Application.Models;
using BelroNia.Application.Types;
using BelroNia.Application.ViewModels;
using BelroNia.Domain.Entities;
using Serilog;
using System.Text.Json;

namespace BelroNia.Application.Services;


public class DatastoreService : IDatastoreService, IDisposable
{
    private readonly IDatastoreRepository _repository;
    private readonly IRecordLogic _recordsLogic;
    private IDataStoreLogic _datastoreLogic;
    private IErrorMessage2StatusCode _errorMessage2StatusCode;
    private IRecordRepository _recordRepository;
    private IUnitOfWork _unitOfWork;
    private INoxturnalCmdConstants _noxturnalConstants;

    public DatastoreService(IUnitOfWork unitOfWork,
        IDatastoreRepository repository,
        IRecordRepository recordRepository,
        IRecordLogic recordsLogic,
        IDataStoreLogic datastoreLogic,
        IErrorMessage2StatusCode errorMessage2StatusCode,
        INoxturnalCmdConstants noxturnalConstants)
    {
        _repository = repository;
        _recordsLogic = recordsLogic;
        _datastoreLogic = datastoreLogic;
        _errorMessage2StatusCode = errorMessage2StatusCode;
        _recordRepository = recordRepository;
        _unitOfWork = unitOfWork;
        _noxturnalConstants = noxturnalConstants;
    }

    /// <summary>
    /// Returns the string form of each active dataset's Id, or an empty list when none are active.
    /// </summary>
    public async Task<List<string>> GetActiveDatastores()
    {
        var datastores = await _repository.GetActiveDatasets();
        if (datastores.Count == 0)
        {
            return new List<string>();
        }

        return datastores.Select(m => "" + m.Id).ToList();
    }

    /// <summary>
    /// The add is committed at once, so the dataset is saved when the call returns.
    /// </summary>
    public async Task AddSingleDataset(DataSet item)
    {

        await _repository.AddAsync(item);
        await _unitOfWork.CommitAsync();
    }

    /// <summary>
    /// A null argument is treated as false, so all datasets are returned. Any exception thrown
    /// inside the try is logged and yields an empty list, so callers see failure and "no
    /// datastores" the same way.
    /// </summary>
    public async Task<List<DatastoreViewModel>> GetAllDatastoreItems(bool? onlyActivatedFolders = false)
    {
        List<DataSet> datasets;
        if (onlyActivatedFolders.GetValueOrDefault(false))
        {
            var datastores = await _repository.GetActiveDatasets();
            datasets = datastores.ToList();
        }
        else
        {
            datasets = (await _repository.GetAllAsync()).ToList();
        }

        var model = new List<DatastoreViewModel>();

        try
        {

            List<Tuple<bool, string>> results = new();

            // Folders are scanned concurrently. Each worker blocks on its scan task, and the
            // shared list is locked because List<T> is not safe for parallel Add.
            Parallel.ForEach(datasets, set =>
            {
                Tuple<bool, string> folderFileNames =
                    _datastoreLogic.GetAllRecordNamesFromPath(set.FolderPath).Result;
                lock (results)
                {
                    results.Add(folderFileNames);
                }
            });

            // Parallel completion order is arbitrary, so results are sorted by folder path
            // (Item2). Item2 is also the key used to match each result back to its dataset.
            foreach (var recordResult in results.OrderBy(m => m.Item2))
            {
                var dataset = datasets.FirstOrDefault(m => m.FolderPath.Equals(recordResult.Item2));
                // This is the stored Count, which is negative when the last folder scan did not
                // finish (see UpdateStatus), and 0 when no dataset matches.
                int newCount = dataset != null ? dataset.Count : 0;

                var isFolderDeleted = recordResult.Item1;
                // SingleOrDefault throws if two datasets share this folder path, which ends the
                // whole call in the catch below.
                var findDataset = datasets.SingleOrDefault(m => m.FolderPath == recordResult.Item2);
                var recordNames = await _recordRepository.GetRecordUniqueNamesByDatasetIdAsync(findDataset.Id);

                var records = await _recordRepository.GetRecordsThatContainFollowingRecordNames(recordNames, 1000);

                // A record counts as failed whenever ErrorStatus has a value, whatever its sync
                // state.
                var failedCount = records.Count(m => m.ErrorStatus.HasValue);

                var errors = Errors(records);

                model.Add(new DatastoreViewModel(
                    findDataset,
                    recordNames.Count,
                    records.Count(m => m.IsSynced == true),
                    errors,
                    newCount,
                    isFolderDeleted,
                    failedCount
                ));
            }

            return model;
        }
        catch (Exception e)
        {
            Log.Error(e.Message);
            return new List<DatastoreViewModel>();
        }
    }

    /// <summary>
    /// Collects the ids of all records stored under each view model's dataset without touching the
    /// file system. new Guid throws FormatException on an Id that is not a GUID.
    /// </summary>
    public async Task<List<int>> GetRecordIdsFromDatastoreWithoutPing(List<DatastoreViewModel> datastore)
    {
        List<int> recordIds = new List<int>();

        for (int i = 0; i < datastore.Count; i++)
        {

            var records = await _recordRepository.GetRecordsByDatasetId(new Guid(datastore[i].Id));

            if (records != null && records.Any())
            {
                recordIds.AddRange(records.Select(m => m.Id).ToList());
            }


        }

        return recordIds;
    }

    /// <summary>
    /// For each id, the records come from the folder when it answers a ping, and otherwise from the
    /// stored dataset link. Ids are appended in input order.
    /// </summary>
    public async Task<List<int>> GetRecordsFromDatastore(List<string> datastoreIds)
    {
        List<int> recordIds = new List<int>();

        for (int i = 0; i < datastoreIds.Count; i++)
        {

            var set = await GetSingleDataset(new Guid(datastoreIds[i]));

            bool doesPingPath = false;

            // If the dataset is not found, reading set.FolderPath throws here too. That is logged
            // and leaves doesPingPath false, so the dataset-id fallback below is used.
            try
            {
                doesPingPath = await _datastoreLogic.CheckIfDirectoryExistWithPing(set.FolderPath);
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                doesPingPath = false;
            }

            IEnumerable<Record> recordsEnumerable;

            if (set != null && doesPingPath)
            {
                // Only the folder's immediate subdirectories are taken as record paths, and
                // records are matched by those paths.
                var recordPaths = Directory.GetDirectories(set.FolderPath).ToList();
                recordsEnumerable = await _recordRepository.GetRecordsByPathCollection(recordPaths);
            }
            else
            {
                recordsEnumerable = await _recordRepository.GetRecordsByDatasetId(new Guid(datastoreIds[i]));

            }

            if (recordsEnumerable != null && recordsEnumerable.Any())
            {
                recordIds.AddRange(recordsEnumerable.Select(m => m.Id).ToList());
            }
        }

        return recordIds;
    }

    public async Task<DataSet> GetSingleDataset(System.Guid id)
    {
        return await _repository.GetByIdAsync(id);
    }

    /// <summary>
    /// Throws when no dataset has this id. A malformed id string makes the Guid constructor throw
    /// first.
    /// </summary>
    public async Task Remove(string id)
    {
        var datasetId = new Guid(id);
        var dataset = await _repository.GetByIdAsync(datasetId);
        if (dataset == null)
        {
            throw new Exception("Parameter not found");
        }

        _repository.Remove(dataset);
        await _unitOfWork.CommitAsync();

    }

    /// <summary>
    /// Rejected folders are reported through exceptionCallback and skipped, so one bad folder does
    /// not stop the rest.
    /// </summary>
    public async Task CreateDataSet(string[] files, Action<string> exceptionCallback)
    {
        List<DataSet> datasets = (await _repository.GetAllAsync()).ToList();
        List<string> folderPaths = datasets.Select(m => m.FolderPath).ToList();

        for (int i = 0; i < files.Length; i++)
        {

            if (!_datastoreLogic.CanAddFolder(files[i], folderPaths))
            {
                exceptionCallback("Selected folder: " + files[i] + " is already covered by existing entries.");
                continue;
            }

            // IsFinished false means the scan hit the configured timeout, and Paths then holds
            // only what was found so far.
            var ndbfiles = _datastoreLogic.GetLeafDirectoriesWithNdbFiles(files[i], _noxturnalConstants.DatastoreFolderSearchTimeOut);

            var directoryName = Path.GetFileName(files[i]);
            var id = Guid.NewGuid();
            DataSet? datastore = null;

            int ndbFileCount = ndbfiles.Paths.Count;

            if (ndbfiles.IsFinished)
            {
                List<string> records = new List<string>();
                if (ndbfiles.Paths.Count > 0)
                {
                    // Record names are the last segment of each leaf directory path, e.g.
                    // "D:\studies\A12" gives "A12".
                    records = ndbfiles.Paths.Select(m => Path.GetFileName(m)).ToList();
                }

                var lorvitorRecords = await _recordRepository.GetRecordsThatContainFollowingRecordNames(records, 1000);

                int syncCount = 0;
                int failedCount = 0;

                if (lorvitorRecords != null && lorvitorRecords.Count > 0)
                {
                    // When stored records already match these names, the new dataset reuses their
                    // DatasetId so those records attach to it. With no match, the fresh Guid
                    // stays.
                    id = lorvitorRecords[0].DatasetId;
                    syncCount = lorvitorRecords.Count(m => m.IsSynced == true);
                    failedCount = lorvitorRecords.Count(m => m.ErrorStatus.HasValue);

                }

                // A reused id that is already a stored dataset aborts the whole call with an
                // exception before CommitAsync runs.
                var datasetExists = datasets.SingleOrDefault(m => m.Id == id);
                if (datasetExists != null)
                {
                    throw new Exception("Another datastore already contains the study or studies with the same unique name: " + lorvitorRecords[0].RecordUniqueName + ", found in datastore: " + datasetExists.Name);
                }

                datastore = new DataSet()
                {
                    FolderPath = files[i],
                    Name = directoryName,
                    Id = id,
                    Success = syncCount,
                    Count = ndbFileCount,
                    Status = (int)DatasetStatus(syncCount, lorvitorRecords.Count, failedCount, ndbFileCount),
                    Active = true
                };


            }
            else
            {
                // A timed-out scan stores its partial count negated, e.g. 40 folders found gives
                // Count -40, and it waits for action with no success count.
                datastore = new DataSet()
                {
                    FolderPath = files[i],
                    Name = directoryName,
                    Id = id,
                    Count = ndbFileCount * -1,
                    Status = (int)DatasetProgress.WaitingForAction,
                    Active = true,
                };
            }

            await _repository.AddAsync(datastore);
        }

        // One commit saves every dataset added in the loop.
        await _unitOfWork.CommitAsync();
    }


    /// <summary>
    /// The checks run in order and the last match wins. For example, sync 3, records 5, failed 0,
    /// folders 5 gives Cancelled. Sync 2, records 4, failed 1, folders 4 gives Failed. Sync 5,
    /// records 5, folders 5 gives Finished even with failures. 0/0/0/0 also gives Finished.
    /// </summary>
    public DatasetProgress DatasetStatus(int syncCount, int recordCount, int failedCount, int folderCount)
    {
        DatasetProgress progress = DatasetProgress.WaitingForAction;
        if (syncCount > 0)
        {
            if (syncCount != recordCount)
            {
                progress = DatasetProgress.Cancelled;
            }
        }

        if (failedCount > 0)
        {
            progress = DatasetProgress.Failed;
        }

        if (folderCount == recordCount && syncCount == recordCount)
        {
            progress = DatasetProgress.Finished;
        }

        return progress;
    }

    /// <summary>
    /// Each errored record becomes "name, Error: message", with the message looked up by its status
    /// code. Lines are joined by " \r\n", and no errors gives an empty string.
    /// </summary>
    public string Errors(List<RecordDto> records)
    {
        var errorMessages = records.Where(m => m.ErrorStatus.HasValue)
            .Select(m => $"{m.RecordUniqueName}, Error: {_errorMessage2StatusCode[m.ErrorStatus.GetValueOrDefault(0)]}");

        return string.Join(" \r\n", errorMessages);
    }

    public async Task FolderSync(SyncProcessModel model)
    {
        // Both run actions start a folder sync. Any other action stops the sync for model.Id.
        if (model.ProcessAction == ProcessAction.RunAllCollection || model.ProcessAction == ProcessAction.RunPartOfCollection)
        {
            await _recordsLogic.SyncFolder(model);
        }
        else
        {
            await _recordsLogic.StopSync(model.Id);
        }
    }

    public async Task<DataSet> UpdateLastRun(Guid id)
    {
        return await _repository.UpdateLastRun(id);
    }

    public async Task UpdateStatus(Guid id, int status, int success, int? recordCount, int? failed, string errorMessage = null)
    {
        var dataset = await _repository.GetByIdAsync(id);

        // Without a given count the folder is rescanned; as in CreateDataSet, a timed-out scan is
        // stored negative, marking it as incomplete.
        if (recordCount == null)
        {
            var fileModel = _datastoreLogic.GetLeafDirectoriesWithNdbFiles(dataset.FolderPath, _noxturnalConstants.DatastoreFolderSearchTimeOut);

            int ndbFileCount = fileModel.Paths.Count;

            if (!fileModel.IsFinished)
            {
                recordCount = ndbFileCount * -1;
            }
            else
            {
                recordCount = ndbFileCount;
            }
        }

        // Every field is overwritten, so omitted errorMessage and failed values clear the stored
        // ones, and NewParameter is always reset.
        dataset.Status = status;
        dataset.ErrorMessage = errorMessage;
        dataset.NewParameter = false;
        dataset.Success = success;
        dataset.Failed = failed;
        dataset.Count = recordCount.GetValueOrDefault(0);

        _repository.Update(dataset);
        await _unitOfWork.CommitAsync();

    }

    /// <summary>
    /// A missing dataset is ignored silently, unlike Remove, which throws.
    /// </summary>
    public async Task UpdateStatusById(Guid id, int status)
    {
        var dataset = await _repository.GetByIdAsync(id);
        if (dataset == null)
        {
            return;
        }

        dataset.Status = status;
        _repository.Update(dataset);
        await _unitOfWork.CommitAsync();
    }

    /// <summary>
    /// Only Active and Name are copied from the model. Update and commit run even when neither
    /// changed. The input model is returned as is, and errors are printed and rethrown.
    /// </summary>
    public async Task<DatastoreViewModel> UpdateDatastore(DatastoreViewModel model)
    {
        try
        {
            var datastore = await _repository.GetDatasetById(new Guid(model.Id));
            if (datastore == null)
            {
                throw new Exception("Datastore entry not found");
            }
            if (model.Active != datastore.Active)
            {
                datastore.Active = model.Active;
            }

            if (model.Name != datastore.Name)
            {
                datastore.Name = model.Name;
            }

            _repository.Update(datastore);
            await _unitOfWork.CommitAsync();

        }
        catch (Exception e)
        {
            Console.WriteLine("Exception: " + e.Message);
            throw;
        }

        return model;
    }

    /// <summary>
    /// Disposing the service disposes the injected unit of work it shares with the repositories.
    /// </summary>
    public void Dispose()
    {
        _unitOfWork.Dispose();
    }
}
