/*
 * A CLI report entry that adds only a Name, which is empty by default.
 */
namespace BelroNia.Application.Models;

public class CLIReportModel : CLIReportBaseModel
{
    public string Name { get; set; } = string.Empty;
}
