/*
 * Runs a sync of every datastore in one pass and then hands off to IRecordLogic's
 * exit-when-finished handling; it can also stop every sync in progress. SyncAllDatastoreAndExit
 * resolves one IRecordLogic from a new DI scope and drives it in a fixed order. It marks the scan
 * state as scanning, fetches the datastores, arms ExitWhenFinished, syncs each folder, waits, and
 * finally calls CheckIfAllTasksAreFinishedAndExit. StopAllSync resolves its own IRecordLogic and
 * stops each datastore id that instance reports as in progress.
 */
using Microsoft.Extensions.DependencyInjection;
using BelroNia.Application.Logic;
using BelroNia.Application.Types;
using BelroNia.Application.ViewModels;
using Serilog;

namespace BelroNia.Application.Services
{
    public class AutomaticScanService : IAutomaticScanService, IDisposable
    {
        private IDatastoreService _datastoreService;
        private ISettingsService _settingsService;
        private IApplicationLogic _applicationLogic;
        private IServiceScopeFactory _scopeFactory;
        public AutomaticScanService(IDatastoreService datastoreService, IApplicationLogic applicationLogic, IServiceScopeFactory scopeFactory)
        {
            _datastoreService = datastoreService;
            _applicationLogic = applicationLogic;
            _scopeFactory = scopeFactory;
        }

        public async Task SyncAllDatastoreAndExit()
        {
            Log.Information("Sync All Active datastores");

            try
            {
                Dictionary<string, object> newScanState = new Dictionary<string, object>
                {
                    { "ScanSchedule:IsScanning", true }
                };

                using (var syncScope = _scopeFactory.CreateScope())
                {
                    // Resolving from the scope means every call below goes to the same
                    // IRecordLogic instance until the scope is disposed at the end of the block.
                    IRecordLogic recordLogic = syncScope.ServiceProvider.GetRequiredService<IRecordLogic>();

                    // Written before any sync starts, so the scan-state file reports scanning
                    // while the folders run. Nothing in this method sets the flag back to false.
                    _applicationLogic.AddOrUpdateAppSettings(newScanState, _applicationLogic.GetBelroNiaScanStatePath);

                    Log.Information("IsScanning updated in scan_state");

                    List<DatastoreViewModel> datasets = await _datastoreService.GetAllDatastoreItems(true);

                    // Armed before the first SyncFolder call, so it covers every sync that the
                    // loop below starts.
                    recordLogic.ExitWhenFinished();

                    Log.Information("Active datasets" + datasets.Count.ToString());

                    // Datastores sync one at a time in list order, each awaited before the next.
                    // An empty list goes straight to the delay and the exit check.
                    for (int i = 0; i < datasets.Count; i++)
                    {
                        var data = new SyncProcessModel
                        {
                            Action = ProcessAction.RunPartOfCollection,
                            Id = datasets[i].Id,
                        };

                        Log.Information("Folder Sync" + datasets[i].Count.ToString());

                        await recordLogic.SyncFolder(data);
                    }

                    Log.Information("SyncAllDatastoreAndExit Delay");

                    // A fixed five-second pause before the completion check.
                    await Task.Delay(5000);

                    Log.Information("CheckIfAllTasksAreFinishedAndExit");

                    await recordLogic.CheckIfAllTasksAreFinishedAndExit();
                }
            }
            catch (Exception ex)
            {
                // A failure in any step is logged and rethrown as a plain Exception that carries
                // only the message, so the original exception type and stack trace do not reach
                // the caller.
                Log.Error(ex.Message);
                throw new Exception(ex.Message);
            }
        }

        public async Task StopAllSync()
        {
            using (var stopScope = _scopeFactory.CreateScope())
            {
                IRecordLogic recordLogic = stopScope.ServiceProvider.GetRequiredService<IRecordLogic>();

                List<Guid> keys = recordLogic.GetCurrentDatastoresInProgress;

                Log.Information("Cancel all datastores");
                // Each stop is awaited in turn, in the order of the in-progress list read above.
                for (int i = 0; i < keys.Count; i++)
                {
                    await recordLogic.StopSync(keys[i].ToString());
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
