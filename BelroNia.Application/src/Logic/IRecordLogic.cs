/*
 * Contract for the record sync engine: syncing datasets or folders, running per-record processes,
 * tracking which datastores are in progress and exiting when every one is done. It raises events
 * for process start, messages, exit and parameter updates, and it is disposable. SyncResult
 * reports the outcome of one dataset sync.
 */
using BelroNia.Application.Dtos;
using BelroNia.Domain.Entities;
using System.Threading.Tasks;

namespace BelroNia.Application.Logic
{
    public interface IRecordLogic : IDisposable
    {

        public event EventHandler<ProccessHandlerArgs> SendProcess;
        public event EventHandler<MessageHandlerArgs> MessageHandler;
        public event EventHandler<ExitHandlerArgs> ExitHandler;
        public event EventHandler<UpdateParameterArgs> UpdateParameters;

        public Task ProcessResultQueue();
        /// <summary>
        /// Takes the handler for finished records and returns a SyncResult.
        /// </summary>
        public Task<SyncResult> SyncOneFolder(DataSet dataset, EventHandler<FinishHandlerArgs> FinishHandler);
        public Task SyncFolder(SyncProcessModel model);
        public bool AllFinished(string id);
        public void RunRecordProcesses( EventHandler<FinishHandlerArgs> RecordProcessHandler);
        public void LoadingConfig(object sender, LoadingConfigFinishArgs args);
        public Task StopSync(string id);
        public void FinishDataset(string parentId);
        public void DeleteFromData(string recPath);
        public void RemoveFromProcess(string parentId);
        public void RemoveFromFolderDicInRecordManager(Guid id);
        public void RecordProcessFinish(object sender, FinishHandlerArgs args);
        public void ClearLoadingConfigDictionary(string parentId);
        public void DeleteDirectory(string targetDir);
        public void ExitWhenFinished();
        public void Initialize();
        public bool IsAllDatastoreFinished { get; }
        public List<Guid> GetCurrentDatastoresInProgress { get; }
        /// <summary>
        /// Nullable, and it also has a separate setter method.
        /// </summary>
        public bool? HasParamerterChanged { get; set; }
        public void SetHasParamerterChanged(bool hasParamerterChanged);
        public Task CheckIfAllTasksAreFinishedAndExit();
    }

    /// <summary>
    /// Success and ProcessInProgress are aliases sharing values 1 and 2, so they compare equal to
    /// CompletedWithoutErrors and ScanningInProcess.
    /// </summary>
    public enum SyncResult
    {
        CompletedWithoutErrors = 1,
        ScanningInProcess = 2,
        Error = 3,
        Success = CompletedWithoutErrors,
        ProcessInProgress = ScanningInProcess
    }
}
