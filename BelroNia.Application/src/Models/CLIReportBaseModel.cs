/*
 * Base for CLI report entries, with an integer Type and an optional Id.
 */
namespace BelroNia.Application.Models;

public class CLIReportBaseModel
{
    public int Type { get; set; }
    public int? Id { get; set; }
}
