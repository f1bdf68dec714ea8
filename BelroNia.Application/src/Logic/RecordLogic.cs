using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using BelroNia.Application.Constants;
using BelroNia.Application.Dtos;
using BelroNia.Application.Models;
using BelroNia.Application.Services;
using BelroNia.Application.Types;
using BelroNia.Application.ViewModels;
using BelroNia.Domain.Entities;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;


namespace BelroNia.Application.Logic
{
    public class RecordLogic : IRecordLogic, IDisposable
    {
        private static readonly object _recordManagerObj = new object();
        private static readonly object _IsCancelledObj = new object();
        private static readonly object _IsRunningObj = new object();
        private static readonly object _CurrentKeyObj = new object();
        private static List<RecordStatus> _RecordStatusList = new List<RecordStatus>();
        private static readonly object obj = new object();
        private static readonly object _databaseProcessObj = new object();
        private static readonly object _recordStatusListObj = new object();
        private static readonly object _IsRecordProcessRunningObj = new object();
        private static readonly object _processesObj = new object();
        private static readonly object _RecordsLoadingNoxturnalConfigObj = new object();
        private static readonly object _DirectorySearchFinishedObj = new object();
        private IServiceScopeFactory _services { get; }
        private IRecordManager _recordManager;
        private int _processTimeOut;
        private int _maxTaskWorkers;
        private IApplicationLogic _applicationLogic;
        private object _object;
        private string _CurrentKey;
        private List<ProcessRecordsLogic> _processes;
        private IPathConstants _pathConstants;
        private IConfigurationRoot _configuration;
        private IDataStoreLogic _dataStoreLogic;
        private bool _isExitWhenFinished;
        public event EventHandler<ProccessHandlerArgs>? SendProcess;
        public event EventHandler<MessageHandlerArgs>? MessageHandler;
        public event EventHandler<ExitHandlerArgs>? ExitHandler;
        public event EventHandler<UpdateParameterArgs>? UpdateParameters;
        public bool? HasParamerterChanged { get; set; }
        private ConcurrentQueue<Tuple<RecordStatus, DatasetStatus>> _cq = new ConcurrentQueue<Tuple<RecordStatus, DatasetStatus>>();
        private bool _IsCancelled { get; set; }
        public Dictionary<string, string> _RecordsLoadingNoxturnalConfig = new Dictionary<string, string>();
        private bool _IsRecordProcessRunning { get; set; }
        private bool _IsRunning { get; set; }
        public Dictionary<Guid, bool> _DirectorySearchFinished = new Dictionary<Guid, bool>();
        private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _syncCancellationSources = new ConcurrentDictionary<Guid, CancellationTokenSource>();

        /// <summary>
        /// Dictionary<DatastoreId, Status> _databaseProcessList
        /// </summary>
        private Dictionary<string, string> _databaseProcessList { get; set; }

        public RecordLogic(
            IConfiguration configuration,
            IServiceScopeFactory services,
            IRecordManager recordManager,
            IApplicationLogic applicationLogic,
            IPathConstants pathConstants,
            IDataStoreLogic dataStoreLogic)
        {
            _services = services;
            _recordManager = recordManager;
            _applicationLogic = applicationLogic;
            _pathConstants = pathConstants;
            _dataStoreLogic = dataStoreLogic;
            _configuration = (IConfigurationRoot)configuration;
            Initialize();
        }

        public void Initialize()
        {
            _processes = new List<ProcessRecordsLogic>();
            _IsCancelled = false;
            _databaseProcessList = new Dictionary<string, string>();
            _IsRecordProcessRunning = false;
            // Seed key that lets RunRecordProcesses start its first record, since _CurrentKey
            // begins as "First". ClearLoadingConfigDictionary removes only entries whose value
            // matches a dataset id, so this entry stays unless a dataset id equals "First".
            _RecordsLoadingNoxturnalConfig.Add("First", "First");
            _processTimeOut = ProcessTimeOut;
            _maxTaskWorkers = MaxTaskWorkers;
        }

        /// <summary>
        /// Number of tasks allowed at any given time. Default= 10
        /// </summary>
        public int MaxTaskWorkers
        {
            get
            {
                try
                {
                    int processCount = 10;
                    // If the setting is missing or not a whole number, 10 workers are used.
                    bool success = int.TryParse(_applicationLogic.ReadFromAppSettings("MaxThreadsCountProcessing"), out int data);
                    if (success)
                    {
                        processCount = data;
                    }
                    return processCount;
                }
                catch (Exception ex)
                {
                    Log.Error("Failed reading Appsettings", ex.Message);
                    return 10;
                }
            }
        }

        /// <summary>
        /// Time out allowed per Noxturnal Process in milliseconds. Default= 360000 (6 min)
        /// </summary>
        public int ProcessTimeOut
        {
            get
            {
                try
                {
                    int timeOut = 360000;
                    // If the setting is missing or not a whole number, the default of 360000 ms (6
                    // minutes) is used.
                    bool success = int.TryParse(_applicationLogic.ReadFromAppSettings("ProcessTimeOutInMilliSeconds"), out int data);
                    if (success)
                    {
                        timeOut = data;
                    }
                    return timeOut;
                }
                catch (Exception ex)
                {
                    Log.Error("Failed reading Appsettings", ex.Message);
                    return 360000;
                }
            }
        }

        public bool IsAllDatastoreFinished
        {
            get
            {
                return _recordManager.AllFinished;
            }
        }

        public List<Guid> GetCurrentDatastoresInProgress
        {
            get
            {
                return _recordManager.DatastoresInProgress;
            }
        }

        public void SetHasParamerterChanged(bool hasParamerterChanged)
        {
            this.HasParamerterChanged = hasParamerterChanged;
        }

        private void TriggerUIChangeIfParametersChanged()
        {
            // The flag is reset after raising the event, so one batch of parameter changes causes
            // a single UI refresh.
            if (this.HasParamerterChanged == true)
            {
                UpdateParameters?.Invoke(this, new UpdateParameterArgs());
                this.HasParamerterChanged = false;
            }
        }

        public async Task ProcessResultQueue()
        {
            while (this._IsRunning)
            {
                // Polls every 100 ms instead of blocking. The loop ends only when _IsRunning
                // becomes false.
                bool result = this._cq.TryDequeue(out Tuple<RecordStatus, DatasetStatus>? queueItem);
                if (!result)
                {
                    System.Threading.Thread.Sleep(100);
                    continue;
                }

                DatasetStatus datasetStatus = queueItem.Item2;
                RecordStatus recordStatus = queueItem.Item1;

                string timeEstimation = "";
                lock (_recordManagerObj)
                {
                    // A Total of -1 means the directory search has not produced a count yet, so no
                    // time estimate is computed.
                    if (datasetStatus != null && datasetStatus.Total != -1)
                    {
                        timeEstimation = _recordManager.GetTimeInformation(new Guid(datasetStatus.Id), datasetStatus.Total, datasetStatus.Failed, datasetStatus.Success);
                    }
                }

                // Items with an empty RecordStatus carry only a dataset status, as queued by
                // SyncFolder, ConfigureAndStartProcessing and StopSync. They update the dataset
                // row and the UI without touching any record.
                if (recordStatus == null || recordStatus.RecordPath == null)
                {
                    await StatusUpdate((int)datasetStatus.Status, datasetStatus.Id, datasetStatus.Success, datasetStatus.Total, datasetStatus.Failed, datasetStatus.ErrorMessage);   
                    SendProcess?.Invoke(this, new ProccessHandlerArgs()
                    {
                        ParentId = datasetStatus.Id,
                        IsProcess = false,
                        RecordId = null,
                        Total = datasetStatus.Total,
                        Failed = datasetStatus.Failed,
                        Success = datasetStatus.Success,
                        Status = (int)datasetStatus.Status,
                        RecordProgress = recordStatus.Status,
                        TimeElapsed = timeEstimation
                    });
                    continue;
                }   

                Log.Information($"First Record Path: {recordStatus.RecordPath}, Failed: {datasetStatus.Failed}, Success: {datasetStatus.Success}, Dataset Status: {datasetStatus.Status},  Record Status: {datasetStatus.Status}, ProcessPath Running {recordStatus.OutputPath}");

                try
                {
                    await StatusUpdate((int)datasetStatus.Status, datasetStatus.Id, datasetStatus.Success, datasetStatus.Total, datasetStatus.Failed, datasetStatus.ErrorMessage);
                    // The dataset-started item, with nothing counted yet, only notifies the UI.
                    // Nothing is written per record and the output directory is not deleted.
                    if (datasetStatus.Status == DatasetProgress.InProgress && datasetStatus.Success == 0 && datasetStatus.Failed == 0)
                    {
                        SendProcess?.Invoke(this, new ProccessHandlerArgs()
                        {
                            ParentId = datasetStatus.Id,
                            IsProcess = true,
                            RecordId = recordStatus.RecordId,
                            Total = datasetStatus.Total,
                            Failed = datasetStatus.Failed,
                            Success = datasetStatus.Success,
                            Status = (int)datasetStatus.Status,
                            RecordProgress = recordStatus.Status,
                            TimeElapsed = timeEstimation
                        });
                        continue;
                    }

                    if (datasetStatus.Status == DatasetProgress.Cancelled)
                    {
                        SendProcess?.Invoke(this, new ProccessHandlerArgs()
                        {
                            ParentId = datasetStatus.Id,
                            IsProcess = false,
                            RecordId = recordStatus.RecordId,
                            Total = datasetStatus.Total,
                            Failed = datasetStatus.Failed,
                            Success = datasetStatus.Success,
                            Status = (int)datasetStatus.Status,
                            RecordProgress = recordStatus.Status,
                            TimeElapsed = timeEstimation
                        });
                        continue;
                    }

                    // One processed recording can yield several nights, one ReportParameters_N.xml
                    // per night. Each night is stored as its own record.
                    if (recordStatus.Status == RecordProgress.Finished)
                    {
                        // determine the number of results in the folder
                        int nightCount = this.CountForMultipleNights(recordStatus.OutputPath);
                        Log.Information($"Multiple Nights: {nightCount}");

                        // loop through the nights files
                        for (int i = 0; i < nightCount; i++)
                        {
                            // the file index increments from 1
                            int reportIdx = i + 1;

                            // assign the reportIdx to the recordStatus
                            recordStatus.XMLReportNumber = reportIdx;
                            Log.Information("Insert To Db: " + datasetStatus.Id);

                            // insert/or update the record together with all results 
                            //(this will also insert the measurements and the measurements Values
                            int id = await InsertOrUpdateRecordToDatabase(recordStatus);


                            // only insert/or update the parameters of one of the record files are finished. 
                            // if any of them fail, we don't update the parameters
                            if (recordStatus.Status != RecordProgress.Failed)
                            {
                                // insert/update the parameters and notify that a parameter insert may have taken place
                                await InsertOrUpdateParametersToDatabase(recordStatus.OutputPath, id, reportIdx);
                                TriggerUIChangeIfParametersChanged();
                            }

                            // The dataset status is re-read for every night because other workers
                            // may have changed it since this item was queued.
                            lock (_recordManagerObj)
                            {
                                var status = _recordManager.GetStatus(new Guid(datasetStatus.Id));
                                datasetStatus.Status = status.Status;
                            }
                            SendProcess?.Invoke(this, new ProccessHandlerArgs()
                            {
                                ParentId = datasetStatus.Id,
                                IsProcess = true,
                                RecordId = recordStatus.RecordId,
                                Total = datasetStatus.Total,
                                Failed = datasetStatus.Failed,
                                Success = datasetStatus.Success,
                                Status = (int)datasetStatus.Status,
                                RecordProgress = recordStatus.Status,
                                TimeElapsed = timeEstimation
                            });

                            Log.Information("Finished, recordId: " + id.ToString());
                        }
                    }

                    // && binds tighter than ||. This handles a failed record, or an unfinished
                    // record in a failed dataset, and stores it with its error status.
                    if (recordStatus.Status == RecordProgress.Failed || datasetStatus.Status == DatasetProgress.Failed && recordStatus.Status != RecordProgress.Finished)
                    {
                        await InsertOrUpdateRecordToDatabase(recordStatus);
                        SendProcess?.Invoke(this, new ProccessHandlerArgs()
                        {
                            ParentId = datasetStatus.Id,
                            RecordId = recordStatus.RecordId,
                            Total = datasetStatus.Total,
                            Failed = datasetStatus.Failed,
                            Success = datasetStatus.Success,
                            IsProcess = true,
                            RecordProgress = recordStatus.Status,
                            TimeElapsed = timeEstimation,
                            Status = (int)datasetStatus.Status

                        });
                        Log.Information("Failed item To Db: " + datasetStatus.Id);
                    }

                    // The output directory is deleted only after every night's XML has been read
                    // into the database.
                    DeleteDirectory(recordStatus.OutputPath);

                    // Exit needs four things: exit-when-finished was requested, the queue is
                    // drained, no run loop is active, and the record manager reports all datasets
                    // finished.
                    if (this._isExitWhenFinished && this._cq.Count() == 0 && !this._IsRecordProcessRunning && this._recordManager.AllFinished)
                    {
                        Log.Information("Exit if recording process is finished after 7 sec");
                        // Records still waiting with no run loop active are started first, so they
                        // are not stranded.
                        if (_RecordStatusList.Count() > 0)
                        {
                            Log.Information("If process stopped and still RecordStatusList count");
                            Task.Factory.StartNew(() =>
                            {
                                RunRecordProcesses(RecordProcessFinish);
                            });
                        }

                        // The 7-second wait gives late results and retries a chance to arrive. The
                        // conditions are then checked again before exiting.
                        await Task.Delay(7 * 1000);

                        if (this._isExitWhenFinished && this._cq.Count() == 0 && !this._IsRecordProcessRunning)
                        {
                            ExitHandler?.Invoke(this, new ExitHandlerArgs() { Message = "Process Finished" });
                            lock (_recordManagerObj)
                            {
                                _recordManager.RemoveAllKeys();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // On a database write failure the output directory is still deleted, so stale
                    // results are not reused. The item is not re-queued.
                    if (ex is DbUpdateConcurrencyException || ex is DbUpdateException)
                    {
                        Log.Error("Error update database");
                        DeleteDirectory(recordStatus.OutputPath);
                    }

                    Log.Error(ex.Message);
                    continue;
                }
            }
        }
        /// <summary>
        /// Counts the number of Files available in the directory
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public int CountForMultipleNights(string path)
        {
            // starts from 1 as that is how the files are named
            int idx = 1;

            // while the file exists, iterate the idx variable
            while (File.Exists(Path.Combine(path, $"ReportParameters_{idx}.xml")))
            {
                idx++;
            }
            return idx - 1;
        }

        /// <summary>
        /// Gets the number of files that need recording
        /// </summary>
        public int RecordStatusListCount
        {
            get
            {
                lock (_recordStatusListObj)
                {
                    return _RecordStatusList.Count;
                }
            }
        }

        /// <summary>
        /// Sync to start processing records in a specific folder 
        /// </summary>
        /// <param name="dataset"></param>
        /// <param name="FinishHandler"></param>
        /// <returns></returns>
        public async Task<SyncResult> SyncOneFolder(DataSet dataset, EventHandler<FinishHandlerArgs> FinishHandler)
        {
            lock (_recordManagerObj)
            {
                _recordManager.RemoveFromFolderDic(dataset.Id);
            }

            var leafNodes = _dataStoreLogic.GetLeafDirectoriesWithNdbFiles(dataset.FolderPath, 10000);
            List<string> files = leafNodes.Paths;
            var fileNames = files.Select(m => Path.GetFileName(m)).ToList();
            var records = await GetRecordsFromRecordUniqueName(fileNames);

            lock (_recordStatusListObj)
            {
                // While a run loop is active, no new dataset is added here and the caller is told
                // a scan is in progress.
                if (_IsRecordProcessRunning)
                {
                    return SyncResult.ScanningInProcess;
                }
                // Action 2 and both final flags are passed because the whole folder is listed in a
                // single call, not in batches.
                List<RecordStatus> recordStatuses = _recordManager.AddDataSet(dataset.Id, files, records, (int)ProcessAction.RunAllCollection, true, true);
                _RecordStatusList.AddRange(recordStatuses);
            }
            Log.Information("Add Range: " + _RecordStatusList.Count.ToString());

            bool notRunning = false;
            lock (_IsRecordProcessRunningObj)
            {
                notRunning = !_IsRecordProcessRunning;
            }

            if (notRunning)
            {
                await Task.Factory.StartNew(() =>
                {
                    RunRecordProcesses(FinishHandler);
                });
            }
            return SyncResult.CompletedWithoutErrors;
        }


        /// <summary>
        /// Sync to processs records in a specific folder in Async
        /// </summary>
        /// <param name="model"></param>
        public async Task SyncFolder(SyncProcessModel model)
        {
            var syncId = new Guid(model.Id);
            // Create or retrieve a cancellation token source for this sync operation
            var cts = new CancellationTokenSource();
            try
            {
                lock (_IsCancelledObj)
                {
                    _IsCancelled = false;
                }

                // Ensure processing is ongoing
                lock (_IsRunningObj)
                {
                    // Starts the single consumer of _cq once. Later syncs share it.
                    if (!_IsRunning)
                    {
                        _IsRunning = true;
                        Task.Run(() => ProcessResultQueue());
                    }
                }

                // Check if a sync is already ongoing
                lock (_DirectorySearchFinishedObj)
                {
                    if (_DirectorySearchFinished.ContainsKey(syncId))
                    {
                        // A search for this id that has not yet reported completion is still
                        // running, so a second one is refused.
                        if (_DirectorySearchFinished[syncId] == false)
                        {
                            Log.Error("The Sync has already begun");
                            return;
                        }
                        _DirectorySearchFinished[syncId] = false;
                    }
                    else
                    {
                        _DirectorySearchFinished.Add(syncId, false);
                    }
                }

                // Registered before any await so StopSync can cancel the directory search right
                // away. A call refused above leaves the running sync's source in place.
                _syncCancellationSources[syncId] = cts;

                // making sure we are clear of the keys
                lock (_recordManagerObj)
                {
                    _recordManager.RemoveFromFolderDic(syncId);
                }

                // If the ping fails, logs it, but continues
                // The getting of the dataset and subsequent directories will fail anyway
                var dataset = await GetDatasetAndUpdateLastRunFromDataStoreService(syncId);
                // An unreachable folder is only reported. The search below is still attempted and
                // fails on its own.
                if (!await _dataStoreLogic.CheckIfDirectoryExistWithPing(dataset.FolderPath))
                {
                    var message = "Directory " + dataset.FolderPath + " cannot be reached or cannot be found";
                    var ex = new Exception(message);
                    var msgArgs = new MessageHandlerArgs()
                    {
                        Exception = ex,
                    };
                    MessageHandler?.Invoke(this, msgArgs);
                }


                int total = -1;
                // GetDatasetAndUpdateLastRunFromDataStoreService throws KeyNotFoundException
                // instead of returning null, so that case reaches the general catch below.
                if (dataset == null)
                {
                    return;
                }

                var status = new DatasetStatus() { Status = DatasetProgress.InProgress, Id = model.Id, Total = total, Failed = 0, Success = 0, ErrorMessage = "" };
                // Queues a dataset-only InProgress status with an unknown total (-1), so the UI
                // shows the sync started before any records are found.
                _cq.Enqueue(new Tuple<RecordStatus, DatasetStatus>(new RecordStatus(), status));

                bool first = true;

                // When the function returns, for every 2000 directories, the sender of the intent (Monitoring Service or the GUI)
                // will call the method below. Each call queries the database for the records matching the found files
                Func<List<string>/*directories of record*/, bool, Task>? callback = async (directoriesCallback, isDirectorySearchFinished) =>
                {
                    // Marks this search as finished after the last batch. From then on a new
                    // SyncFolder for the same id is allowed.
                    lock (_DirectorySearchFinishedObj)
                    {
                        _DirectorySearchFinished[syncId] = isDirectorySearchFinished;
                    }
                    Console.WriteLine("model ID: " + syncId.ToString() + " Directory Callback: " + directoriesCallback.Count.ToString());

                    var fileNames = directoriesCallback.Select(m => Path.GetFileName(m)).ToList();
                    var records = await GetRecordsFromRecordUniqueName(fileNames);
                    List<RecordStatus> recordStatuses = null;
                    lock (_recordManagerObj)
                    {
                        recordStatuses = _recordManager.AddDataSet(syncId, directoriesCallback, records, (int)model.Action, isDirectorySearchFinished, first);
                    }

                    lock (_recordStatusListObj)
                    {
                        foreach (var recStat in recordStatuses)
                        {
                            // Paths are compared ignoring case, so a record already queued by
                            // another batch or sync is not queued twice.
                            if (!_RecordStatusList.Any(m => m.RecordPath.Equals(recStat.RecordPath, StringComparison.OrdinalIgnoreCase)))
                            {
                                _RecordStatusList.Add(recStat);
                            }
                        }
                    }

                    // Processing starts on the first batch. Later batches only add to
                    // _RecordStatusList, which the running loop picks up.
                    if (first)
                    {
                        first = false;
                        ConfigureAndStartProcessing(model);
                    }
                };

                // Batches of 2000 directories reach the callback above as they are found. The
                // token stops the search when StopSync cancels it.
                await _dataStoreLogic.GetLeafDirectoriesWithNdbFilesAsync(dataset.FolderPath, callback, 2000, cts.Token);

            }
            catch (OperationCanceledException)
            {
                // Handle cancellation gracefully
                Console.WriteLine("Directory search was cancelled.");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "RecordLogic/SyncFolder");
            }
            finally
            {
                // Removing and disposing in finally keeps a finished or failed sync from leaving a
                // source that StopSync could cancel later. Only this call's own source is removed,
                // and its search is then marked finished, so a search that was cancelled or failed
                // before its last batch does not refuse later syncs.
                if (_syncCancellationSources.TryRemove(new KeyValuePair<Guid, CancellationTokenSource>(syncId, cts)))
                {
                    cts.Dispose();
                    lock (_DirectorySearchFinishedObj)
                    {
                        _DirectorySearchFinished[syncId] = true;
                    }
                }
            }
        }

        /// <summary>
        /// Configures the queue, prepares the processing pipeline and starts running all tasks that are in the list
        /// </summary>
        /// <param name="model"></param>
        public void ConfigureAndStartProcessing(SyncProcessModel model)
        {
            try
            {
                // reload the configuration and update the process time and worker values (for multiple syncs this needs to run multiple times)
                ReloadAppsettingsAndVariables();

                // putting the total nr of files in the global processing queue
                var currentStatus = _recordManager.GetStatus(new Guid(model.Id));
                DatasetStatus status = new DatasetStatus();
                currentStatus.Status = DatasetProgress.InProgress;
                // A dataset whose success count already equals its total is reported as Finished
                // instead of InProgress.
                if (currentStatus.Success == currentStatus.Total)
                {
                    currentStatus.Status = DatasetProgress.Finished;
                }
                status.AddStatusModel(currentStatus);

                _cq.Enqueue(new Tuple<RecordStatus, DatasetStatus>(new RecordStatus(), status));

                // if all the tasks are finished, or the total record count of all files queued for processing is 0
                // an early return statement takes place
                if (AllFinished(model.Id) || RecordStatusListCount == 0)
                {
                    return;
                }

                // check if the record is currently Running
                bool isRunning = false;
                lock (_IsRecordProcessRunningObj)
                {
                    isRunning = _IsRecordProcessRunning;
                }

                // if it isn't running, start it
                if (!isRunning)
                {
                    // start all the tasks in the list, up to tha max amount allowed, as defined in the appSettings by MaxThreadsCountProcessing
                    Task.Factory.StartNew(() =>
                    {
                        RunRecordProcesses(RecordProcessFinish);
                    });
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "RecordLogic/ConfigureAndStartProcessing");
            }
        }

        /// <summary>
        /// Returns if all the Lorvitor files have been processed for a given dataset
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool AllFinished(string id)
        {
            bool isFinish = false;
            lock (_recordStatusListObj)
            {
                // An empty list counts as finished, since 0 equals 0.
                isFinish = _RecordStatusList.Count == _RecordStatusList.Count(m => m.Status == RecordProgress.Finished);
            }

            if (isFinish)
            {
                // Despite the name, this finishes the dataset when any queued record is unfinished
                // or not, because the check covers the whole list, not just this id.
                ProccessHandlerArgs args = new ProccessHandlerArgs()
                {
                    ParentId = id,
                    IsProcess = false,
                };
                SendProcess?.Invoke(this, args);
                FinishDataset(id);

                return true;
            }
            return false;
        }

        public async Task CheckIfAllTasksAreFinishedAndExit()
        {
            Log.Information("_isExitWhenFinished" + this._isExitWhenFinished.ToString());
            Log.Information("_cq.Count()" + this._cq.Count().ToString());
            Log.Information("_IsRecordProcessRunning" + this._IsRecordProcessRunning.ToString());
            if (this._isExitWhenFinished && this._cq.Count() == 0 && !this._IsRecordProcessRunning)
            {
                // Waits 5 seconds and re-checks, so a record re-queued for retry in the meantime
                // prevents the exit.
                await Task.Delay(5000);
                bool isFinish = false;
                lock (_recordStatusListObj)
                {
                    isFinish = _RecordStatusList.Count == _RecordStatusList.Count(m => m.Status == RecordProgress.Finished);
                }
                Log.Information("isFinish" + isFinish.ToString());
                Log.Information("_cq.Count()" + this._cq.Count().ToString());
                Log.Information("_IsRecordProcessRunning" + this._IsRecordProcessRunning.ToString());
                if (this._isExitWhenFinished && this._cq.Count() == 0 && !this._IsRecordProcessRunning)
                {
                    // Exit happens when every queued record is Finished or the queue is empty.
                    if (isFinish || this.RecordStatusListCount == 0)
                    {
                        Log.Information("ExitHandler Invoke");
                        ExitHandler?.Invoke(this, new ExitHandlerArgs() { Message = "Process Finished" });
                    }
                }
            }
        }

        /// <summary>
        /// Handles the mepty list, creates all the tasks, and adds them to the list to start processing
        /// </summary>
        /// <param name="RecordProcessHandler"></param>
        public void RunRecordProcesses(EventHandler<FinishHandlerArgs> RecordProcessHandler)
        {
            List<Task> tasks = new List<Task>();

            int maxWorkItems = _maxTaskWorkers;  // Maximum number of work items to process at any time.

            int workItemCount = 0;

            Log.Information("RunRecordProcesses");
            try
            {
                lock (_CurrentKeyObj)
                {
                    // Resetting to "First" lets the first record of this run start without waiting
                    // for a configuration load from an earlier run.
                    _CurrentKey = "First";
                }
                while (true)
                {
                    List<Task> completedTasks = tasks.FindAll(m => m.IsCompleted);

                    // Keeps the number of running tasks under the limit: tasks minus completed
                    // ones is the live count. With a limit of 10, 12 tasks and 3 completed, 9 are
                    // live, so 12 < 13 lets one more start. Completed tasks stay in the list,
                    // which is why they are added back to the limit.
                    while ((tasks.Count < (maxWorkItems + completedTasks.Count)) && _RecordStatusList.Count != 0)
                    {
                        // The process is running
                        lock (_IsRecordProcessRunningObj)
                        {
                            _IsRecordProcessRunning = true;
                        }

                        bool isConfigLoaded;
                        lock (_RecordsLoadingNoxturnalConfigObj)
                        {
                            isConfigLoaded = _RecordsLoadingNoxturnalConfig.ContainsKey(_CurrentKey);
                        }

                        // There is a Loading Config Task Running
                        if (isConfigLoaded)
                        {
                            RecordStatus recStatus = null;

                            // get the record from the record status list
                            lock (_recordStatusListObj)
                            {
                                if (_RecordStatusList.Count != 0)
                                {
                                    recStatus = _RecordStatusList[0];
                                    _RecordStatusList.RemoveAt(0);
                                }
                            }

                            // if the record is null or the record is finished, skip it.
                            // this has to happen to ensure the TPL library doesn't throw a"NullReferenceException: Object reference not set to an instance of an object for JenkinsCI"
                            if (recStatus == null|| recStatus.Status == RecordProgress.Finished)
                            {
                                // Finished records are dropped from the queue without starting a
                                // process. The outer condition still holds, so the loop takes the
                                // next item.
                                continue;
                            }

                            // DenyChildAttach with the default scheduler runs the work as an
                            // independent task. The returned task completes when
                            // DoProcessRecordWork reaches its first await, not when the external
                            // program ends, so the worker limit counts starts rather than running
                            // programs.
                            Task output = Task.Factory.StartNew(() => DoProcessRecordWork(recStatus, RecordProcessHandler), CancellationToken.None, TaskCreationOptions.DenyChildAttach, TaskScheduler.Default);
                            tasks.Add(output);
                            // the global item count is set to the item ID so the loading config process
                            // will continue to do it's thing
                            lock (_CurrentKeyObj)
                            {
                                // From here on the next record waits until this record's
                                // LoadingConfig event adds its unique id to
                                // _RecordsLoadingNoxturnalConfig.
                                _CurrentKey = recStatus.RecordUniqueId;
                            }

                            // nr of records being processed incremented
                            workItemCount++;

                            // if the number of items to process is zero, stop the process.
                            // this is assuming all items in the process are done
                            lock (_recordStatusListObj)
                            {
                                if (_RecordStatusList.Count == 0)
                                {
                                    break;
                                }
                            }
                        }

                        // sleeping in between processing
                        Thread.Sleep(20);

                    }
                    lock (_recordStatusListObj)
                    {
                        // The loop ends only when the queue is empty and every started task has
                        // completed. A retry added by RecordProcessFinish before this point keeps
                        // the loop going; one added after it finds the flag cleared here, under
                        // the queue's lock, and starts a new loop.
                        if (_RecordStatusList.Count == 0 && tasks.Count == completedTasks.Count)
                        {
                            // blocks the main queue until all the child tasks are completed
                            Task.WaitAll(tasks.ToArray());
                            workItemCount = 0;
                            lock (_IsRecordProcessRunningObj)
                            {
                                // Clearing this flag lets SyncOneFolder,
                                // ConfigureAndStartProcessing and the retry path in
                                // RecordProcessFinish start a fresh RunRecordProcesses.
                                _IsRecordProcessRunning = false;
                            }
                            break;
                        }
                    }
                    // increase sleep between cycle so that it is not overstressing the system
                    Thread.Sleep(20);
                }

            }
            catch (Exception ex)
            {
                Log.Error("RunRecordProcesses " + ex.Message);
                MessageHandlerArgs args = new MessageHandlerArgs()
                {
                    Exception = ex,
                };
                MessageHandler?.Invoke(this, args);

                // Exiting on failure is skipped after StopSync, because a cancel is expected to
                // interrupt the run.
                if (this._isExitWhenFinished && !this._IsCancelled)
                {
                    ExitHandler?.Invoke(this, new ExitHandlerArgs() { Message = "Process failed to process" });
                }
            }
        }

        /// <summary>
        /// creates a new task of the ProcessRecordsLogic and adds it to the processes variable, which in run in th ethis.RecordProcessFinish
        /// The process state is checked at the end of the process to try to load the next file
        /// </summary>
        /// <param name="recStatus"></param>
        /// <param name="RecordProcessHandler"></param>
        /// <returns></returns>
        public async Task DoProcessRecordWork(RecordStatus recStatus, EventHandler<FinishHandlerArgs> RecordProcessHandler)
        {
            // The timeout is taken from _processTimeOut as it was at the last reload.
            ProcessRecordsLogic recordPluginLogic = new ProcessRecordsLogic(recStatus, _pathConstants, _applicationLogic.GetNoxturnalApplicationPath(), TimeSpan.FromMilliseconds(_processTimeOut));
            // Handlers are attached before the duplicate check. If the record is already running,
            // this instance is discarded without being added to _processes.
            recordPluginLogic.Finished += RecordProcessHandler;
            recordPluginLogic.LoadingConfigFinished += LoadingConfig;
            lock (_processesObj)
            {
                // A record whose unique id is already being processed is not started again.
                if (_processes.Any(m => m.RecordStatus.RecordUniqueId == recordPluginLogic.RecordStatus.RecordUniqueId))
                {
                    Log.Error("Record in progress");
                    return;
                }
                _processes.Add(recordPluginLogic);
            }

            await recordPluginLogic.BuildWorkItemAsync();
        }

        /// <summary>
        /// Used to create the first item processed in the queue - usually the 1st file loaded
        /// This allows all other processes to wait until the loading config is done
        /// This avoids duplication of a Noctural.exe process being run, while loading the config
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        public void LoadingConfig(object? sender, LoadingConfigFinishArgs args)
        {
            try
            {

                lock (_RecordsLoadingNoxturnalConfigObj)
                {
                    Console.WriteLine("LoadingConfig: " + args.RecordUniqueId);
                    // Adding this key is what releases the configuration gate in
                    // RunRecordProcesses for the next record. The value is the dataset id, so
                    // ClearLoadingConfigDictionary can remove keys per dataset.
                    if (!_RecordsLoadingNoxturnalConfig.ContainsKey(args.RecordUniqueId))
                    {
                        _RecordsLoadingNoxturnalConfig.Add(args.RecordUniqueId, args.ParentId);
                    }
                    else
                    {
                        Log.Error("Same Key added twice");
                    }
                }

                lock (_processesObj)
                {
                    if (_processes == null)
                    {
                        return;
                    }

                    var loadedProcess = _processes.SingleOrDefault(m => m.RecordStatus != null && m.RecordStatus.RecordUniqueId == args.RecordUniqueId);
                    if (loadedProcess != null)
                    {
                        // Unsubscribed after the first call, so later events from the same process
                        // do not add its key again.
                        loadedProcess.LoadingConfigFinished -= LoadingConfig;
                    }
                }

            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
            }
        }

        /// <summary>
        /// Stops a specific process from running by the dataset ID
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task StopSync(string id)
        {
            lock (_IsCancelledObj)
            {
                _IsCancelled = true;
            }

            // Parse the ID and attempt to cancel
            var syncId = new Guid(id);
            if (_syncCancellationSources.TryGetValue(syncId, out var cts))
            {
                cts.Cancel(); // This triggers the directory search to stop
                Console.WriteLine("Sync with ID " + id + " cancelled.");
            }
            else
            {
                Console.WriteLine("No active sync found with ID " + id + " to cancel.");
            }


            // build a status aggregate object
            DatasetStatus dsStatus = new DatasetStatus();
            StatusModel currentStatus = null;
            lock (_recordManagerObj)
            {
                // get the current status of the dataset, before cancelling it
                // this is sent to the UI to update the progress of the dataset
                currentStatus = _recordManager.GetStatus(new Guid(id));

                // cancel the status of the dataset in the record manager
                _recordManager.CancelDataSet(new Guid(id));
            }

            IEnumerable<ProcessRecordsLogic> records = null;
            lock (_processesObj)
            {
                // The filter runs here, under the lock, so workers adding or removing processes
                // cannot change the list while it is read.
                records = _processes.Where(m => m.RecordStatus != null && m.RecordStatus.ParentId == id).ToList();
            }
            if (records == null)
            {
                return;
            }
            List<ProcessRecordsLogic> list = records.ToList();
            for (int i = 0; i < list.Count; i++)
            {
                // Cancel is called before removal so the process is stopped before its entry is
                // disposed.
                list[i].Cancel();
                RemoveFromProcess(list[i].RecordStatus.RecordUniqueId);
            }

            lock (_recordStatusListObj)
            {
                // Records of this dataset that have not started yet are removed, so the run loop
                // never launches them.
                var recordsInQueue = _RecordStatusList.Where(m => m.ParentId == id).ToList();
                foreach (var rec in recordsInQueue)
                {
                    _RecordStatusList.RemoveAll(m => m.RecordPath.Equals(rec.RecordPath, StringComparison.OrdinalIgnoreCase));
                }

            }

            lock (_RecordsLoadingNoxturnalConfigObj)
            {
                ClearLoadingConfigDictionary(id);
            }

            lock(_CurrentKeyObj)
            {
                // After cancelling, the gate key points at "First" again so the next start is not
                // held back by a cancelled record that will never load its configuration.
                _CurrentKey = "First";
            }

            if (currentStatus != null)
            {
                dsStatus.AddStatusModel(currentStatus);
                dsStatus.Status = DatasetProgress.Cancelled;

                // send status to the bg process callback/UI 
                _cq.Enqueue(new Tuple<RecordStatus, DatasetStatus>(new RecordStatus(), dsStatus));
            }
            else
            {
                // No known status means there are no counts to report, so only the status field is
                // updated.
                await StatusUpdate((int)DatasetProgress.Cancelled, id, 0, null, null, ErrorConstants.StatusUpdateNull);
            }
        }

        /// <summary>
        /// Finishes a Processing Dataset by removing all records that have the same parentId from the process variable
        /// </summary>
        /// <param name="parentId"></param>
        public void FinishDataset(string parentId)
        {
            try
            {
                List<ProcessRecordsLogic> datasetProcesses = null;
                lock (_processesObj)
                {
                    IEnumerable<ProcessRecordsLogic> records = _processes.Where(m => m.RecordStatus.ParentId == parentId);
                    if (records == null)
                    {
                        return;
                    }
                    datasetProcesses = records.ToList();
                }

                for (int i = 0; i < datasetProcesses.Count; i++)
                {
                    RemoveFromProcess(datasetProcesses[i].RecordStatus.RecordUniqueId);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "RecordLogic/FinishDataset");
            }
        }

        /// <summary>
        /// Sets the file in read/write mode
        /// </summary>
        /// <param name="recPath"></param>
        public void DeleteFromData(string recPath)
        {
            File.SetAttributes(recPath, FileAttributes.Normal);
        }

        /// <summary>
        /// Removes a record(s) from the process list
        /// </summary>
        /// <param name="recId"></param>
        public void RemoveFromProcess(string recId)
        {
            try
            {
                lock (_processesObj)
                {
                    int index = _processes.FindIndex(m => m.RecordStatus.RecordUniqueId.Equals(recId));

                    if (index == -1)
                    {
                        return;
                    }

                    // Unsubscribing before Dispose stops a late Finished event from reaching
                    // RecordProcessFinish for an entry already removed.
                    _processes[index].Finished -= RecordProcessFinish;
                    _processes[index].Dispose();
                    _processes[index] = null;
                    _processes.RemoveAt(index);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, "RecordLogic/RemoveFromProcess");
            }
        }

        /// <summary>
        /// Removes the process entry from the _folderDic object type Dictionary<string, List<string>> in RecordManager.cs
        /// </summary>
        /// <param name="id"></param>
        public void RemoveFromFolderDicInRecordManager(Guid id)
        {
            try
            {
                lock (_recordManagerObj)
                {
                    _recordManager.RemoveFromFolderDic(id);
                }
            }
            catch (Exception ex)
            {
                Log.Error("RemoveFromFolderDicInRecordManager: ", ex.Message);
            }
        }

        /// <summary>
        /// Event that happens after each process finishes
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        public void RecordProcessFinish(object? sender, FinishHandlerArgs args)
        {
            try
            {
                System.Console.WriteLine("Finish:" + args.RecordStatus.RecordUniqueId + " Status: " + args.RecordStatus.Status);

                RecordStatus recStatus = args.RecordStatus;
                DatasetStatus dsStatus = new DatasetStatus();

                // record has been processed
                lock (_recordManagerObj)
                {
                    // Must run before GetStatus below so the queued dataset counts include this
                    // record.
                    _recordManager.RecordFinished(recStatus.RecordPath, args.ResultCode, new Guid(recStatus.ParentId));
                }
                RemoveFromProcess(recStatus.RecordUniqueId);

                // Read before the status checks, so the percentage reflects this record being
                // counted by RecordFinished just above.
                int percentage;
                lock (_recordManagerObj)
                {
                    percentage = _recordManager.GetCurrentProcess(recStatus.ParentId);
                }

                Console.WriteLine("Record Status: " + (int)recStatus.Status);
                if (recStatus.Status != RecordProgress.Finished)
                {
                    // A cancelled record ends its whole dataset. No status is queued here, because
                    // StopSync queues the Cancelled status itself.
                    if (recStatus.Status == RecordProgress.Cancelled)
                    {
                        ClearLoadingConfigDictionary(args.RecordStatus.ParentId);
                        FinishDataset(args.RecordStatus.ParentId);
                        return;
                    }
                    if (recStatus.Status == RecordProgress.Failed)
                    {
                        var errorMessage = string.Join("|", args.OutputMessage.ToArray());
                        Console.WriteLine("errorMessage:" + errorMessage);
                        Log.Error("Error Message: ", errorMessage);

                        lock (_CurrentKeyObj)
                        {
                            // Both paths below remove this record's key; a run loop waiting on it
                            // is pointed at the seed key again, as StopSync does.
                            if (_CurrentKey == args.RecordStatus.RecordUniqueId)
                            {
                                _CurrentKey = "First";
                            }
                        }

                        // A failed record gets exactly one retry. On the first failure (count 0)
                        // it goes back into the queue as WaitingForAction. A second failure falls
                        // through and is recorded as failed in the record manager.
                        if (recStatus.RetryProcessCount == 0)
                        {
                            lock (_RecordsLoadingNoxturnalConfigObj)
                            {
                                // The record's key is removed so a later record cannot pass the
                                // configuration gate on the strength of this failed run. The retry
                                // adds the key again when it loads its configuration.
                                _RecordsLoadingNoxturnalConfig.Remove(args.RecordStatus.RecordUniqueId);
                            }

                            recStatus.RetryProcessCount += 1;
                            recStatus.Status = RecordProgress.WaitingForAction;
                            lock (_recordStatusListObj)
                            {
                                Log.Information(recStatus.RecordId + " Add failed status to _RecordStatusList");
                                _RecordStatusList.Add(recStatus);
                            }

                            lock(_IsRecordProcessRunningObj)
                            { 
                                // If the run loop has already exited, the retried record would sit
                                // in the queue with no worker, so a new loop is started for it.
                                if (!_IsRecordProcessRunning)
                                {
                                    Log.Information("process stoped running and failed study");
                                    Task.Factory.StartNew(() =>
                                    {
                                        RunRecordProcesses(RecordProcessFinish);
                                    });
                                }
                            }
                            // Returning here skips enqueuing a UI status, so the first failure is
                            // not reported as a failure.
                            return;
                        }
                        lock (_RecordsLoadingNoxturnalConfigObj)
                        {
                            _RecordsLoadingNoxturnalConfig.Remove(args.RecordStatus.RecordUniqueId);
                        }

                        // dataset has failed to process
                        lock (_recordManagerObj)
                        {
                            _recordManager.RecordFailed(recStatus.RecordPath, errorMessage, new Guid(recStatus.ParentId));
                        }
                        Log.Error("Record failed, Record Id " + recStatus.RecordUniqueId + " - Error output " + string.Join(";", args.OutputMessage));
                    }
                }

                // obj variable, sent via callback is of type DatasetStatus
                StatusModel statusModel = null;
                lock (_recordManagerObj)
                {
                    statusModel = _recordManager.GetStatus(new Guid(recStatus.ParentId));
                }
                dsStatus.AddStatusModel(statusModel);

                // send status to the bg process callback/UI 
                _cq.Enqueue(new Tuple<RecordStatus, DatasetStatus>(recStatus, dsStatus));


                // Datasets is complete with 100% records processed
                if (percentage == 100)
                {
                    ClearLoadingConfigDictionary(args.RecordStatus.ParentId);
                    FinishDataset(args.RecordStatus.ParentId);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "RecordLogic/RecordProcessFinish");
            }
        }

        public void ClearLoadingConfigDictionary(string parentId)
        {
            var keys = new List<string>();

            // Matching keys are collected first because a Dictionary cannot be changed while it is
            // being enumerated.
            lock (_RecordsLoadingNoxturnalConfigObj)
            {
                foreach (var item in _RecordsLoadingNoxturnalConfig)
                {
                    if (item.Value.Equals(parentId))
                    {
                        keys.Add(item.Key);
                    }
                }
            }

            for (int i = 0; i < keys.Count; i++)
            {
                lock (_RecordsLoadingNoxturnalConfigObj)
                {
                    _RecordsLoadingNoxturnalConfig.Remove(keys[i]);
                }
            }
        }

        /// <summary>
        /// status update
        /// </summary>
        /// <param name="status"></param>
        /// <param name="id"></param>
        /// <param name="success"></param>
        /// <param name="recordCount"></param>
        /// <param name="failed"></param>
        private async Task StatusUpdate(int status, string id, int success, int? recordCount, int? failed, string errorMsg = null)
        {
            using (var scope = _services.CreateScope())
            {
                try
                {
                    using (var dataStoreService = scope.ServiceProvider.GetRequiredService<IDatastoreService>())
                    {
                        // The StatusUpdateNull marker selects the status-only update. Every other
                        // value is stored as the error message along with the counts.
                        if (errorMsg == ErrorConstants.StatusUpdateNull)
                        {
                            await dataStoreService.UpdateStatusById(new Guid(id), status);
                        }
                        else
                        {
                            await dataStoreService.UpdateStatus(new Guid(id), status, success, recordCount, failed, errorMsg);
                        }
                    }
                }
                catch (Exception err)
                {
                    Serilog.Log.Error(err.Message);
                }
            }
        }

        private async Task<List<RecordDto>> GetRecordsFromRecordUniqueName(List<string> records)
        {
            using (var scope = _services.CreateScope())
            {
                try
                {
                    using (var recordService = scope.ServiceProvider.GetRequiredService<IRecordService>())
                    {
                        return await recordService.GetRecordsFromRecordUniqueName(records);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex.Message);
                    return new List<RecordDto>();
                }
            }
        }

        private async Task<int> InsertOrUpdateRecordToDatabase(RecordStatus recordStatus)
        {
            using (var scope = _services.CreateScope())
            {
                if (recordStatus == null)
                {
                    throw new ArgumentNullException("entity");
                }

                // This is done for multiple nights - if one file gets duplicated
                var recordUniqueName = Path.GetFileName(recordStatus.RecordPath);
                // Nights after the first get a "_N" suffix on the file name, for example "ABC" and
                // then "ABC_2", so each night is a separate record.
                if (recordStatus.XMLReportNumber > 1)
                {
                    recordUniqueName = $"{Path.GetFileName(recordStatus.RecordPath)}_{recordStatus.XMLReportNumber}";
                }

                using (var recService = scope.ServiceProvider.GetRequiredService<IRecordService>())
                {
                    var record = new Record()
                    {
                        RecordUniqueName = recordUniqueName,
                        DatasetId = new Guid(recordStatus.ParentId),
                        FullPath = recordStatus.RecordPath,
                        LastUpdated = DateTime.Now,
                        IsSynced = true,
                        ErrorStatus = recordStatus.ErrorStatus
                    };

                    if (recordStatus.XMLReportNumber > 1)
                    {
                        // since this will now have a different record.Name, a new record needs to be created with the new record.RecordId
                        recordStatus.RecordId = await recService.GetRecordIdFromUniqueName(recordUniqueName);
                    }

                    // if the record status record id HasValue, it already exists in the database. assigning to the db record, as we need to tell the db to update it
                    if (recordStatus.RecordId.HasValue)
                    {
                        record.Id = recordStatus.RecordId.Value;
                    }
                    return await recService.UpdateOrCreateRecord(record);
                }
            }
        }

        private async Task InsertOrUpdateParametersToDatabase(string outputPath, int recordId, int reportIdx)
        {
            try
            {
                using (var scope = _services.CreateScope())
                {
                    List<ParameterViewModel> list = new List<ParameterViewModel>();
                    var parameterService = scope.ServiceProvider.GetRequiredService<IParameterService>();

                    // reads the parameters from the xml file
                    // this has been updated for multiple nights
                    var data = parameterService.ReadParameters(outputPath, reportIdx);
                    parameterService.XMLParametersToParameterViewModel(list, data);

                    // The parameter service reports through this delegate whether it created or
                    // changed a parameter definition. That sets the flag
                    // TriggerUIChangeIfParametersChanged reads.
                    Action<bool> isModifiedDelegate = (bool isModified) =>
                    {
                        SetHasParamerterChanged(isModified);
                    };

                    await parameterService.CreateParameter(list, isModifiedDelegate);
                    List<ParametersValue> parameterValues = await parameterService.GetParameterValues(data, recordId);
                    await parameterService.UpdateParameterValues(parameterValues);
                }

            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
                MessageHandlerArgs args = new MessageHandlerArgs()
                {
                    Exception = ex,
                };
                MessageHandler?.Invoke(this, args);
            }
        }

        /// <summary>
        /// Returns the dataset model, and assigns the last run time to the dataset if it is null
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        /// <exception cref="KeyNotFoundException"></exception>
        private async Task<DataSet> GetDatasetAndUpdateLastRunFromDataStoreService(Guid id)
        {
            using (var scope = _services.CreateScope())
            {
                var datastoreService = scope.ServiceProvider.GetRequiredService<IDatastoreService>();
                var dataset = await datastoreService.UpdateLastRun(id);
                if (dataset == null)
                {
                    throw new KeyNotFoundException();
                }
                return dataset;
            }
        }

        private async Task<List<Record>> GetAllRecords()
        {
            using (var scope = _services.CreateScope())
            {
                var recordService = scope.ServiceProvider.GetRequiredService<IRecordService>();
                return await recordService.GetAllRecords();
            }
        }

        public void DeleteDirectory(string targetDir)
        {
            if (!Directory.Exists(targetDir))
            {
                return;
            }

            // Read-only attributes are cleared on the directory and each file first, because
            // File.Delete and Directory.Delete fail on read-only items.
            File.SetAttributes(targetDir, FileAttributes.Normal);
            string[] files = Directory.GetFiles(targetDir);
            string[] dirs = Directory.GetDirectories(targetDir);
            foreach (string file in files)
            {
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }

            foreach (string dir in dirs)
            {
                DeleteDirectory(dir);
            }

            // Contents are already removed above, so a non-recursive delete is enough.
            Directory.Delete(targetDir, recursive: false);
        }

        public void ExitWhenFinished()
        {
            this._isExitWhenFinished = true;
        }

        public void Dispose()
        {
            lock (_RecordsLoadingNoxturnalConfigObj)
            {
                // first empty the processing - these keys are what is shown in the UI
                // A copy is walked, as clearing removes entries; the values are the dataset ids.
                foreach (var entry in _RecordsLoadingNoxturnalConfig.ToList())
                {
                    var parentId = entry.Value;
                    ClearLoadingConfigDictionary(parentId);
                    FinishDataset(parentId);
                }
            }
            // then remove all remaining keys that weren't shown in the UI
            _recordManager.RemoveAllKeys();

            _IsRecordProcessRunning = false;
        }

        private void ReloadAppsettingsAndVariables()
        {
            using (var scope = _services.CreateScope())
            {
                _configuration.Reload();
                this._processTimeOut = ProcessTimeOut;
                this._maxTaskWorkers = MaxTaskWorkers;
            }
        }
    }
}
