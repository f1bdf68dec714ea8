/*
 * Describes a CLI work item for one record; TypeCLI casts the raw integer Type to NoxturnalCLIType
 * without checking that the value is defined.
 */
using BelroNia.Application.Constants;
using BelroNia.Application.Types;
using Serilog;

namespace BelroNia.Application.Models;

public class NoxturnalCLIModel
{
    public int RecordId { get; set; }
    public int Type { get; set; }
    public string Arg { get; set; } = string.Empty;
    public NoxturnalCLIType TypeCLI => (NoxturnalCLIType)Type;
}
