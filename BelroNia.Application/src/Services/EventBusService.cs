/*
 * Relays export progress values and report lists to subscribed handlers. Publishing with no
 * subscribers does nothing because of the null-conditional invoke.
 */
using BelroNia.Application.Handlers;

namespace BelroNia.Application.Services;
public class EventBusService : IEventBusService
{
	public event EventHandler<int>? ExportProgress;

	public void PublishExportProgress(int progress)
	{
		ExportProgress?.Invoke(this, progress);
	}

	public event EventHandler<ReportListHandler>? SendReportList;

	public void PublishReportList(ReportListHandler reportList)
	{
		SendReportList?.Invoke(this, reportList);
	}

}
