/*
 * Automatic scan schedule; NextScan gives the next run from the last scan, a day interval and an
 * optional daily time, or null when automatic scanning is off.
 */
namespace BelroNia.Application.Models
{
    public class ScanScheduleSettings
    {
        public DateTime? LastAutomaticScanning { get; set; }

        public bool? IsScanning { get; set; }

        public DateTime? DailyTime { get; set; }

        public int ScanIntervalDays { get; set; } = 1;

        public DateTime? NextScan
        {
            get
            {
                if (!IsAutomaticScanning)
                {
                    return null;
                }

                DateTime lastScan = LastAutomaticScanning ?? DateTime.Now.AddDays(-ScanIntervalDays);

                // With a daily time, the next scan is that time of day on the last scan's date
                // plus the interval, even if already past.
                if (DailyTime.HasValue)
                {
                    return lastScan.Date.AddDays(ScanIntervalDays).Add(DailyTime.Value.TimeOfDay);
                }

                DateTime nextScan = lastScan.AddDays(ScanIntervalDays);

                return (nextScan <= DateTime.Now) ? nextScan.AddDays(ScanIntervalDays) : nextScan;
            }
        }

        public bool IsAutomaticScanning { get; set; } = true;
    }
}
