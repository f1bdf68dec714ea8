/*
 * Adds record lookups by dataset, unique name and file path on top of the generic repository, each
 * run as a query through the shared context.
 */
using Microsoft.EntityFrameworkCore;
using BelroNia.Application.Dtos;
using BelroNia.Application.Extensions;
using BelroNia.Application.Interfaces;
using BelroNia.Domain.Entities;
using BelroNia.Infrastructure.Persistence;

namespace BelroNia.Infrastructure.Repositories
{
    public class RecordRepository : Repository<Record>, IRecordRepository
    {
        public RecordRepository(Context context) : base(context)
        {
        }

        public async Task<List<Record>> GetRecordsByDatasetId(Guid id)
        {
            return await _dbSet.Where(m => m.DatasetId.Equals(id)).ToListAsync();
        }

        public async Task<Record> GetRecordByRecordUniqueName(string uniqueName)
        {
            // Returns null when no record has the name and throws if more than one does.
            return await _dbSet.SingleOrDefaultAsync(m => m.RecordUniqueName.Equals(uniqueName));
        }

        public async Task<List<string>> GetRecordUniqueNamesByDatasetIdAsync(Guid datasetId)
        {
            // Projects to the name alone, so only that column is read.
            return await _context.Records
                .Where(m => m.DatasetId == datasetId)
                .Select(m => m.RecordUniqueName)
                .ToListAsync();
        }

        public async Task<List<RecordDto>> GetRecordsThatContainFollowingRecordNames(List<string> recordNames, int batchSize = 1000)
        {
            List<RecordDto> results = new();

            // Names are queried in the groups Batch yields, keeping each IN list sent to SQL
            // Server bounded by batchSize; an empty list runs no query and returns an empty
            // result, and a name repeated in different groups yields its record twice.
            foreach (var batch in recordNames.Batch(batchSize))
            {
                List<RecordDto> batchResult = await _context.Records
                    .Where(r => batch.Contains(r.RecordUniqueName))
                    .Select(r => new RecordDto()
                    {
                        Id = r.Id,
                        RecordUniqueName = r.RecordUniqueName,
                        IsSynced = r.IsSynced,
                        ErrorStatus = r.ErrorStatus,
                        DatasetId = r.DatasetId,
                    })
                    .ToListAsync();

                results.AddRange(batchResult);
            }

            return results;
        }

        public async Task<List<Record>> GetRecordsByPathCollection (List<string> fullPaths)
        {
            // All paths go into one query, with no batching.
            return await _context.Records.Where(m => fullPaths.Contains(m.FullPath)).ToListAsync();
        }

    }
}
