/*
 * Gathers a report list of name and description pairs, its status result, and a PDF path.
 */
using BelroNia.Application.Interfaces;
using BelroNia.Domain.Entities;

namespace BelroNia.Application.ViewModels
{
    public class NoxturnalCLIViewModel
    {
        public List<CLIReportItemViewModel> ReportList { get; set; }
        public IStatusModel ReportListResult { get; set; }
        public string PDFPath { get; set; }
    }
    public class CLIReportItemViewModel
    {
        public string name { get; set; }
        public string description { get; set; }
    }
}
