/*
 * Finds a Preset by its Name through the generic base repository.
 */
using Microsoft.EntityFrameworkCore;
using BelroNia.Application.Interfaces;
using BelroNia.Domain.Entities;
using BelroNia.Infrastructure.Persistence;
using System;
using System.Threading.Tasks;

namespace BelroNia.Infrastructure.Repositories
{
    public class PresetRepository : Repository<Preset>, IPresetRepository
    {
        public PresetRepository(Context context) : base(context) { }

        public async Task<Preset> GetPresetByName(string name)
        {
            // Returns null if no preset has this name, and throws if two presets share it.
            return await _dbSet.SingleOrDefaultAsync(m => m.Name == name);
        }
    }
}
