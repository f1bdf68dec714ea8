/*
 * Adds lookups of parameter values by parameter and record id, plus a per-record existence check.
 */
using BelroNia.Domain.Entities;

namespace BelroNia.Application.Interfaces
{
    public interface IParameterValuesRepository : IRepository<ParametersValue>
    {
        Task<ParametersValue> GetParameterValuesFromParameterIdAndRecordId(int parameterId, int recordId);

        Task<bool> AnyItemWithRecordId(int recordId);
    }
}
