/*
 * Bit flags for check failures, so several can be combined in one value.
 */
namespace BelroNia.Application.Models
{
    [Flags]
    public enum ProcessCheckErrorType
    {
        ConnectionStringNotFound = 1,
        DatabaseConnectionError = 2,
        HasNotPermissionToDatabasee = 4,
        PresetListError = 8,
        UserConfig = 16,
        CouldNotGetDefaultParameters = 32,
        NoParametersFromNoxturnal = 64,
        PresetListMissingDefault = 128,
        NoxturnalCLINotWorking = 256,
        UnknownError = 512,
        /// <summary>
        /// None has its own bit, 1024, rather than zero, so a zero value is not None.
        /// </summary>
        None = 1024,
        MimimumVersionNotFulfilled = 2048,
        NoxturnalNotRunning = 4096,
        /// <summary>
        /// Alias that shares 512 with UnknownError.
        /// </summary>
        Unkown = UnknownError
    }
}
