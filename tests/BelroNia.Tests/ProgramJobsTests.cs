/*
 * Runs the desktop program's services end to end. DesktopProgram builds the host through
 * Electron.Program, recreates the database, copies the default data and loads the default
 * parameters. ProgramCollection shares that one host with every class marked
 * [Collection("Program")], so these tests run one after another and see each other's rows. Each
 * job runs in its own DI scope through Run. Scans finish in the background, so tests poll with
 * WaitUntil. DesktopProgramInElectronHost instead starts the built program under a node host and
 * drives its window through that host's HTTP control endpoint.
 */
using BelroNia.Application.Constants;
using BelroNia.Application.Interfaces;
using BelroNia.Application.Logic;
using BelroNia.Application.Models;
using BelroNia.Application.Services;
using BelroNia.Application.Types;
using BelroNia.Application.ViewModels;
using BelroNia.Infrastructure.Persistence;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace BelroNia.Tests;

/// <summary>
/// The desktop program's host as Program builds it (its services, settings from the install
/// folder, database BelroNiaJobs migrated), with the default data copied as at its start.
/// </summary>
public sealed class DesktopProgram : IAsyncLifetime
{
    /// <summary>
    /// Set by InitializeAsync; it stays null until xUnit has called that.
    /// </summary>
    public IHost Host = null!;

    public async Task InitializeAsync()
    {
        // Reading Root runs NoxturnalStandIn's static constructor first. That writes the registry
        // file and sets WINDOWS_REGISTRY_FILE before the host reads its settings.
        _ = NoxturnalStandIn.Root;
        Host = Electron.Program.CreateWebHostBuilder(Array.Empty<string>()).Build();
        using var scope = Host.Services.CreateScope();
        // Dropping the database first means each run starts empty, whatever an earlier run left
        // behind.
        await scope.ServiceProvider.GetRequiredService<Context>().Database.EnsureDeletedAsync();
        await scope.ServiceProvider.GetRequiredService<IUnitOfWork>().DatabaseMigrate();
        var paths = new PathConstants();
        // Copies PathConstants' OriginalDefaultData to DefaultData, as the program does at its
        // start.
        Electron.Program.CopyDirectory(paths.OriginalDefaultData, paths.DefaultData);
        var parameters = scope.ServiceProvider.GetRequiredService<IParameterService>();
        // Asserting here makes the fixture fail at once, instead of every test failing later on
        // missing parameters.
        Assert.Equal(SyncResult.Success, await parameters.GetDefaultParametersFromNoxturnal(true));
        // Runs only after the fetch above has succeeded.
        await parameters.ImportDefaultParametersToDatabase();
    }

    /// <summary>
    /// A new scope per job gives each job fresh scoped services such as Context. The await inside
    /// the using keeps the scope alive until the job has finished. Returning the task without
    /// awaiting it would dispose the scope while the job still runs.
    /// </summary>
    public async Task<T> Run<T>(Func<IServiceProvider, Task<T>> job)
    {
        using var scope = Host.Services.CreateScope();
        return await job(scope.ServiceProvider);
    }

    public Task DisposeAsync()
    {
        Host.Dispose();
        return Task.CompletedTask;
    }
}

/// <summary>
/// The desktop program of this build started through the Electron host stand-in, as `./build.sh
/// start` does (in the output folder, with its 'c:\'); Control is the stand-in's control endpoint,
/// which plays the window, and Web the program's own port.
/// </summary>
public sealed class DesktopProgramInElectronHost : IAsyncLifetime
{
    public HttpClient Control = null!, Web = null!;
    /// <summary>
    /// The node process; DisposeAsync kills it together with its children.
    /// </summary>
    private Process _host = null!;

    public async Task InitializeAsync()
    {
        var stub = Path.Combine(NoxturnalStandIn.Root, "stubs", "ElectronHost");
        // Installs the host's npm packages only when node_modules is missing. WaitForExit makes
        // sure they are in place before main.js starts.
        if (!Directory.Exists(Path.Combine(stub, "node_modules")))
        {
            Process.Start("npm", new[] { "ci", "--prefix", stub })!.WaitForExit();
        }
        // Path.Combine returns the second argument when it is rooted, so on Windows this is the
        // drive root. Elsewhere it is a folder literally named c:\ inside the output folder, which
        // is the program's working directory.
        Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "c:\\"));
        // The control port and the web port are picked separately and passed to main.js.
        var (control, web) = (FreePort(), FreePort());
        Control = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{control}") };
        Web = new HttpClient { BaseAddress = new Uri($"http://localhost:{web}") };
        var start = new ProcessStartInfo("node") { RedirectStandardOutput = true, RedirectStandardError = true };
        // Everything after "--" is the command the host starts in --cwd: dotnet running
        // BelroNia.Electron.dll.
        foreach (var arg in new[] { Path.Combine(stub, "main.js"), "--cwd", AppContext.BaseDirectory, "--control-port", $"{control}", "--web-port", $"{web}", "--", "dotnet", "BelroNia.Electron.dll" })
        {
            // ArgumentList quotes each element itself, so paths with spaces stay one argument.
            start.ArgumentList.Add(arg);
        }
        _host = Process.Start(start)!;
        // Both redirected streams are read asynchronously, so the child cannot block on a full
        // pipe buffer.
        _host.BeginOutputReadLine();
        _host.BeginErrorReadLine();
        // Ready once the program has registered its channels and opened its main window.
        for (var deadline = DateTime.Now.AddSeconds(60); DateTime.Now < deadline; await Task.Delay(500))
        {
            // Polls every 500 ms for up to 60 s; Task.Delay is the loop step and runs after each
            // failed check.
            try
            {
                var state = await Control.GetFromJsonAsync<JsonElement>("/state");
                // Ready needs both the "select-file" channel to be registered and at least one
                // open window.
                if (state.GetProperty("channels").EnumerateArray().Any(c => c.GetString() == "select-file")
                    && (await Control.GetFromJsonAsync<JsonElement>("/windows")).GetArrayLength() > 0)
                {
                    return;
                }
            }
            catch (HttpRequestException)
            {
            }
        }
        // Reached only when the 60 s have passed without both conditions holding.
        throw new TimeoutException("The desktop program did not start in the Electron host stand-in");
    }

    private static int FreePort()
    {
        // Port 0 lets the system choose a free port. The port is read and the listener is stopped,
        // so that port can then be handed to node.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// The window sends payload on channel, and gets the program's reply on replyChannel (null
    /// when none comes within 15 s).
    /// </summary>
    public async Task<JsonElement?> Ipc(string channel, object payload, string replyChannel)
    {
        // The renderer's payloads are PascalCase, as the program reads them.
        (await Control.PostAsJsonAsync("/ipc", new { channel, payload }, JsonSerializerOptions.Default)).EnsureSuccessStatusCode();
        // The host waits up to 15000 ms for a message on replyChannel. Only the first message's
        // payload is returned, and null means none came.
        var sent = await Control.GetFromJsonAsync<JsonElement>($"/sent?channel={replyChannel}&wait=15000");
        return sent.GetArrayLength() > 0 ? sent[0].GetProperty("payload") : null;
    }

    public Task DisposeAsync()
    {
        // node starts dotnet as a child, so the whole process tree is killed. Otherwise the
        // program would keep running.
        _host.Kill(entireProcessTree: true);
        _host.WaitForExit();
        return Task.CompletedTask;
    }
}

/// <summary>
/// Makes xUnit create one DesktopProgram for all classes marked [Collection("Program")].
/// </summary>
[CollectionDefinition("Program")]
public class ProgramCollection : ICollectionFixture<DesktopProgram>
{
}

[Collection("Program")]
public class ProgramJobsTests
{
    private readonly DesktopProgram _program;

    public ProgramJobsTests(DesktopProgram program)
    {
        _program = program;
    }

    private Task<List<DatastoreViewModel>> Datastores()
        => _program.Run(s => s.GetRequiredService<IDatastoreService>().GetAllDatastoreItems(false));

    private async Task<string> AddDatastore(string folder)
    {
        // The error callback throws, so a refused folder fails the test here. The lambda returns 0
        // only because Run needs a result.
        await _program.Run(async s => { await s.GetRequiredService<IDatastoreService>().CreateDataSet(new[] { folder }, m => throw new Exception(m)); return 0; });
        // Single fails if the folder was not stored, or was stored twice.
        return (await Datastores()).Single(d => d.FolderPath == folder).Id;
    }

    private Task Sync(string id, ProcessAction action = ProcessAction.RunPartOfCollection)
        => _program.Run(async s => { await s.GetRequiredService<IDatastoreService>().FolderSync(new SyncProcessModel { Action = action, Id = id }); return 0; });

    /// <summary>Waits for what a scan does in the background: until done holds, or the time is up.</summary>
    internal static async Task WaitUntil(Func<Task<bool>> done, int seconds = 60)
    {
        // Checks done before each wait and stops once it holds or the deadline passes. It does not
        // throw on timeout, so the assertions that follow report the failure.
        for (var deadline = DateTime.Now.AddSeconds(seconds); !await done() && DateTime.Now < deadline;)
        {
            await Task.Delay(500);
        }
    }

    [Fact]
    public async Task Imports_the_default_parameters_from_Noxturnal()
    {
        var parameters = await _program.Run(s => s.GetRequiredService<IParameterService>().GetDefaultParameters(true));

        // The count of default parameters imported at the fixture's start.
        Assert.Equal(23, parameters.Count);
        Assert.Equal((int)UnitType.NUMBER_STRING, parameters.Single(p => p.Name == "AHI").Type);
        Assert.Equal((int)UnitType.DATETIME_STRING, parameters.Single(p => p.Name == "RecordingStartDate").Type);
    }

    [Fact]
    public async Task Scans_a_datastore_night_by_night_and_keeps_the_error_of_an_unreadable_recording()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        NoxturnalStandIn.Recording(folder, "P1", "AHI\tAHI\t12.3\t/h\nSubjectGender\tSubjectGender\tfemale\t\n");
        // P2 has two nights, and P3 has one night that cannot be read.
        NoxturnalStandIn.Recording(folder, "P2", "AHI\tAHI\t30.1\t/h\n", "AHI\tAHI\t25\t/h\n");
        NoxturnalStandIn.Recording(folder, "P3", "unreadable");
        var id = await AddDatastore(folder);

        await Sync(id);
        // Waits until the dataset reaches either end state, so a failure still ends the wait.
        await WaitUntil(async () => (await Datastores()).Single(d => d.Id == id).Status is (int)DatasetProgress.Finished or (int)DatasetProgress.Failed);

        var datastore = (await Datastores()).Single(d => d.Id == id);
        // Four nights were processed (P1, both nights of P2 and P3), and only P3's failed.
        Assert.Equal((4, 1), (datastore.Done, datastore.Failed));
        var records = await _program.Run(async s => await s.GetRequiredService<Context>().Records.Where(r => r.DatasetId == new Guid(id))
            .Select(r => new { r.RecordUniqueName, r.ErrorStatus, AHI = s.GetRequiredService<Context>().ParametersValues.Where(v => v.RecordId == r.Id && v.Parameter.Name == "AHI").Select(v => v.ValueNumeric).FirstOrDefault() })
            .OrderBy(r => r.RecordUniqueName).ToListAsync());
        // The second night of P2 becomes its own record named P2_2.
        Assert.Equal(new[] { "P1", "P2", "P2_2", "P3" }, records.Select(r => r.RecordUniqueName));
        Assert.Equal(new decimal?[] { 12.3m, 30.1m, 25m, null }, records.Select(r => r.AHI));
        // 600 is the code ErrorMessage2StatusCode gives for "Task: Open Recording|Fail".
        Assert.Equal(600, records.Single(r => r.RecordUniqueName == "P3").ErrorStatus);
    }

    [Fact]
    public async Task Scanning_a_changed_recording_again_stores_its_new_numbers_and_dates()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var recording = NoxturnalStandIn.Recording(folder, "Q1", "AHI\tAHI\t12.3\t/h\nRecordingStartDate\tRecordingStartDate\t2024-05-01T23:05\t\n");
        var id = await AddDatastore(folder);
        // Ordering by parameter name puts AHI first and RecordingStartDate second, which the
        // indexes below rely on.
        Task<List<(string? Value, decimal? ValueNumeric, DateTime? ValueDateTime)>> Values() => _program.Run(async s => (await s.GetRequiredService<Context>().ParametersValues
            .Where(v => s.GetRequiredService<Context>().Records.Any(r => r.Id == v.RecordId && r.DatasetId == new Guid(id))).OrderBy(v => v.Parameter.Name)
            .Select(v => new { v.Value, v.ValueNumeric, v.ValueDateTime }).ToListAsync()).Select(v => (v.Value, v.ValueNumeric, v.ValueDateTime)).ToList());
        // Each scan waits until the stored text of some value equals ahi.
        async Task Scan(ProcessAction action, string ahi)
        {
            await Sync(id, action);
            await WaitUntil(async () => (await Values()).Any(v => v.Value == ahi));
        }

        // The file holds 12.3, but the stored text is expected in the comma form "12,3".
        await Scan(ProcessAction.RunPartOfCollection, "12,3");
        File.WriteAllText(Path.Combine(recording, "night1.ndb"), "AHI\tAHI\t20.5\t/h\nRecordingStartDate\tRecordingStartDate\t2024-06-02T22:10\t\n");
        // The changed file must replace both the number and the date on the second scan, which
        // uses RunAllCollection.
        await Scan(ProcessAction.RunAllCollection, "20,5");

        var values = await Values();
        Assert.Equal((20.5m, "20,5"), (values[0].ValueNumeric, values[0].Value));
        Assert.Equal(new DateTime(2024, 6, 2, 22, 10, 0), values[1].ValueDateTime);
    }

    [Fact]
    public async Task Scans_a_datastore_again_after_a_scan_that_found_no_recording()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var id = await AddDatastore(folder);

        // The first scan finds an empty folder; the recording is added only after it, and the
        // second scan must still store it.
        await Sync(id);
        NoxturnalStandIn.Recording(folder, "Rescanned1", "AHI\tAHI\t12.3\t/h\n");
        await Sync(id);

        List<string> names = null!;
        // The assignment inside the condition keeps the last list read, so the assertion uses it
        // without another query.
        await WaitUntil(async () => (names = await _program.Run(s => s.GetRequiredService<Context>().Records.Where(r => r.DatasetId == new Guid(id)).Select(r => r.RecordUniqueName).ToListAsync())).Count > 0);
        Assert.Equal(new[] { "Rescanned1" }, names);
    }

    [Fact]
    public async Task Gives_the_next_waiting_record_when_records_were_added_in_the_same_tick()
    {
        var manager = await _program.Run(s => Task.FromResult(s.GetRequiredService<IRecordManager>()));
        var id = Guid.NewGuid();
        var added = manager.AddDataSet(id, new List<string> { "/data/Tick1", "/data/Tick2", "/data/Tick3" }, null, 1, true, true);
        // Gives all three records the first one's DateAdded, so their times tie.
        added.ForEach(r => r.DateAdded = added[0].DateAdded);
        manager.RecordFinished("/data/Tick1", RecordProgress.Finished, id);

        // After Tick1 finishes, either of the two tied records may come next. RecordUniqueId is
        // the last segment of the path.
        Assert.Contains(manager.NextRecord.RecordUniqueId, new[] { "Tick2", "Tick3" });
    }

    [Fact]
    public async Task Renames_deactivates_and_removes_a_datastore()
    {
        var id = await AddDatastore(Directory.CreateTempSubdirectory().FullName);
        var datastore = (await Datastores()).Single(d => d.Id == id);
        datastore.Name = "Renamed";
        datastore.Active = false;

        await _program.Run(s => s.GetRequiredService<IDatastoreService>().UpdateDatastore(datastore));
        var active = await _program.Run(s => s.GetRequiredService<IDatastoreService>().GetAllDatastoreItems(true));
        Assert.Equal("Renamed", (await Datastores()).Single(d => d.Id == id).Name);
        // After the update, the active-only list no longer includes the deactivated datastore.
        Assert.DoesNotContain(active, d => d.Id == id);

        await _program.Run(async s => { await s.GetRequiredService<IDatastoreService>().Remove(id); return 0; });
        Assert.DoesNotContain(await Datastores(), d => d.Id == id);
    }

    [Fact]
    public async Task Folder_search_reports_its_end_and_stops_when_cancelled_or_the_callback_fails()
    {
        var logic = _program.Host.Services.GetRequiredService<IDataStoreLogic>();
        var folder = Directory.CreateTempSubdirectory().FullName;
        var batches = new List<(int, bool)>();
        // Logs each batch as its path count and whether it was flagged as the last one.
        Func<List<string>, bool, Task> record = (paths, finished) => { batches.Add((paths.Count, finished)); return Task.CompletedTask; };

        await logic.GetLeafDirectoriesWithNdbFilesAsync(folder, record, 2);
        NoxturnalStandIn.Recording(folder, "Search1", "AHI\tAHI\t5\t/h\n");
        NoxturnalStandIn.Recording(folder, "Search2", "AHI\tAHI\t6\t/h\n");
        await logic.GetLeafDirectoriesWithNdbFilesAsync(folder, record, 2);
        // The empty folder gives only the closing (0, true). Two recordings with 2 as the third
        // argument arrive as one batch of two, then the closing empty batch.
        Assert.Equal(new[] { (0, true), (2, false), (0, true) }, batches);

        using var cts = new CancellationTokenSource();
        // The callback cancels the token, and the search must then stop with an
        // OperationCanceledException or a subclass of it.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => logic.GetLeafDirectoriesWithNdbFilesAsync(folder, (paths, finished) => { cts.Cancel(); return Task.CompletedTask; }, 1, cts.Token));
        // The callback throws on any batch that is not the final one, and that exception must
        // reach the caller.
        await Assert.ThrowsAsync<InvalidOperationException>(() => logic.GetLeafDirectoriesWithNdbFilesAsync(folder, (paths, finished) => finished ? Task.CompletedTask : throw new InvalidOperationException(), 1));
    }

    [Fact]
    public async Task Refuses_a_drive_root_over_a_stored_datastore()
    {
        await AddDatastore(Directory.CreateTempSubdirectory().FullName);
        // The drive root of the temp folder lies above the datastore added just before.
        var root = Path.GetPathRoot(Path.GetTempPath());
        var refused = new List<string>();

        // refused.Add collects the refusal messages instead of throwing.
        await _program.Run(async s => { await s.GetRequiredService<IDatastoreService>().CreateDataSet(new[] { root }, refused.Add); return 0; });

        // Exactly one message is expected, and it must name the root.
        Assert.Contains(root, Assert.Single(refused));
        Assert.DoesNotContain(await Datastores(), d => d.FolderPath == root);
    }

    [Fact]
    public async Task Stores_the_record_count_of_a_finished_rescan()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        NoxturnalStandIn.Recording(folder, "Rescan1", "AHI\tAHI\t5\t/h\n");
        NoxturnalStandIn.Recording(folder, "Rescan2", "AHI\tAHI\t6\t/h\n");
        var id = await AddDatastore(folder);

        await _program.Run(async s => { await s.GetRequiredService<IDatastoreService>().UpdateStatus(new Guid(id), (int)DatasetProgress.Finished, 0, null, null); return 0; });

        // NewCount ends up as 2, the number of recordings in the folder.
        Assert.Equal(2, (await Datastores()).Single(d => d.Id == id).NewCount);
    }

    [Fact]
    public async Task A_share_whose_host_cannot_be_resolved_is_not_found()
    {
        var logic = _program.Host.Services.GetRequiredService<IDataStoreLogic>();

        // Names under the .invalid domain never resolve, so the check must return false rather
        // than throw.
        Assert.False(await logic.CheckIfDirectoryExistWithPing(@"\\no-such-host.invalid\share"));
    }

    [Fact]
    public async Task Saves_exports_imports_and_deletes_a_preset()
    {
        var model = new PresetModel { Name = "Respiratory", Description = "AHI over 15", Data = new() { new PresetDataModel { ParameterName = "AHI", ParameterUniqueId = "AHI", FilterType = 32, FilterModels = new() { new FilterPresetModel { UnitOptionType = UnitOptionType.After, Value = "15", ParameterUniqueIdentifier = "AHI" } } } } };
        var id = await _program.Run(s => s.GetRequiredService<IPresetService>().SaveOrUpdatePreset(model));
        // A second preset with the same name must be rejected by the database as a
        // DbUpdateException.
        await Assert.ThrowsAsync<DbUpdateException>(() => _program.Run(s => s.GetRequiredService<IPresetService>().SaveOrUpdatePreset(new PresetModel { Name = "Respiratory" })));
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "respiratory.belronia");

        await _program.Run(async s => { await s.GetRequiredService<IPresetService>().Export(new PresetExportModel { Id = id, Path = file }); return 0; });
        // Deleting before importing means the import has to rebuild the preset from the file
        // alone, under a new id.
        Assert.True(await _program.Run(s => s.GetRequiredService<IPresetService>().Delete(id)));
        var imported = await _program.Run(s => s.GetRequiredService<IPresetService>().Import(file));
        var preset = await _program.Run(s => s.GetRequiredService<IPresetService>().GetPresetById(imported));

        Assert.Equal(("Respiratory", "AHI over 15"), (preset.Name, preset.Description));
        Assert.Equal("AHI", preset.Headers.Single().ParameterName);
        // The header and the filter must come back from the file unchanged.
        Assert.Equal(("15", UnitOptionType.After), (preset.Filters.Single().Value, preset.Filters.Single().UnitOptionType));
    }

    [Fact]
    public async Task Changes_the_type_of_a_parameter()
    {
        // Picks the SubjectAge parameter and switches it to STRING.
        var ahi = (await _program.Run(s => s.GetRequiredService<IParameterService>().GetDefaultParameters(true))).Single(p => p.Name == "SubjectAge");

        await _program.Run(async s => { await s.GetRequiredService<IParameterService>().UpdateParameterType(ahi.Id, (int)UnitType.STRING); return 0; });

        // Reloads the list and finds the parameter by Id, so the changed type is read from the
        // database.
        var changed = (await _program.Run(s => s.GetRequiredService<IParameterService>().GetDefaultParameters(true))).Single(p => p.Id == ahi.Id);
        Assert.Equal((int)UnitType.STRING, changed.Type);
    }

    [Fact]
    public async Task Process_check_passes_with_database_parameters_presets_and_Noxturnal()
    {
        // NoxturnalCmdLogic runs the tool in "c:\", which the start makes where the program runs.
        Directory.CreateDirectory("c:\\");

        var check = await _program.Run(s => s.GetRequiredService<ISettingsService>().ProcessCheck());

        // The zero value of ProcessCheckErrorType is expected, with the database, parameters,
        // presets and Noxturnal all present.
        Assert.Equal((ProcessCheckErrorType)0, check.Error);
        // The DisplayVersion from NoxturnalStandIn's registry file, wrapped in parentheses.
        Assert.Equal("(6.3.1.34323)", check.NoxturnalVersion);
        Assert.Contains(check.Presets, p => p.Name == "default");
    }
}

[Collection("Program")]
public class ProgramWindowTests : IClassFixture<DesktopProgramInElectronHost>
{
    private readonly DesktopProgramInElectronHost _program;

    public ProgramWindowTests(DesktopProgramInElectronHost program)
    {
        _program = program;
    }

    [Fact]
    public async Task Cancelling_a_save_dialog_saves_nothing()
    {
        // No answer queued: the person cancels the dialog.
        var nameless = Path.Combine(AppContext.BaseDirectory, ".csv");
        // File.Delete does not throw on a missing file. The call clears what an earlier run may
        // have left, so the check below sees only this run's result.
        File.Delete(nameless);

        // No dialog answer is queued, so the dialog is cancelled; the test still expects some
        // reply to arrive.
        Assert.NotNull(await _program.Ipc("save-dialog", new { Title = "Save", Ext = "csv", Buffer = Convert.ToBase64String("AHI;12.3"u8.ToArray()) }, "save-dialog-reply"));
        var saveFile = await _program.Ipc("save-file", new { Title = "Save", Ext = "csv" }, "save-file-reply");

        Assert.False(File.Exists(nameless));
        // The save-file reply is a JSON string, and its FilePath is empty when the dialog is
        // cancelled.
        Assert.Equal("", JsonDocument.Parse(saveFile!.Value.GetString()!).RootElement.GetProperty("FilePath").GetString());
    }

    [Fact]
    public async Task A_preset_file_that_does_not_import_gets_the_empty_reply()
    {
        // A preset named as one that exists: the name is unique.
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "default.belronia");
        // "default" already exists as a preset, so the import cannot store this one.
        File.WriteAllText(file, JsonSerializer.Serialize(new PresetImportModel { Name = "default", Data = "[]" }));
        (await _program.Control.PostAsJsonAsync("/dialog", new { kind = "open", answer = new[] { file } })).EnsureSuccessStatusCode();

        var reply = await _program.Ipc("select-file", new { }, "select-file-reply");

        // A failed import is answered with an empty string.
        Assert.Equal("", reply?.GetString());
    }

    [Fact]
    public async Task Opens_the_study_named_in_the_route_in_Noxturnal()
    {
        // TickCount64 makes the path unique per run, so log lines from earlier runs cannot match.
        var study = $@"C:\Studies\Patient{Environment.TickCount64}";
        var log = Path.Combine(NoxturnalStandIn.Root, "stubs", "Noxturnal", "opened-studies.log");

        await _program.Web.GetAsync("api/NoxturnalCLI/" + Uri.EscapeDataString(study));

        // Waits up to 10 s for Noxturnal to log the study, as a line ending in a tab and the path.
        await ProgramJobsTests.WaitUntil(() => Task.FromResult(File.Exists(log) && File.ReadLines(log).Any(l => l.EndsWith("\t" + study))), 10);
        Assert.Contains(File.ReadLines(log), l => l.EndsWith("\t" + study));
    }
}
