/*
 * Holds one static error code string for callers to share.
 */
namespace BelroNia.Application.Constants
{
    public static class ErrorConstants
    {
        public static readonly string StatusUpdateNull = "E.1.0";
    }
}
