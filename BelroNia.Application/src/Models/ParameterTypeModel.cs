using BelroNia.Application.Types;

namespace BelroNia.Application.Models;

/// <summary>
/// A raw value classified by ParameterValueLogic: its unit type, the raw text, and the number
/// (seconds for time spans) or date read from it.
/// </summary>
public class ParameterTypeModel
{
    public UnitType Type { get; set; }
    public string? ValueString { get; set; }
    public decimal? ValueNumeric { get; set; }
    public DateTime? ValueDateTime { get; set; }
}
