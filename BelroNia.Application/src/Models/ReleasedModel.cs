/*
 * Release information held as strings: date, version, runtime component versions and the current
 * operating system.
 */
namespace BelroNia.Application.Models
{
    public class ReleasedModel
    {
        public string Date { get; set; }
        public string Version { get; set; }

        public string ElectronVersion { get; set; }

        public string ChromeVersion { get; set; }

        public string V8 { get; set; }

        public string CurrentOS { get; set; }
    }
}
