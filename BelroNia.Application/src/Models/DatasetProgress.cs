/*
 * States of a dataset sync, including a separate state for progress that has already met failures.
 */
namespace BelroNia.Application.Models
{
    public enum DatasetProgress
    {
        WaitingForAction = 1,
        InProgress = 2,
        Finished = 3,
        Failed = 4,
        Cancelled = 5,
        InProgressWithFailure = 6
    }
}
