/*
 * Contract for running Noxturnal command-line jobs that produce either a report list or a single
 * report, and for parsing report-list output.
 */
using BelroNia.Application.Interfaces;
using BelroNia.Application.Models;

namespace BelroNia.Application.Logic
{
    public interface INoxturnalCLILogic
    {
        List<string> ParseCLI2ReportList(List<string> message);
        /// <summary>
        /// The report-list form returns a status model, while the single-report form returns a
        /// string.
        /// </summary>
        Task<IStatusModel> CLI2ReportList(NoxturnalCLIModel model, string fullPath);
        Task<string> CLI2Report(NoxturnalCLIModel model, string fullPath);
    }
}
