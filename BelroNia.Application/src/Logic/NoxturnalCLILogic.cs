/*
 * Runs the Noxturnal executable, whose path comes from the application logic, through
 * ProcessCLILogic in two modes: listing the available reports, and producing one report as a PDF.
 * Both methods create a per-recording folder under the "Report" folder of the roaming app-data
 * path, named after the last segment of the recording path. Each then fills a status model with
 * the record id, paths and command arguments, and awaits BuildWorkItem. Their result comes through
 * a TaskCompletionSource that the process logic's FinishHandler event completes, so the return
 * waits for that event and not only for BuildWorkItem. The report list is also published on the
 * event bus with the record id once the loading step 1 messages arrive.
 */
using BelroNia.Application.Constants;
using BelroNia.Application.Handlers;
using BelroNia.Application.Interfaces;
using BelroNia.Application.Models;
using BelroNia.Application.Services;
using System.Text;

namespace BelroNia.Application.Logic
{

    public class NoxturnalCLILogic : NoxturnalCLILogicBase, INoxturnalCLILogic
    {
        private IPathConstants _pathconstants;
        private IApplicationLogic _applicationLogic;
        private IEventBusService _eventBusService;
        public event EventHandler<IReportListHandler> SendReportList;
        public NoxturnalCLILogic(IPathConstants pathconstants, IApplicationLogic applicationLogic, IEventBusService eventBusService)
        {
            _pathconstants = pathconstants;
            _applicationLogic = applicationLogic;
            _eventBusService = eventBusService;
        }
        /// <summary>
        /// Returns the status model delivered by FinishHandler; the report names reach callers only
        /// through the event bus, not through this return value.
        /// </summary>
        public async Task<IStatusModel> CLI2ReportList(NoxturnalCLIModel model, String recordingPath)
        {
            var tcs = new TaskCompletionSource<IStatusModel>();
            IStatusModel statusModel = new StatusCLIModel();
            statusModel.Id = model.RecordId;
            statusModel.Path = recordingPath;
            var appDataRoamingPath = _pathconstants.AppDataRoamingPath;
            if (Directory.Exists(Path.Combine(appDataRoamingPath, "Report")))
            {
                Directory.CreateDirectory(Path.Combine(appDataRoamingPath, "Report"));
            }
            // Path.GetFileName takes the last path segment, so C:\data\rec01 gives Report\rec01,
            // while a path ending in a separator gives an empty name and resolves to the Report
            // folder itself.
            var outputDir = Path.Combine(appDataRoamingPath, "Report", Path.GetFileName(recordingPath));
            if (!Directory.Exists(outputDir))
            {
                Directory.CreateDirectory(outputDir);
            }
            statusModel.OuputPath = outputDir;
            statusModel.ProcessArgs = "/preferences";

            var applicationPath = _applicationLogic.GetNoxturnalApplicationPath();

            statusModel.IsOutPut = false;
            // Two minutes, which is 120000 ms, passed to ProcessCLILogic as its time-out.
            var timeOut = (int)new TimeSpan(0, 2, 0).TotalMilliseconds;
            using (var processLogic = new ProcessCLILogic(applicationPath, statusModel, _pathconstants, timeOut))
            {
                EventHandler<LoadingStepCLIArgs>? loadingConfigFinish = null;
                // The handler is set to null first so the lambda can refer to itself and
                // unsubscribe; only step 1 is parsed, and detaching keeps the list from being
                // published again.
                loadingConfigFinish = (sender, e) =>
                {
                    if (e.Step == 1)
                    {
                        List<string> listReport = ParseCLI2ReportList(e.Messages);
                        processLogic.LoadingConfigFinish -= loadingConfigFinish;

                        _eventBusService.PublishReportList(new ReportListHandler()
                        {
                            Id = statusModel.Id,
                            ReportList = listReport
                        });
                    }
                };
                processLogic.LoadingConfigFinish += loadingConfigFinish;
                processLogic.FinishHandler += (sender, args) =>
                {
                    Console.WriteLine("Get Report From directory, convert to JSON");
                    tcs.TrySetResult(args.StatusModel);
                };
                await processLogic.BuildWorkItem();
            }
            return await tcs.Task;
        }
        /// <summary>
        /// Produces one report into the per-recording folder and returns the path the program is
        /// expected to write, which is outputDir plus the report name plus "_1.pdf".
        /// </summary>
        public async Task<string> CLI2Report(NoxturnalCLIModel model, String recordingPath)
        {
            var tcs = new TaskCompletionSource<string>();

            IStatusModel statusModel = new StatusCLIModel();
            statusModel.Id = model.RecordId;
            statusModel.Path = recordingPath;
            var appDataRoamingPath = _pathconstants.AppDataRoamingPath;
            if (Directory.Exists(Path.Combine(appDataRoamingPath, "Report")))
            {
                Directory.CreateDirectory(Path.Combine(appDataRoamingPath, "Report"));
            }
            var outputDir = Path.Combine(appDataRoamingPath, "Report", Path.GetFileName(recordingPath));
            if (!Directory.Exists(outputDir))
            {
                Directory.CreateDirectory(outputDir);
            }

            var outputPath = Path.Combine(outputDir, model.Arg + "_1.pdf");

            // The trailing separator stops a sibling folder such as rec01x from passing as inside
            // rec01; a report name like ..\x resolves to Report\x_1.pdf and is rejected.
            var fullOutputDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(outputDir)) + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(outputPath).StartsWith(fullOutputDir, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Report name resolves outside the report output directory.", nameof(model));
            }

            // Removing an earlier file means a PDF found after the run was written by this run.
            if ( File.Exists(outputPath ) ) {
                File.Delete(outputPath);
            }

            statusModel.OuputPath = outputDir;
            statusModel.ProcessArgs = "/report " + QuoteArgument(model.Arg);

            var applicationPath = _applicationLogic.GetNoxturnalApplicationPath();

            statusModel.IsOutPut = false;
            var timeOut = (int)new TimeSpan(0, 2, 0).TotalMilliseconds;
            using (var processLogic = new ProcessCLILogic(applicationPath, statusModel, _pathconstants, timeOut))
            {
                processLogic.FinishHandler += (sender, args) =>
                {
                    Console.WriteLine("Get Report From directory, convert to JSON");
                    var outputPath = Path.Combine(outputDir, model.Arg + "_1.pdf");
                    tcs.TrySetResult(outputPath);
                };
                await processLogic.BuildWorkItem();
            }
            return await tcs.Task;
        }
        /// <summary>
        /// Wraps the value in double quotes using Windows command-line escaping, where backslashes
        /// are doubled only before a quote or the closing quote: a\"b becomes "a\\\"b", dir\
        /// becomes "dir\\", and null becomes "".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            var sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (var c in value ?? string.Empty)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                sb.Append(c);
            }
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }
        /// <summary>
        /// Keeps the text after the case-sensitive prefix Report= on each line and skips all other
        /// lines, so Report=Sleep Summary gives Sleep Summary; a null list throws on enumeration.
        /// </summary>
        public List<string> ParseCLI2ReportList(List<string> message)
        {
            var rtn = new List<string>();
            foreach (var item in message)
            {
                if (item.StartsWith("Report="))
                {
                    var subString = item.Substring("Report=".Length);
                    rtn.Add(subString);
                }
            }
            return rtn;
        }
    }

    public class NoxturnalCLILogicBase : IDisposable
    {

        protected virtual void FinishHandler(Object? sender, FinishHandlerArgs args)
        {
            Console.WriteLine("Finished");
            this.Dispose();
        }

        /// <summary>
        /// Has an empty body, so the Dispose call in FinishHandler releases nothing.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
