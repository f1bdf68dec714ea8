/*
 * Holds the save-dialog choices for an export; EXT gives "xlsx" for Excel and "csv" for every
 * other report type.
 */
namespace BelroNia.Application.Models;

public class ExportSaveDialog
{
    public ExportType Type { get; set; }
    public ExportReportType ExportReportType { get; set; }
    public string OutputPath { get; set; } = string.Empty;
    public string EXT => ExportReportType == ExportReportType.Excel ? "xlsx" : "csv";
}
