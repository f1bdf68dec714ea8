/*
 * Extends the generic record repository with queries by dataset id, unique name, record names and
 * full paths.
 */
using BelroNia.Application.Dtos;
using BelroNia.Domain.Entities;

namespace BelroNia.Application.Interfaces
{
    public interface IRecordRepository : IRepository<Record>
    {
        Task<List<Record>> GetRecordsByDatasetId(Guid id);

        Task<Record?> GetRecordByRecordUniqueName(string uniqueName);

        Task<List<string>> GetRecordUniqueNamesByDatasetIdAsync(Guid datasetId);

        /// <summary>
        /// batchSize defaults to 1000, so implementations can split long name lists into chunks of
        /// that size.
        /// </summary>
        Task<List<RecordDto>> GetRecordsThatContainFollowingRecordNames(List<string> recordNames, int batchSize = 1000);

        Task<List<Record>> GetRecordsByPathCollection(List<string> fullPaths);
    }
}
