/*
 * Looks up ParametersValue rows by parameter id and record id, either as one exact match or as an
 * existence check.
 */
using Microsoft.EntityFrameworkCore;
using BelroNia.Application.Interfaces;
using BelroNia.Domain.Entities;
using BelroNia.Infrastructure.Persistence;
using System;
using System.Threading.Tasks;

namespace BelroNia.Infrastructure.Repositories
{
    public class ParameterValuesRepository : Repository<ParametersValue>, IParameterValuesRepository
    {
        public ParameterValuesRepository(Context context) : base(context) { }

        public async Task<ParametersValue> GetParameterValuesFromParameterIdAndRecordId(int parameterId, int recordId)
        {
            // Returns null when no row matches, and throws if more than one row shares this pair.
            return await _dbSet.SingleOrDefaultAsync(m => m.ParameterId == parameterId && m.RecordId == recordId);
        }

        public async Task<bool> AnyItemWithRecordId(int recordId)
        {
            // Asks the database only whether a row exists and loads no rows.
            return await _dbSet.AnyAsync(m => m.RecordId == recordId);
        }
    }
}
