/*
 * Contract for the in-memory queue of records per dataset: adding a dataset's records, taking the
 * next record, marking records finished or failed, cancelling, and reporting statuses, start times
 * and timing text.
 */
using BelroNia.Application.Dtos;

namespace BelroNia.Application.Models
{
    public interface IRecordManager
    {
        /// <summary>
        /// Takes directory and database record lists for one dataset, plus an int action code and
        /// two flags.
        /// </summary>
        List<RecordStatus> AddDataSet(Guid dataSetId, List<string> recordInDirectories, List<RecordDto> recordsDBList, int action, bool isDirectorySearchFinished, bool first);
        List<RecordStatus> GetRecordStatuses(Guid id);
        bool RecordExist { get; }
        RecordStatus NextRecord { get; }
        StatusModel GetStatus(Guid id);
        void RemoveFromFolderDic(Guid key);
        void RemoveAllKeys();
        void RecordFinished(string recPath, RecordProgress progress, Guid datasetId);
        void RecordFailed(string recPath, string errorMessage, Guid datasetId);
        int GetCurrentProcess(string parentId);
        void CancelDataSet(Guid id);
        DateTime GetStartTime(Guid id);
        string GetTimeInformation(Guid id, int total, int? failed, int success);
        bool AllFinished { get; }
        List<Guid> DatastoresInProgress { get; }
    }
}
