using BelroNia.Application.Models;

namespace BelroNia.Application.Services
{
    /// <summary>
    /// Scan schedule settings and the startup self-check.
    /// </summary>
    public interface ISettingsService
    {
        void ModifyScanSchedule(ScanScheduleSettings scanSettings);
        ScanScheduleSettings GetScanSchedule();
        Task<Tuple<RecordProgress, string>> NoxturnalCMDVersion();
        /// <summary>
        /// Problems come back as ProcessCheckErrorType flags.
        /// </summary>
        Task<ProcessCheckModel> ProcessCheck();
    }
}
