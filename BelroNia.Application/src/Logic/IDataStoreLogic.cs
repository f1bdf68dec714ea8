/*
 * Contract for scanning datastore folders: checking that a path is reachable, finding leaf
 * directories holding NDB files, checking a new folder against stored ones, and listing record
 * names.
 */
using BelroNia.Application.Models;

namespace BelroNia.Application.Logic
{
    public interface IDataStoreLogic
    {
        Task<bool> CheckIfDirectoryExistWithPing(string path);
        NDBFileModel GetLeafDirectoriesWithNdbFiles(string rootFolder, int timeout);
        bool CanAddFolder(string newFolder, List<string> storedFolders);
        Task<Tuple<bool, string>> GetAllRecordNamesFromPath(string path);
        /// <summary>
        /// Streaming form that hands directories to an async callback in batches, 5000 by default,
        /// and accepts a cancellation token.
        /// </summary>
        Task GetLeafDirectoriesWithNdbFilesAsync(string rootFolder,Func<List<string>,bool,Task> progressCallback, int batchSize = 5000, CancellationToken cancellationToken = default); 
    }
}
