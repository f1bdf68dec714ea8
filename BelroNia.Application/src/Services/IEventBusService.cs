/*
 * Event hub contract that pairs each event with a Publish method: one carries export progress as
 * an int and the other carries report lists.
 */
using BelroNia.Application.Handlers;

namespace BelroNia.Application.Services
{
    public interface IEventBusService
    {
        event EventHandler<int> ExportProgress;
        void PublishExportProgress(int progress);
        event EventHandler<ReportListHandler> SendReportList;
        void PublishReportList(ReportListHandler reportList);

    }
}
