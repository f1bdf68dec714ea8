/*
 * Describes a preset parameter column with an optional name, an Id and optional filters.
 */
using System.Collections.Generic;

namespace BelroNia.Application.Models;

public class PresetHeadModel
{
    public string? ParameterName { get; set; }
    public int Id { get; set; }
    public List<FilterModel>? Filters { get; set; }
}
