/*
 * Connects the .NET side of an Electron desktop app to its web renderer. It creates the main
 * window and several secondary windows, and registers IPC channels that turn renderer messages
 * into native dialogs and calls into application services. It also pushes progress and report
 * events back to the renderer over IPC. Each service call opens its own DI scope from the scope
 * factory, so scoped services live for one operation only. Errors from several paths go through
 * HandlingError into a concurrent queue, which a three-second timer drains. RunElectron builds the
 * window and menu, and Events registers the handlers; calling Events again would add every
 * record-logic and event-bus subscription a second time.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using ElectronNET.API;
using ElectronNET.API.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using BelroNia.Application.Constants;
using BelroNia.Application.Logic;
using BelroNia.Application.Models;
using BelroNia.Application.Services;
using BelroNia.Application.Types;
using BelroNia.Application.ViewModels;
using BelroNia.Domain.Entities;
using BelroNia.Electron.Models;
using BelroNia.Electron.Services;
using Serilog;
using DataSet = BelroNia.Domain.Entities.DataSet;

namespace BelroNia.Electron.Services;
using Electron = ElectronNET.API.Electron;

/// <summary>
/// Holds window ids, dialog flags and browser version strings that IPC callbacks, UI events and the
/// timer thread all touch. Only the exception queue is a concurrent collection; the other fields
/// are plain and unsynchronized.
/// </summary>
public sealed class ElectronService : IElectronService, IDisposable
{
    /// <summary>
    /// Starting the timer here means ProcessQueue runs on a thread-pool thread from construction
    /// on, with a due time of zero and a three-second period, even before any window exists.
    /// </summary>
    public ElectronService(
        IServiceScopeFactory scopeFactory,
        IRecordLogic recordLogic,
        IConfiguration configuration,
        IApplicationLogic applicationLogic,
        IPathConstants pathConstants,
        IEventBusService eventBus)
    {
        _scopeFactory = scopeFactory;
        _recordLogic = recordLogic;
        _applicationLogic = applicationLogic;
        _isBrowseWindowOpen = false;
        // The select-directory and select-file handlers set these flags while their native open
        // dialog is awaited, so a second request that arrives meanwhile is ignored instead of
        // opening a second dialog.
        _isSelectDirectoryOpen = false;
        _isSelectFileWindowOpen = false;
        _configuration = configuration;
        _isBelroNiaWindowOpen = false;
        _pathConstants = pathConstants;
        _reportWindowIds = new ();
        _eventBusService = eventBus;

        // The first tick fires immediately and then every three seconds, so a queued exception is
        // shown at the next tick rather than at the moment it is enqueued.
        _errorTimer = new Timer(ProcessQueue, null, TimeSpan.Zero, ErrorWindowTimeSpan);
    }
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IRecordLogic _recordLogic;
    private readonly IApplicationLogic _applicationLogic;
    private readonly IPathConstants _pathConstants;
    private readonly IEventBusService _eventBusService;
    private bool _isBrowseWindowOpen;
    private bool _isSelectFileWindowOpen;
    private bool _isSelectDirectoryOpen;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// These three stay null until the renderer sends updateBrowserVersion; GetDateAndVersion and
    /// the About box report whatever has arrived by then.
    /// </summary>
    private string _chromeVersion;
    private string _v8Engine;
    private string _electronVersion;
    private bool _isBelroNiaWindowOpen;
    private static readonly TimeSpan ErrorWindowTimeSpan = TimeSpan.FromSeconds(3);
    private readonly Timer _errorTimer;
    /// <summary>
    /// HandlingError writes to this queue from any thread, and only the timer callback reads from
    /// it.
    /// </summary>
    private readonly ConcurrentQueue<Exception> _queue = new();
    /// <summary>
    /// Each window id is stored in that window's OnReadyToShow handler, so it stays null until the
    /// window has been ready to show once.
    /// </summary>
    private int? _processCheckWindowId;
    private int? _documentationWindowId;
    /// <summary>
    /// Every opened PDF window appends its id here; nothing in this class removes entries.
    /// </summary>
    private List<int> _reportWindowIds;
    private int? _mainWindowId;

    /// <summary>
    /// Counts AnalyzingFolder progress events for the scan summary that ExitHandler writes. It is
    /// never reset here, so it covers the whole process lifetime.
    /// </summary>
    private int _automaticCounter;
    /// <summary>
    /// The paths come from the directory dialog. The datastore service gets a callback that shows a
    /// native error box titled "Add Folder" for problems it reports itself, while thrown exceptions
    /// go to HandlingError and appear at the next timer tick.
    /// </summary>
    public async Task CreateDataSet(string[] files)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            using var service = scope.ServiceProvider.GetRequiredService<IDatastoreService>();
            Action<string> showErrorBox = (message) => { ErrorBox("Add Folder", message); };
            await service.CreateDataSet(files, showErrorBox);
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error", ex);
            Log.Information("CreateDataSet Error" + ex.Message);
            HandlingError(ex);
        }
    }
    /// <summary>
    /// Export failures are only logged and never rethrown, so the export-report IPC caller gets no
    /// reply and no error dialog in either case.
    /// </summary>
    public async Task GenerateReport(ExportModel model)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            using var service = scope.ServiceProvider.GetRequiredService<IExportService>();
            await service.Export(model);
        }
        catch (Exception ex)
        {
            // Log the error
            Log.Error(ex, "Export Report");
        }
    }
    /// <summary>
    /// Looks up the record by id in a fresh scope and hands its FullPath to the CLI service. Any
    /// failure, including the lookup, is logged and nothing is shown.
    /// </summary>
    public async Task OpenStudyInNoxturnal(int recordId)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            using var noxturnalCLIservice = scope.ServiceProvider.GetRequiredService<INoxturnalCLIService>();
            using var recordService = scope.ServiceProvider.GetRequiredService<IRecordService>();
            var record = await recordService.GetRecord(recordId);
            noxturnalCLIservice.OpenStudyInNoxturnal(record.FullPath);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Open Study in Noxturnal");
        }
    }
    /// <summary>
    /// Returns void, so callers cannot await completion. Every exception is caught and logged here,
    /// so none reaches the caller.
    /// </summary>
    public async void AddToDataSets(DataSet data)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            using var dataStoreService = scope.ServiceProvider.GetRequiredService<IDatastoreService>();
            await dataStoreService.AddSingleDataset(data);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "ElectronService AddToDataSets");
        }
    }

    /// <summary>
    /// Unlike its sibling methods, this one rethrows, wrapped as "Import failed". The select-file
    /// handler catches that and routes it through HandlingError.
    /// </summary>
    public async Task<int> ImportPreset(string file)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            using var presetService = scope.ServiceProvider.GetRequiredService<IPresetService>();
            return await presetService.Import(file);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "ElectronService ImportReport");
            throw new Exception("Import failed",ex);
        }
    }

    /// <summary>
    /// At most one exception per tick becomes a dialog; the rest of the queue is drained and only
    /// logged by type name. For example, three exceptions queued within one three-second window
    /// give one error box for the first and two log entries.
    /// </summary>
    private void ProcessQueue(object? _)
    {
        if (!_queue.TryDequeue(out var result))
        {
            return;
        }
        Show(result);
        while (_queue.TryDequeue(out var ex))
        {
            Log.Error(ex, "{ExceptionType}", ex.GetType().Name);
        }
    }

    /// <summary>
    /// DbUpdateConcurrencyException derives from DbUpdateException in EF Core, so both database
    /// cases produce the same error box. An ArgumentException is written to the console and the log
    /// but shows no dialog.
    /// </summary>
    private void Show(Exception ex)
    {
        if (ex is DbUpdateConcurrencyException || ex is DbUpdateException)
        {
            Console.WriteLine("No connection to SQL Server");
            ErrorBox("Error occurred", ex.Message);
        }
        else if (ex is ArgumentException)
        {
            Console.WriteLine("Connection string not set");
            Log.Error("Connection String is Missing", "Configure the connection to the database");
        }
        else
        {
            ErrorBox("Error occurred", ex.Message);
        }
    }
    /// <summary>
    /// The exception is queued for delayed display, and tracking starts fire-and-forget; its task
    /// is not awaited, and failures inside it are caught and logged by AddErrorLogToAmplitude.
    /// </summary>
    public void HandlingError(Exception ex)
    {
        Console.WriteLine(ex.Message);
        _queue.Enqueue(ex);
        Task.Run(() => AddErrorLogToAmplitude(ex));
    }

    public async Task AddErrorLogToAmplitude(Exception ex)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            using var amplitudeLoggerService = scope.ServiceProvider.GetRequiredService<IAmplitudeLoggerService>();
            var err = ex.GetType().Name;
            var stackTraceLines = ex.StackTrace?.Split('\n') ?? new string[] { "No stack trace available" };
            var stackTrace = string.Join("\n", stackTraceLines.Take(5));
            var errorProperties = $"{ex.Message}\nStack Trace:\n{stackTrace}";
            await amplitudeLoggerService.TrackEvent(err, errorProperties);
        }
        catch (Exception amplitudeEx)
        {
            Log.Error(amplitudeEx, "AddErrorLogToAmplitude");
        }
    }
    /// <summary>
    /// Outside an Electron host HybridSupport.IsElectronActive is false, and no window or menu is
    /// created.
    /// </summary>
    public async Task RunElectron()
    {
        Console.WriteLine("ElectronService RunElectron");
        if (HybridSupport.IsElectronActive)
        {
            await CreateElectronWindow();
        }
    }

    /// <summary>
    /// True when the FirstRun setting is missing, empty or exactly "true". The comparison is
    /// case-sensitive, so "True" counts as not first run. GetDefaultParameters later writes
    /// "false".
    /// </summary>
    private bool IsFirstTimeRunning{
        get{
            var firstRun =_applicationLogic.ReadFromAppSettings("FirstRun");
            return string.IsNullOrEmpty(firstRun) || firstRun == "true";
        }
    }
    /// <summary>
    /// Takes the first BrowserWindow in the manager's list and treats it as the main window; First
    /// throws when no window exists.
    /// </summary>
    private void ShowWindow(){
        var browserWindow = Electron.WindowManager.BrowserWindows.First();
        browserWindow.Show();
        browserWindow.Maximize();
    }
    /// <summary>
    /// Reads the scan schedule where the automatic scan writes it (scan_state.json). A
    /// notification is shown only when automatic scanning is on and a last-scan value exists.
    /// </summary>
    private void NotifyLastAutomaticScan(){
        using var scope = _scopeFactory.CreateScope();
        var scanSchedule = scope.ServiceProvider.GetRequiredService<ISettingsService>().GetScanSchedule();
        if(scanSchedule.IsAutomaticScanning){
            // A null LastAutomaticScanning gives null here, which skips the notification just like
            // an empty string.
            var lastTimeString = scanSchedule.LastAutomaticScanning?.ToString();
            if(!String.IsNullOrEmpty(lastTimeString)){
                var browserWindow = Electron.WindowManager.BrowserWindows.First();
                var title= "Automated Scan Complete";
                var message = $"The most recent automated scan was successful, occurring on {lastTimeString}";
                var option= new NotificationOptions(title,message);
                // This is an OS-level notification and is not attached to any window.
                Electron.Notification.Show(option);
            }
        }
    }
    /// <summary>
    /// The window starts hidden on a placeholder URL. Once the web server answers, the cache is
    /// cleared and the real URL is loaded. The window is maximized and shown only on ReadyToShow,
    /// where the main window id is recorded. Crash and hang handlers offer Reload or Close, and the
    /// application menu is set last.
    /// </summary>
    private async Task CreateElectronWindow()
    {
        var options = new BrowserWindowOptions
        {
            Show = false,
            Icon = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot","datastore_logo.ico"),
            MinWidth=800,
            Closable=true,
            Title=""
        };

        // This first load happens before the web server is known to be up; the real page is loaded
        // after WaitForAngularServer returns.
        var window = await Electron.WindowManager.CreateWindowAsync(options, "http://localhost");

        var url = $"http://localhost:{BridgeSettings.WebPort}";
        Log.Information($"url: {url}");
        await WaitForAngularServer(url);
        Log.Information("Waiting for angular finished: ");
        // Clearing the session cache makes the page that follows come from the server rather than
        // from cached content.
        await window.WebContents.Session.ClearCacheAsync();
        window.LoadURL(url);
        // The handler is attached after LoadURL; the main window id and IsWindowOpen become
        // available only when this runs.
        window.OnReadyToShow += () =>
        {
            window.Maximize();
            window.Show();
            _isBelroNiaWindowOpen = true;
            _mainWindowId = window.Id;
        };
        window.SetTitle("BelroNia");
        // Closing the main window calls Dispose, which exits the whole Electron app, so any
        // report, documentation or process-check windows close with it.
        window.OnClose += Window_OnClosed;
        // This runs during startup, so the notification can appear before the main window has
        // shown.
        NotifyLastAutomaticScan();
        window.WebContents.OnCrashed += async (killed) =>
        {
            var options = new MessageBoxOptions("This process has crashed.")
            {
                Type = MessageBoxType.info,
                Title = "Renderer Process Crashed",
                Buttons = new string[] { "Reload", "Close" }
            };
            var result = await Electron.Dialog.ShowMessageBoxAsync(options);
            // Response is the index of the pressed button: 0 is Reload, and any other value closes
            // the window.
            if (result.Response == 0)
            {
                window.Reload();
            }
            else
            {
                window.Close();
            }
        };
        window.OnUnresponsive += async () =>
        {
            var options = new MessageBoxOptions("This process is hanging.")
            {
                Type = MessageBoxType.info,
                Title = "Renderer Process Hanging",
                Buttons = new string[] { "Reload", "Close" }
            };
            var result = await Electron.Dialog.ShowMessageBoxAsync(options);
            if (result.Response == 0)
            {
                window.Reload();
            }
            else
            {
                window.Close();
            }
        };
        CreateMenu();
    }


    /// <summary>
    /// Polls with GET up to 20 times, 500 ms apart, which is about ten seconds plus request time. A
    /// non-success status and a thrown exception both count as one retry. After 20 failures it
    /// returns without an error, and the caller loads the URL anyway.
    /// </summary>
    private async Task WaitForAngularServer(string url)
    {
        using var httpClient = new HttpClient();
        var retry = 0;
        while(retry<20)
        {
            try
            {
                var response = await httpClient.GetAsync(url); 
                if (response.IsSuccessStatusCode)
                    break;
                await Task.Delay(500);
                retry++;
            }
            catch
            {
                await Task.Delay(500);
                retry++;
            }
        }
    }
    /// <summary>
    /// Set to true when the main window first becomes ready to show; nothing in this class sets it
    /// back to false.
    /// </summary>
    public bool IsWindowOpen => _isBelroNiaWindowOpen;

    /// <summary>
    /// Registers every IPC channel and subscribes to record-logic and event-bus events. Replies go
    /// to the first BrowserWindow. The surrounding try covers registration only; handler bodies run
    /// later, outside it.
    /// </summary>
    public void Events()
    {
        try
        {
            Log.Information("Electron events Events");
            // The renderer sends JSON with EXT. The save dialog defaults to the Documents path,
            // and the reply on export-reply is the same model with OutputPath filled from the
            // dialog.
            Electron.IpcMain.On("export", async (model) =>
            {
                var mainWindow = Electron.WindowManager.BrowserWindows.First();
                var exportModel = JsonSerializer.Deserialize<ExportSaveDialog>(model.ToString());
                var dialog = new OpenSaveDialogModel
                {
                    Title = "Save To File",
                    Ext = exportModel.EXT,
                    DefaultPath = _pathConstants.DocumentsPath,
                };
                exportModel.OutputPath = await SaveDialog(dialog, mainWindow);
                var exportResult = JsonSerializer.Serialize(exportModel);
                _isBrowseWindowOpen = false;
                Electron.IpcMain.Send(
                    mainWindow, "export-reply", exportResult
                );
            });
            // Property names are matched case-insensitively here. No reply is sent, and
            // GenerateReport only logs failures.
            Electron.IpcMain.On("export-report", async (model) =>
            {
                var jsonSerializerOption = new JsonSerializerOptions{PropertyNameCaseInsensitive =true};
                var exportModel = JsonSerializer.Deserialize<ExportModel>(model.ToString(),jsonSerializerOption);
                await GenerateReport(exportModel);
            });
            // A null payload, or JSON that deserializes to null, is ignored. Errors here show an
            // error box immediately instead of going through the timer queue.
            Electron.IpcMain.On("folder-sync", async (model) =>
            {
                try
                {
                    if (model == null)
                        return;
                    var jsonStr = model.ToString();
                
                    var jsonSerializerOption = new JsonSerializerOptions{PropertyNameCaseInsensitive =true};
                    var syncProcessModel = JsonSerializer.Deserialize<SyncProcessModel>(jsonStr, jsonSerializerOption);
                
                    if (syncProcessModel == null)
                        return;
                
                    await FolderSync(syncProcessModel);
                }
                catch (Exception ex)
                {
                    Log.Error(ex.Message);
                    ErrorBox("Folder Sync Failed", ex.Message);
                }
            });
            Electron.IpcMain.On("open-study", async (recordId) =>
            {
                if (recordId == null)
                    return;
                // The id arrives as a string or a number. A non-numeric value throws from int.Parse
                // inside this handler.
                await OpenStudyInNoxturnal(int.Parse(recordId.ToString()));
            });

            // Uses default System.Text.Json options, which are case-sensitive, so the renderer's
            // property names must match the model exactly for the versions to be stored.
            Electron.IpcMain.On("updateBrowserVersion", model =>
            {
                var browserVersionModel = JsonSerializer.Deserialize<BrowserVersionModel>(model.ToString());
                if (browserVersionModel != null)
                {
                    _chromeVersion = browserVersionModel.ChromeVersion;
                    _v8Engine = browserVersionModel.V8EngineVersion;
                    _electronVersion = browserVersionModel.ElectronVersion;
                }
            });

            // Allows several folders at once. All chosen paths go to CreateDataSet as one array,
            // and the reply is sent even when the dialog is cancelled, so the renderer always
            // hears back.
            Electron.IpcMain.On("select-directory", async (args) =>
            {
                if (_isSelectDirectoryOpen)
                {
                    return;
                }
                Log.Information("Open select directory dialog");
                var root = Directory.GetCurrentDirectory();
                var mainWindow = Electron.WindowManager.BrowserWindows.First();
                var options = new OpenDialogOptions
                {
                    Properties = new[]
                        { OpenDialogProperty.multiSelections, OpenDialogProperty.openDirectory }
                };
                _isSelectDirectoryOpen = true;
                var result = await Electron.Dialog.ShowOpenDialogAsync(mainWindow, options);
                _isSelectDirectoryOpen = false;
                // A cancelled dialog returns no paths, and then no dataset is created.
                if (result.Length > 0)
                    await CreateDataSet(result);
                Electron.IpcMain.Send(mainWindow, "select-directory-reply", "{result:true}");
            });

            // Needs both a report name and a study id. The PDF is generated first;
            // cli-report-finished goes out with the id before the PDF window is opened. Exceptions
            // are only logged, and no reply is sent in that case.
            Electron.IpcMain.On("cli-report-open", async (args) =>
            {
                try
                {
                    var mainWindow = Electron.WindowManager.BrowserWindows.First();
                    var cliReport = JsonSerializer.Deserialize<CLIReportModel>(args.ToString()!);
                    if (string.IsNullOrEmpty(cliReport.Name) || !cliReport.Id.HasValue)
                    {
                        ErrorBox("Report not selected", $"Input parameters for Report name or study identifier not selected ");
                        return;
                    }
                    var finalReport = await GetCLIReport(cliReport);

                    Electron.IpcMain.Send(mainWindow, "cli-report-finished", cliReport.Id.ToString());
                    await OpenNewWindowWithPDF(finalReport, cliReport.Name);
                }catch(Exception ex){
                    Log.Error(ex.Message);
                }
                
            });
            // Only the study id is required; Type and Arg pass straight to the CLI service. The
            // resulting view model is sent back as JSON on cli-report-list-reply.
            Electron.IpcMain.On("cli-report-list", async (args) =>
            {
                try
                {
                    var mainWindow = Electron.WindowManager.BrowserWindows.First();
                    var cliReportList = JsonSerializer.Deserialize<CLIReportListModel>(args.ToString()!);
                    if (!cliReportList.Id.HasValue)
                    {
                        ErrorBox("Report not selected", $"Input parameters for Report name or study identifier not selected ");
                        return;
                    }
                    var reportList = await GetReportList(cliReportList);

                    var jsonStr= JsonSerializer.Serialize(reportList);
                    Electron.IpcMain.Send(mainWindow, "cli-report-list-reply", jsonStr);
                }catch(Exception ex){
                    Log.Error(ex.Message);
                }
                
            });
            // The dialog accepts one file with the belronia extension, and only result[0] is
            // imported. The options are built before the re-entry check, but no dialog opens when
            // one is already showing.
            Electron.IpcMain.On("select-file", async (args) =>
            {
                var mainWindow = Electron.WindowManager.BrowserWindows.First();

                var options = new OpenDialogOptions
                {
                    Properties = new[]
                        { OpenDialogProperty.openFile},
                    Filters = new FileFilter[]
                    {
                        new FileFilter {Name = "BelroNia", Extensions = new string[]{ "belronia"}}
                    }
                };

                if (_isSelectFileWindowOpen)
                {
                    return;
                }
                _isSelectFileWindowOpen = true;
                var result = await Electron.Dialog.ShowOpenDialogAsync(mainWindow, options);
                _isSelectFileWindowOpen = false;

                // An empty string is the reply when the dialog is cancelled or the import fails
                // (the failure is shown as an error). Otherwise the reply is {"Id": importedId}.
                string jsonString = "";
                if (result.Length > 0)
                {
                    try
                    {
                        var importResult = await ImportPreset(result[0]);
                        jsonString = JsonSerializer.Serialize(new { Id = importResult });
                    }
                    catch (Exception ex)
                    {
                        HandlingError(ex);
                    }
                }

                Electron.IpcMain.Send(mainWindow, "select-file-reply", jsonString);
            });
            // Only picks a path and returns it in the model's FilePath field; no file is written
            // by this handler.
            Electron.IpcMain.On("save-file", async (args) =>
            {
                var dialog = JsonSerializer.Deserialize<SaveFileModel>(args.ToString()!);
                var mainWindow = Electron.WindowManager.BrowserWindows.First();
                var filePath = await SaveDialog(dialog, mainWindow);
                // Case-insensitive extension check. For example, "study.PDF" with Ext "pdf" is
                // kept, and "study" becomes "study.pdf". A cancelled dialog's empty path stays empty.
                if (!string.IsNullOrEmpty(filePath) && !filePath.ToUpper().EndsWith(("." + dialog.Ext).ToUpper()))
                {
                    filePath += "." + dialog.Ext;
                }

                _isBrowseWindowOpen = false;
                dialog.FilePath = filePath;
                var saveDialog = JsonSerializer.Serialize(dialog);
                Electron.IpcMain.Send(mainWindow, "save-file-reply", saveDialog);
            });
            // The reply on save-dialog-reply carries no payload, so it only tells the renderer
            // that the handler has finished.
            Electron.IpcMain.On("save-dialog", async (args) =>
            {
                var dialog = JsonSerializer.Deserialize<OpenSaveDialogModel>(args.ToString());
                var mainWindow = Electron.WindowManager.BrowserWindows.First();
                var filePath = await SaveDialog(dialog, mainWindow);
                if (!string.IsNullOrEmpty(filePath) && !filePath.ToUpper().EndsWith(("." + dialog.Ext).ToUpper()))
                {
                    filePath += "." + dialog.Ext;
                }

                // File.Create overwrites an existing file. The payload is base64 in Buffer and is
                // decoded before writing. A cancelled dialog gives an empty path: nothing is written.
                using (var stream = string.IsNullOrEmpty(filePath) ? Stream.Null : File.Create(filePath))
                {
                    byte[] data = Convert.FromBase64String(dialog.Buffer);
                    stream.Write(data, 0, data.Length);
                }

                _isBrowseWindowOpen = false;
                Electron.IpcMain.Send(mainWindow, "save-dialog-reply");
            });
            // Shows a synchronous native error box with the renderer's title and message and sends
            // no reply.
            Electron.IpcMain.On("error-box", (data) =>
            {
                var messageBox = JsonSerializer.Deserialize<ErrorBoxModel>(data.ToString());
                ErrorBox(messageBox.Title, messageBox.Message);
            });
            Electron.IpcMain.On("warning-box", async (data) =>
            {
                var mainWindow = Electron.WindowManager.BrowserWindows.First();
                var msgBox = JsonSerializer.Deserialize<MessageBoxModel>(data.ToString());
                // Result is the index of the pressed button: 0 for Cancel and 1 for Continue.
                msgBox.Result = await WarningBox(msgBox.Title, msgBox.Message, new[] { "Cancel", "Continue" }, mainWindow);
                var result = JsonSerializer.Serialize(msgBox);
                Electron.IpcMain.Send(mainWindow, "warning-reply", result);
            });
            Electron.IpcMain.On("question-box", async (data) =>
            {
                var mainWindow = Electron.WindowManager.BrowserWindows.First();
                var msgBox = JsonSerializer.Deserialize<QuestionBoxModel>(data.ToString());
                // The renderer supplies the buttons, and Result is the pressed button's index in
                // that array.
                msgBox.Result = await QuestionBox(msgBox.Title, msgBox.Message, msgBox.Buttons, mainWindow);
                var result = JsonSerializer.Serialize(msgBox);
                Electron.IpcMain.Send(mainWindow, "question-box-reply", result);
            });
            Electron.IpcMain.On("warning", async (data) =>
            {
                var mainWindow = Electron.WindowManager.BrowserWindows.First();
                var msgBox = JsonSerializer.Deserialize<MessageBoxModel>(data.ToString());
                // Awaits the dialog but sends nothing back to the renderer.
                await Warning(msgBox.Title, msgBox.Message, msgBox.MessageType, mainWindow);
            });
            Electron.IpcMain.On("update-parameters-from-noxturnal", async (data) =>
            {
                NoxturnalUpdateModel updateModel = null;
                try
                {
                    updateModel = JsonSerializer.Deserialize<NoxturnalUpdateModel>(data.ToString());
                    Log.Information("update-parameters-from-noxturnal");
                    updateModel.Success =false;
                    // && binds tighter than ||, so this reads as (first and first run) or force.
                    // "first" fetches parameters only while FirstRun is missing, empty or "true",
                    // and "force" always fetches. Any other command replies with Success false.
                    if (updateModel.Command.Equals("first") && this.IsFirstTimeRunning || (updateModel.Command.Equals("force"))){
                        await GetDefaultParameters();
                        updateModel.Success=true;
                        Log.Information("update parameter Finished GetDefaultParameters");
                        // The main window is shown and maximized only after a successful fetch;
                        // otherwise it stays as ReadyToShow left it.
                        ShowWindow();
                    }
                    var mainWindow = Electron.WindowManager.BrowserWindows.First();
                    var result = JsonSerializer.Serialize(updateModel);
                    Electron.IpcMain.Send(mainWindow, "update-parameters-from-noxturnal-reply", result);

                    Log.Information("update parameter Finished");
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Update parameter from noxturnal");
                    var mainWindow = Electron.WindowManager.BrowserWindows.First();
                    updateModel.Success = false;
                    // GetDefaultParameters throws TypeAccessException when a scan is in progress;
                    // that case and a missing file get their own messages, and everything else
                    // gets a generic one. The reply is still sent with Success false.
                    if (ex is FileNotFoundException)
                    {
                        await WarningBox("File not found", ex.Message, new[] { "Ok" }, mainWindow);
                    }
                    else if (ex is TypeAccessException)
                    {
                        await WarningBox("Failed to get noxturnal parameters", ex.Message, new[] { "Ok" }, mainWindow);
                    }
                    else
                    {
                        await WarningBox("Parameters", "Cannot get parameters from Noxturnal", new[] { "Ok" }, mainWindow);
                    }
                    var result = JsonSerializer.Serialize(updateModel);
                    Electron.IpcMain.Send(mainWindow, "update-parameters-from-noxturnal-reply", result);
                }
            });

            // Forwards record progress to the renderer on process-change with camelCase names; a
            // null success or failed count is sent as 0. Each event also passes through
            // CountAutomaticScanRecord.
            _recordLogic.SendProcess += (sender, args) =>
            {
            
                var retObj = new 
                    {
                        parentId=args.ParentId, isProcess=args.IsProcess, recordId=args.RecordId, process=args.Process, 
                        status=args.Status, total=args.Total, success =args.Success??0, 
                        failed = args.Failed??0, timeElapsed = args.TimeElapsed
                    };
                CountAutomaticScanRecord(args.RecordProgress);
                var json = JsonSerializer.Serialize(retObj);
                Electron.IpcMain.Send(Electron.WindowManager.BrowserWindows.First(), "process-change", json);
            };
            // Writes a summary such as a MM/dd/yyyy hh:mm:ss tt timestamp followed by "with 3 new
            // studies" to the LastAutomaticScanning setting, then exits the app through Dispose.
            _recordLogic.ExitHandler +=(sender,args)=>{
                var datetime = DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss tt");
                var scanSummary = $"{datetime} with {_automaticCounter} new studies";
                _applicationLogic.WriteToAppsettings<string>("LastAutomaticScanning",scanSummary);
                ExitApplication();
            };

            // Sends an empty object; only the channel name matters to the renderer.
            _recordLogic.UpdateParameters += (sender, args) =>
            {
                Electron.IpcMain.Send(
                    Electron.WindowManager.BrowserWindows.First(), "update-parameters-after-scan", new { }
                );
            };

            // Exceptions reported by the record logic go through the same delayed-display queue as
            // the others.
            _recordLogic.MessageHandler += (sender, args) =>
            {
                HandlingError(args.Exception);
            };

            _eventBusService.ExportProgress += (OnExportProgress);
            _eventBusService.SendReportList += (OnSendReportList);

        }
        catch (Exception e)
        {
            Console.WriteLine(e.Message);
        }
    }

    /// <summary>
    /// Forwards the integer progress value unchanged on export-progress-update.
    /// </summary>
    public void OnExportProgress(object sender, int progress){
        var browserWindow = Electron.WindowManager.BrowserWindows.First();
        Electron.IpcMain.Send(browserWindow, "export-progress-update", progress);
    }
    /// <summary>
    /// Sends the list together with its study id on cli-report-list-generated. This runs for
    /// event-bus notifications, separately from the direct cli-report-list reply.
    /// </summary>
    public void OnSendReportList(object sender, Application.Handlers.ReportListHandler reportListHandler){
        var reportList = reportListHandler.ReportList;
        var id = reportListHandler.Id;
        var browserWindow = Electron.WindowManager.BrowserWindows.First();
        var retValue = JsonSerializer.Serialize<object>(new {
            ReportList = reportList, Id = id
        }); 
        Electron.IpcMain.Send(browserWindow, "cli-report-list-generated", retValue);
    }

    /// <summary>
    /// Only AnalyzingFolder increments the counter; every other progress state is ignored.
    /// </summary>
    public void CountAutomaticScanRecord(RecordProgress progress){
        if(progress ==RecordProgress.AnalyzingFolder){
            _automaticCounter++;
        }
    }
    /// <summary>
    /// Closing the main window therefore ends the whole application through Dispose.
    /// </summary>
    private void Window_OnClosed()
    {
        Dispose();
    }

    /// <summary>
    /// Calls Electron's synchronous ShowErrorBox, which is not attached to any window.
    /// </summary>
    public void ErrorBox(string title, string message)
    {
        Electron.Dialog.ShowErrorBox(title, message);
    }

    /// <summary>
    /// Builds one filter whose name and extension are both Ext and returns the chosen path. The
    /// export, save-file and save-dialog handlers all use it.
    /// </summary>
    public async Task<string> SaveDialog(ISaveFileModel dialog, BrowserWindow mainWindow)
    {
        var options = new SaveDialogOptions
        {
            Title = dialog.Title,
            Filters = new FileFilter[]
            {
                new FileFilter() {Name = dialog.Ext, Extensions = new string[] {dialog.Ext}}
            },
            DefaultPath = dialog.DefaultPath
        };
        return await Electron.Dialog.ShowSaveDialogAsync(mainWindow, options);
    }

    /// <summary>
    /// Parents the box to the first BrowserWindow in the manager's list and shows only an Ok
    /// button.
    /// </summary>
    public async Task WarningWithoutWindow(string title, string message, MessageBoxType type)
    {
        MessageBoxOptions options = new MessageBoxOptions(message)
        {
            Title = title,
            Type = type,
            Buttons = new string[] { "Ok" }
        };
        await Electron.Dialog.ShowMessageBoxAsync(Electron.WindowManager.BrowserWindows.First(), options);
    }
    public async Task Warning(string title, string message, MessageBoxType type, BrowserWindow mainWindow)
    {
        MessageBoxOptions options = new MessageBoxOptions(message)
        {
            Title = title,
            Type = type,
            Buttons = new string[] { "Ok" }
        };
        await Electron.Dialog.ShowMessageBoxAsync(mainWindow, options);
    }
    /// <summary>
    /// Returns the clicked button's index. With DefaultId and CancelId set to 1, Enter picks the
    /// second button, and closing the box without a choice also reports 1.
    /// </summary>
    public async Task<int> WarningBox(string title, string message, string[] buttons, BrowserWindow mainWindow)
    {
        MessageBoxOptions options = new MessageBoxOptions(message)
        {
            Title = title,
            Type = MessageBoxType.warning,
            CancelId = 1,
            NoLink = true,
            DefaultId = 1,
            Buttons = buttons
        };
        var warning = await Electron.Dialog.ShowMessageBoxAsync(mainWindow, options);
        return warning.Response;
    }

    /// <summary>
    /// Both DefaultId and CancelId are 0, so the first button is the default and is also the value
    /// reported when the box is dismissed.
    /// </summary>
    public async Task<int> QuestionBox(string title, string message, string[] buttons, BrowserWindow mainWindow)
    {
        MessageBoxOptions options = new MessageBoxOptions(message)
        {
            Type = MessageBoxType.question,
            Title = title,
            Buttons = buttons,
            DefaultId = 0,
            CancelId = 0
        };
        var result = await Electron.Dialog.ShowMessageBoxAsync(mainWindow, options);
        return result.Response;
    }
    /// <summary>
    /// Version and date come from the Released section of the configuration, and the browser
    /// versions come from the renderer. The task is already complete when it is returned.
    /// </summary>
    public Task<ReleasedModel> GetDateAndVersion()
    {
        var currentOS = RuntimeInformation.OSDescription;
        var version = _configuration.GetValue<string>("Released:version");
        var date = _configuration.GetValue<string>("Released:date");

        var result = new ReleasedModel
        {
            Version = version,
            Date = date,
            ElectronVersion = _electronVersion,
            CurrentOS = currentOS,
            ChromeVersion = _chromeVersion,
            V8 = _v8Engine
        };

        return Task.FromResult(result);
    }
    /// <summary>
    /// When forced is false and the check reports that the companion process is not running, no
    /// window opens. Otherwise the result is serialized to JSON, base64-encoded and passed in the
    /// query string. The window is frameless and is set always on top once it is ready.
    /// </summary>
    public async Task ProcessCheck(bool forced)
    {
        var jsonStr = "";
        using(var scope = _scopeFactory.CreateScope())
        {
            var settingsService = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            var result = await settingsService.ProcessCheck();
            if (result.Error == ProcessCheckErrorType.NoxturnalNotRunning && !forced)
                return;
            jsonStr = JsonSerializer.Serialize(result);
            jsonStr = Convert.ToBase64String(Encoding.UTF8.GetBytes(jsonStr));
        }
        var iconPath = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "datastore_logo_green.ico");
        // The check result is sent to the web page through the data parameter, not over IPC.
        var startUrl = $"http://localhost:{BridgeSettings.WebPort}/window/processcheck?data="+jsonStr;
        Console.WriteLine(startUrl);
        var options = new BrowserWindowOptions
        {
            Frame = false,
            Icon = iconPath,
        };
        var processCheckWindow = await Electron.WindowManager.CreateWindowAsync(options,startUrl);
        processCheckWindow.OnReadyToShow += () =>
        {
            processCheckWindow.SetAlwaysOnTop(true);
            _processCheckWindowId = processCheckWindow.Id;
        };

    }

    /// <summary>
    /// Each call opens a new window without a menu; only the id of the latest one that became ready
    /// is kept.
    /// </summary>
    public async Task Documentation(){
        
        var iconPath = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "datastore_logo_indigo.ico");
        var startUrl="http://localhost:"+BridgeSettings.WebPort+"/window/documentation";
        var options = new BrowserWindowOptions
        {
            Frame = true,
            Icon = iconPath,
            Title="Documentation",
            Width = 1280,
            Height = 720,
        };
        var documentationWindow = await Electron.WindowManager.CreateWindowAsync(options,startUrl);
        documentationWindow.RemoveMenu();
        documentationWindow.OnReadyToShow += () =>
        {
            _documentationWindowId = documentationWindow.Id;
        };
    
    }
    /// <summary>
    /// Each call opens a new PDF window, and its id joins _reportWindowIds once the window is ready
    /// to show.
    /// </summary>
    public async Task OpenNewWindowWithPDF(string reportPath, string reportName){
        var iconPath = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "datastore_logo_indigo.ico");

        var encodedPath = Uri.EscapeDataString(reportPath);
        // The path and the report name are escaped because they can contain '\', ':', '&', '#' and
        // spaces.
        var startUrl=$"http://localhost:{BridgeSettings.WebPort}/window/PDF?path={encodedPath}&name={Uri.EscapeDataString(reportName)}";
        var options = new BrowserWindowOptions
        {
            Frame = true,
            Icon = iconPath,
            Title=reportName,
            Width = 1280,
            Height = 720,
        };
        var reportWindow = await Electron.WindowManager.CreateWindowAsync(options,startUrl);
        reportWindow.RemoveMenu();
        reportWindow.OnReadyToShow += () =>
        {
            _reportWindowIds.Add(reportWindow.Id);
        };
    
    }
    /// <summary>
    /// Does nothing until a process-check window has become ready to show at least once.
    /// </summary>
    public  void CloseProcessCheckWindow()
    {
        if(_processCheckWindowId.HasValue)
            Electron.WindowManager.BrowserWindows.SingleOrDefault(m=>m.Id==_processCheckWindowId.Value).Close();
    }

    /// <summary>
    /// On Success the fetched defaults are imported into the database. On ProcessInProgress a
    /// TypeAccessException stops the method before FirstRun is written. Any other result still
    /// writes FirstRun as "false", so later "first" commands skip the fetch.
    /// </summary>
    public async Task GetDefaultParameters()
    {
        using var scope = _scopeFactory.CreateScope();
        var parameterService = scope.ServiceProvider.GetRequiredService<IParameterService>();
        var result = await parameterService.GetDefaultParametersFromNoxturnal(true);
        if (result == SyncResult.Success)
        {
            await parameterService.ImportDefaultParametersToDatabase();
        }else if(result == SyncResult.ProcessInProgress){
            throw new TypeAccessException("Can not get parameters during scanning process");
        }
        _applicationLogic.WriteToAppsettings<string>("FirstRun","false");
    }

    /// <summary>
    /// While an automatic scan is both enabled and running, the user is warned and the manual sync
    /// is skipped. Reload first marks every record of the datastore as not synced. Id must parse as
    /// a Guid, or the Guid constructor throws and the folder-sync handler shows the error.
    /// </summary>
    public async Task FolderSync(SyncProcessModel syncProcessModel)
    {
        using var scope = _scopeFactory.CreateScope();
        var settingsService = scope.ServiceProvider.GetRequiredService<ISettingsService>();
        var scanSchedule = settingsService.GetScanSchedule();
        if (scanSchedule.IsAutomaticScanning)
        {
            if(scanSchedule.IsScanning.GetValueOrDefault(false))
            {
                var mainWindow = Electron.WindowManager.BrowserWindows.First();
                await this.Warning("Automatic Scan in Progress", "Automatic scanning is currently processing datastores. Please allow it to complete before starting a manual scan.\n To forcefully terminate the scan:\n\n 1. Open the Start menu in Windows.\n 2. Search for \"Services\" and run it as Administrator.\n 3. Locate the service named \"BelroNiaAutoScanLauncher\".\n 4. Right-click it and select Stop.\"", MessageBoxType.warning, mainWindow);
                return;
            }
        }
        var recordService = scope.ServiceProvider.GetRequiredService<IRecordService>();
        if(syncProcessModel.ProcessAction==ProcessAction.Reload)
            await recordService.SetAllRecordSync(new Guid(syncProcessModel.Id), false);

        var datastoreService = scope.ServiceProvider.GetRequiredService<IDatastoreService>();
        await datastoreService.FolderSync(syncProcessModel);
    }

    /// <summary>
    /// Type 2 requests a report PDF for the study. A missing id becomes -1. The service returns the
    /// path of the PDF.
    /// </summary>
    public async Task<string> GetCLIReport(CLIReportModel model){
        using var scope = _scopeFactory.CreateScope();
        var noxturnalCLIservice = scope.ServiceProvider.GetRequiredService<INoxturnalCLIService>();
        var cliModel = new NoxturnalCLIModel{
            RecordId = model.Id.GetValueOrDefault(-1),
            Type=(int)NoxturnalCLIType.Report,
            Arg= model.Name
        };
        var report = await noxturnalCLIservice.CommandCLIHandler(cliModel);
        // Only the PDF path from the CLI result is returned; the caller opens it in a new window.
        return report.PDFPath;
    }
    /// <summary>
    /// Unlike GetCLIReport, the command type comes from the renderer, and the whole view model is
    /// returned.
    /// </summary>
    public async Task<NoxturnalCLIViewModel> GetReportList(CLIReportListModel reportList){
        using var scope = _scopeFactory.CreateScope();
        var noxturnalCLIservice = scope.ServiceProvider.GetRequiredService<INoxturnalCLIService>();
        var cliModel = new NoxturnalCLIModel{
            RecordId = reportList.Id.GetValueOrDefault(-1),
            Type=reportList.Type,
            Arg= reportList.Arg
        };
        return await noxturnalCLIservice.CommandCLIHandler(cliModel);
    }

    /// <summary>
    /// Replaces the application menu. Reload acts on the main window once its id is known, Process
    /// Check always opens because it is forced, Quit exits with code 0, and About shows the version
    /// details in a message box.
    /// </summary>
    public void CreateMenu()
    {
        MenuItem[] menu = new[]
        {
            new MenuItem
            {
                Label = "File",
                Submenu = new[]
                {
                    
                    new MenuItem
                    {
                        Label = "Reload",
                        Accelerator="CmdOrCtrl+R",
                        Click = () =>
                        {
                            // Before the main window has been ready to show, Reload does nothing.
                            if (_mainWindowId.HasValue)
                            {
                                Electron.WindowManager.BrowserWindows.SingleOrDefault(m=>m.Id==_mainWindowId.Value).Reload();
                            }
                        }
                    },
                    new MenuItem
                    {
                        Label = "Process Check",
                        Click = () =>
                        {
                            // The task is discarded, so the menu click does not wait for the
                            // window or observe its exceptions.
                            _ = ProcessCheck(true);
                        }
                    },
                    new MenuItem
                    {
                        Label = "Quit",
                        Click = () =>
                        {
                            Electron.App.Exit(0);
                        }
                        
                    }
                }
            },
            new MenuItem
            {
                Label = "Help",
                Submenu = new[]
                {
                    new MenuItem
                    {
                        Label = "About",
                        Click = async () =>
                        {
                            // GetDateAndVersion completes synchronously, so this await returns
                            // immediately.
                            var version = await GetDateAndVersion();
                            var author = $"\nLorvitor Medical \nLorvitor DB \nVersion {version.Version} \nDate: {version.Date}  \nElectron Net API {version.ElectronVersion} \nChromium {version.ChromeVersion}\nv8:{version.V8}  \nOS: {version.CurrentOS}";
                            var messageBoxOptions = new MessageBoxOptions(author) { Title = "About" };
                            await Electron.Dialog.ShowMessageBoxAsync(Electron.WindowManager.BrowserWindows.First(), messageBoxOptions);
                        }
                    },
                    new MenuItem
                    {
                        Label = "Documentation",
                        Click = () =>
                        {
                            // The task is discarded, as with Process Check above.
                            _ = Documentation();
                        }
                    },
                }
            },
        };
        Electron.Menu.SetApplicationMenu(menu);
    }
    public async Task ElectronBootstrap()
    {
        var options = new BrowserWindowOptions { Show = false };
        // The window is shown once it is ready and given a fixed title.
        var mainWindow = await Electron.WindowManager.CreateWindowAsync("http://localhost");
        mainWindow.OnReadyToShow += () =>
        {
            mainWindow.Show();
        };
        mainWindow.SetTitle("App Name here");
        MenuItem[] menu = new[]
        {
            new MenuItem
            {
                Label = "File",
                Submenu = new[]
                {
                    new MenuItem
                    {
                        Label = "Exit",
                        Click = () =>
                        {
                            Electron.App.Exit(0);
                        }
                    }
                }
            },
            new MenuItem
            {
                Label = "Info",
                Click = async () =>
                {
                    Electron.IpcMain.Send(mainWindow, "select-directory-reply",
                        "welcome");
                    await Electron.Dialog.ShowMessageBoxAsync("Welcome to App");
                }
            }
        };
    }

    /// <summary>
    /// Every call exits the Electron app with code 0. Closing the main window, ExitHandler and
    /// ExitApplication all end the process this way.
    /// </summary>
    public void Dispose()
    {
        Electron.App.Exit(0);
    }

    /// <summary>
    /// True only when the arg1 switch is present with a value of exactly "sync", as in --arg1=sync;
    /// a missing switch or any other value gives false.
    /// </summary>
    public async Task<bool> CheckForSyncArg()
    {
        Log.Information("checkForArgs");
        Console.WriteLine("checkForArgs");
        if (await Electron.App.CommandLine.HasSwitchAsync("arg1"))
        {
            var lastArgValue = await Electron.App.CommandLine.GetSwitchValueAsync("arg1");
            Log.Information("Args: " + lastArgValue);
            Console.WriteLine("Args: " + lastArgValue);
            return  lastArgValue == "sync";
        }else{
            Log.Information("No args: ");
            Console.WriteLine("No args: ");
        }
        return false;
    }
    /// <summary>
    /// Syncs every datastore through the automatic scan service without opening windows. Failures
    /// are written to the console only.
    /// </summary>
    public async Task SyncDatastoreHeadless()
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            using var service = scope.ServiceProvider.GetRequiredService<IAutomaticScanService>();
            Log.Information($"SyncAllDatastoreAndExit: ");
            await service.SyncAllDatastoreAndExit();
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error: " + ex);
        }
    }
    /// <summary>
    /// Blocking on Result cannot wait here, because the async version returns a completed Task from
    /// Task.FromResult.
    /// </summary>
    ReleasedModel IElectronService.GetDateAndVersion()
    {
        return GetDateAndVersion().Result;
    }

    /// <summary>
    /// Same effect as Dispose: the Electron app exits with code 0.
    /// </summary>
    public void ExitApplication(){
        Dispose();
    }
}
