/*
 * Export scope choice, where zero means the export was cancelled.
 */
namespace BelroNia.Application.Models
{
    public enum ExportType
    {
        Cancel = 0,
        SelectedParameters = 1,
        All = 2
    }
}
