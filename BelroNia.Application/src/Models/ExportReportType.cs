/*
 * Export file format: none, Excel or CSV, with None as zero.
 */
namespace BelroNia.Application.Models
{
    public enum ExportReportType
    {
        None = 0,
        Excel = 1,
        CSV = 2
    }
}
