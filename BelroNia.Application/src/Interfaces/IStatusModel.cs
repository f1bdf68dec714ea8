/*
 * Contract for the status of one queued command-line job: its input path, output location and file
 * name, arguments, retry count, error details and CLIStatus value.
 */
namespace BelroNia.Application.Interfaces
{
    public interface IStatusModel
    {
        string Path { get; set; }
        DateTime DateAdded { get; set; }
        int? ErrorStatus { get; set; }
        string? ErrorMessage { get; set; }
        int RetryProcessCount { get; set; }
        string OuputPath { get; set; }
        bool IsOutPut { get; set; }
        string OutputFileName { get; set; }
        Types.CLIStatus Status { get; set; }
        int Id { get; set; }
        string ProcessArgs { get; set; }
    }
}
