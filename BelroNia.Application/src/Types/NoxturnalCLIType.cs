/*
 * Which command-line output to request: a report list or one report.
 */
namespace BelroNia.Application.Types
{
    public enum NoxturnalCLIType
    {
        ReportList = 1,
        Report = 2
    }
}
