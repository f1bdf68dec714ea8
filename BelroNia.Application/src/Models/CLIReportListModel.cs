/*
 * A CLI report entry that adds a Name and an Arg string, both empty by default.
 */
namespace BelroNia.Application.Models;

public class CLIReportListModel : CLIReportBaseModel
{
    public string Name { get; set; } = string.Empty;
    public string Arg { get; set; } = string.Empty;

}
