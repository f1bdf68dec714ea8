/*
 * Adds a name lookup to the generic preset repository; it may return null.
 */
using BelroNia.Domain.Entities;

namespace BelroNia.Application.Interfaces
{
    public interface IPresetRepository : IRepository<Preset>
    {
        Task<Preset?> GetPresetByName(string name);
    }
}
