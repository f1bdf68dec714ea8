/*
 * Turns a stored preset into a view model by parsing its Data JSON into two things: a flat list of
 * filters, and one header for each entry that matches a stored parameter. The constructor copies
 * the preset's scalar fields and then calls ParseData with the stored parameters, which supply
 * filter ids and the header ids and types.
 */
using BelroNia.Application.Models;
using BelroNia.Domain.Entities;
using System.Text.Json;

namespace BelroNia.Application.ViewModels
{
    public class PresetViewModel
    {
        /// <summary>
        /// parameters may be left null only when Data is empty or parses to an empty list; any
        /// other Data reaches the SingleOrDefault calls on it.
        /// </summary>
        public PresetViewModel(Preset preset, List<Parameter> parameters = null)
        {
            Name = preset.Name;
            Description = preset.Description;
            LastUpdated = preset.LastUpdated;

            Id = preset.Id;

            this.ParseData(preset.Data, parameters);
        }
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsActivated { get; set; }
        public DateTime LastUpdated { get; set; }
        public List<PresetsHeader> Headers { get; set; }

        public List<FilterPresetModel> Filters { get; set; }

        public void ParseData(string data, List<Parameter> parameters = null)
        {
            // Empty data leaves Headers and Filters unchanged, so on a new instance they stay
            // null.
            if (string.IsNullOrEmpty(data))
            {
                return;
            }
            // Invalid JSON throws a JsonException, which propagates out of ParseData and out of
            // the constructor.
            List<PresetDataModel> presetDataModels = JsonSerializer.Deserialize<List<PresetDataModel>>(data);

            this.Headers = new List<PresetsHeader>();

            if (presetDataModels == null || presetDataModels.Count == 0)
            {
                this.Filters = new List<FilterPresetModel>();
                return;
            }


            // Filters from all entries are flattened in entry order. An entry whose FilterModels
            // is null makes SelectMany throw.
            this.Filters = presetDataModels.SelectMany(m => m.FilterModels).ToList();

            for (int i = 0; i < this.Filters.Count; i++)
            {
                if (!string.IsNullOrEmpty(this.Filters[i].ParameterUniqueIdentifier))
                {
                    // SingleOrDefault throws if two stored parameters share a ParameterUniqueId,
                    // and a stored parameter with a null ParameterUniqueId throws on Equals.
                    var matchingParameter = parameters.SingleOrDefault(m => m.ParameterUniqueId.Equals(this.Filters[i].ParameterUniqueIdentifier));
                    if (matchingParameter != null)
                    {
                        this.Filters[i].Id = matchingParameter.Id;
                    }
                }
            }

            for (int i = 0; i < presetDataModels.Count; i++)
            {
                Parameter parameter = parameters.SingleOrDefault(m => m.ParameterUniqueId.Equals(presetDataModels[i].ParameterUniqueId));

                // Fallback: an entry whose unique id matches nothing is looked up by its
                // ParameterName among the stored unique ids. For example, an entry named "A7" with
                // an empty unique id matches a parameter whose unique id is "A7", and the entry's
                // unique id is rewritten to "A7". An entry that matches neither way gets no
                // header, so Headers can be shorter than the entry list.
                if (parameter == null)
                {
                    parameter = parameters.SingleOrDefault(m => m.ParameterUniqueId.Equals(presetDataModels[i].ParameterName));
                    if (parameter == null)
                    {
                        continue;
                    }
                    presetDataModels[i].ParameterUniqueId = parameter.ParameterUniqueId;
                }

                this.Headers.Add(new PresetsHeader
                {
                    Id = parameter?.Id ?? 0,
                    ParameterName = presetDataModels[i].ParameterName,
                    ParameterUniqueId = presetDataModels[i].ParameterUniqueId,
                    IsIdentifier = presetDataModels[i].IsIdentifier,
                    FilterType = (parameter?.Type ?? 1)
                });
            }
        }
    }

    /// <summary>
    /// Describes one preset column, taking its id and filter type from the matched stored
    /// parameter.
    /// </summary>
    public class PresetsHeader
    {
        public int Id { get; set; }
        public string ParameterName { get; set; }
        public string ParameterUniqueId { get; set; }
        public bool IsIdentifier { get; set; }
        public int FilterType { get; set; }
    }
}
