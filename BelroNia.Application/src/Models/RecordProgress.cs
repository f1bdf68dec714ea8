/*
 * Record process states; Error aliases Failed (4) and AnalyzingFolder aliases Finished (3).
 */
namespace BelroNia.Application.Models
{
    public enum RecordProgress
    {
        WaitingForAction = 1,
        InProgress = 2,
        Finished = 3,
        Failed = 4,
        Cancelled = 5,
        Error = Failed,
        AnalyzingFolder = Finished
    }
}
