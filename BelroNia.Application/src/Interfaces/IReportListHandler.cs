namespace BelroNia.Application.Interfaces
{
    /// <summary>
    /// Interface for returning a list of items.
    /// </summary>
    public interface IReportListHandler
    {
        List<string> ReportList { get; set; }

        /// <summary>
        /// Identifies which list the subscriber receives.
        /// </summary>
        int Id { get; set; }
    }
}
