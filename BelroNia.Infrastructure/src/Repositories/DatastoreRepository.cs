/*
 * Queries and updates DataSet rows through the base repository's _dbSet and _context. It reads the
 * active sets, projects every set to DataSetDto, fetches one set by Id, and stamps LastRun
 * followed by a save.
 */
using Microsoft.EntityFrameworkCore;
using BelroNia.Application.Dtos;
using BelroNia.Application.Interfaces;
using BelroNia.Domain.Entities;
using BelroNia.Infrastructure.Persistence;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BelroNia.Infrastructure.Repositories
{
    public class DatastoreRepository : Repository<DataSet>, IDatastoreRepository
    {
        public DatastoreRepository(Context context) : base(context) { }

        public async Task<List<DataSet>> GetActiveDatasets()
        {
            return await _dbSet.Where(m => m.Active == true).ToListAsync();
        }

        public async Task<List<DataSetDto>> GetFilteredDatasets()
        {
            // The projection runs inside the query, so only these six columns are read, and every
            // row is returned with no Active filter.
            return await _dbSet.Select(m => new DataSetDto
            {
                Id = m.Id,
                FolderPath = m.FolderPath,
                Name = m.Name,
                Active = m.Active,
                Count = m.Count,
                LastRun = m.LastRun
            }).ToListAsync();
        }

        public async Task<DataSet> UpdateLastRun(Guid id)
        {
            // FindAsync returns an already tracked instance, if there is one, before it queries
            // the database.
            var dataset = await _dbSet.FindAsync(id);
            if (dataset == null)
                throw new KeyNotFoundException($"Dataset with ID {id} not found.");


            dataset.LastRun = DateTime.UtcNow; // Aggiorna il timestamp
            // Update marks every property as modified, so the save writes all columns, not only
            // LastRun.
            _dbSet.Update(dataset);
            await _context.SaveChangesAsync(); // Salva le modifiche

            return dataset;
        }

        public async Task<DataSet> GetDatasetById(Guid id)
        {
            return await _dbSet
                .AsQueryable()
                .FirstOrDefaultAsync(x => x.Id == id);
        }
    }
}
