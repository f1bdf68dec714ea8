/*
 * Job states matching RecordProgress values 1 to 5, plus ConfigFinished (6).
 */
namespace BelroNia.Application.Types
{
    public enum CLIStatus
    {
        WaitingForAction = 1,
        InProgress = 2,
        Finished = 3,
        Failed = 4,
        Cancelled = 5,
        ConfigFinished = 6
    }
}
