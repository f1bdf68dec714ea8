/*
 * A filter as stored in a preset, keyed by parameter unique identifier; Value and the identifier
 * have no initializer, so both are null until set.
 */
using BelroNia.Application.Types;

namespace BelroNia.Application.Models;

public class FilterPresetModel : IFilter
{
    public UnitOptionType UnitOptionType { get; set; }
    public string Value { get; set; }
    public string ParameterUniqueIdentifier { get; set; }
    public int? Id { get; set; }

}
