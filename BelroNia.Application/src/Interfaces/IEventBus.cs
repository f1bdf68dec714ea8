using BelroNia.Application.Handlers;

namespace BelroNia.Application.Interfaces
{
    /// <summary>
    /// Create an eventbus interface that can be used to publish and subscribe to events between windows fast across the application. 
    /// </summary>
    public interface IEventBus
    {
        /// <summary>
        /// Export progress value raised between windows.
        /// </summary>
        event EventHandler<int> ExportProgress;

        void PublishExportProgress(int progress);

        event EventHandler<ReportListHandler> SendReportList;

        void PublishReportList(ReportListHandler reportList);
    }
}
