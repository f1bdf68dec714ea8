/*
 * Holds the view models for a list of presets. It also defines PresetDataModel, the shape of each
 * per-parameter entry that PresetViewModel.ParseData reads from a preset's Data JSON.
 */
using BelroNia.Application.Models;
using BelroNia.Domain.Entities;
using System.Text.Json;

namespace BelroNia.Application.ViewModels
{
    public class PresetListViewModel
    {
        /// <summary>
        /// Builds each preset against the stored parameters, as PresetService does.
        /// </summary>
        public PresetListViewModel(List<Preset> presets, List<Parameter> parameters)
        {
            this.PresetDataModels = new List<PresetViewModel>();
            // Produces one PresetViewModel per preset, in the same order, each parsed against the
            // same parameter list.
            for (int i = 0; i < presets.Count; i++)
            {
                this.PresetDataModels.Add(new PresetViewModel(presets[i], parameters));
            }
        }
        public List<PresetViewModel> PresetDataModels { get; set; }
    }

    public class PresetDataModel
    {
        public PresetDataModel()
        {
            // Starts empty, so an entry whose JSON omits FilterModels still flattens in ParseData.
            // An explicit JSON null replaces the list with null.
            FilterModels = new List<FilterPresetModel>();
        }
        public string ParameterName { get; set; }
        public string ParameterUniqueId { get; set; }
        public int FilterType { get; set; }
        public bool IsIdentifier { get; set; }
        public List<FilterPresetModel> FilterModels { get; set; }
    }
}
