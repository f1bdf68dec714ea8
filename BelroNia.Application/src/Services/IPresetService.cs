/*
 * Contract for saved presets: listing them, reading one as a view model or as an entity, saving,
 * deleting, and importing from or exporting to a file.
 */
using BelroNia.Application.Models;
using BelroNia.Application.ViewModels;
using BelroNia.Domain.Entities;

namespace BelroNia.Application.Services
{
    public interface IPresetService :IDisposable
    {
        Task Export(PresetExportModel model);
        Task<bool> Delete(int id);
        Task<PresetViewModel> GetPresetById(int id);
        Task<List<PresetViewModel>> GetPresetList();
        /// <summary>
        /// Nullable result, so there may be no entity for the given id.
        /// </summary>
        Task<Preset?> GetPresetEntityById(int id);
        /// <summary>
        /// Returns the id of the preset the import creates.
        /// </summary>
        Task<int> Import(string file);
        Task<int> SaveOrUpdatePreset(PresetModel model);

    }
}
