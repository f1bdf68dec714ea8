/*
 * One filter on a parameter: a unit option, an optional value text and an Id.
 */
using BelroNia.Application.Constants;
using BelroNia.Application.Types;

namespace BelroNia.Application.Models;

public class FilterModel : IFilter
{
    public UnitOptionType UnitOptionType { get; set; }
    public string? Value { get; set; }
    public int Id { get; set; }
}
