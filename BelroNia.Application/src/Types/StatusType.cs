/*
 * Outcome flag for a status: normal, cancelled or error.
 */
namespace BelroNia.Application.Types
{
    public enum StatusType
    {
        Normal = 1,
        IsCancelled = 2,
        IsError = 3
    }
}
