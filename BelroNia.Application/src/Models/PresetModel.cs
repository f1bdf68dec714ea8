/*
 * Describes a preset as a name, an optional description, an Id and a list of data entries. The
 * JSON form of that list is produced on demand, and ToPreset packs all of it into a domain Preset
 * entity.
 */
using BelroNia.Application.Interfaces;
using BelroNia.Application.ViewModels;
using System.Collections.Generic;
using System.Diagnostics.Metrics;
using System.Text.Json;

namespace BelroNia.Application.Models;

public class PresetModel
{
    public PresetModel()
    {
        Name = string.Empty;
        Data = new List<PresetDataModel>();
    }

    public string Name { get; set; }
    public string? Description { get; set; }
    public int Id { get; set; }

    public List<PresetDataModel> Data { get; set; }

    /// <summary>
    /// Serializes Data again on every read with System.Text.Json, so the result always reflects the
    /// list's current contents.
    /// </summary>
    public string JSONData => JsonSerializer.Serialize(Data);

    /// <summary>
    /// Uses the same serializer on the same list as JSONData, so the entity's Data string matches
    /// JSONData at the moment of the call.
    /// </summary>
    public Domain.Entities.Preset ToPreset()
    {
        string json = JsonSerializer.Serialize(Data);

        return new Domain.Entities.Preset() { Name = this.Name, Description = this.Description, Id = this.Id, Data = json };
    }
}
