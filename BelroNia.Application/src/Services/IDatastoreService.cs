/*
 * Contract for managing datastores stored as DataSet entities: creating them from file paths,
 * listing, updating, removing, syncing folders and recording run status and counts.
 */
using BelroNia.Application.ViewModels;
using BelroNia.Domain.Entities;

namespace BelroNia.Application.Services
{
    public interface IDatastoreService : IDisposable
    {
        Task AddSingleDataset(DataSet item);
        Task CreateDataSet(string[] files, Action<string> errorMessage);
        string Errors(List<Dtos.RecordDto> records);
        /// <summary>
        /// The filter flag defaults to false, and it also accepts null.
        /// </summary>
        Task<List<DatastoreViewModel>> GetAllDatastoreItems(bool? onlyActivatedFolders = false);
        Task<List<string>> GetActiveDatastores();
        Task<DataSet> GetSingleDataset(Guid id);
        Task<List<int>> GetRecordsFromDatastore(List<string> datastoreIds);
        Task FolderSync(SyncProcessModel model);
        Task Remove(string id);
        Task<DatastoreViewModel> UpdateDatastore(DatastoreViewModel model);
        Task<DataSet> UpdateLastRun(Guid id);
        /// <summary>
        /// The success count is required, while the record count, the failed count and the error
        /// message may be null.
        /// </summary>
        Task UpdateStatus(Guid id, int status, int success, int? recordCount, int? failed, string? errorMessage = null);
        Task UpdateStatusById(Guid id, int status);
    }
}
