/*
 * Holds a string list named ReportList and an integer Id for IReportListHandler.
 */
using BelroNia.Application.Interfaces;

namespace BelroNia.Application.Handlers;

public class ReportListHandler : IReportListHandler
{
    public List<string> ReportList { get; set; }
    public int Id { get; set; }
}
