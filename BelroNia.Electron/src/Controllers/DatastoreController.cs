/*
 * Serves api/Datastore: lists datastores, updates or removes one, and starts a folder
 * synchronisation. FolderSync is the only action that coordinates services. It reads the scan
 * schedule from ISettingsService and refuses to start while an automatic scan is running. For a
 * forced sync it first resets record sync flags through IRecordService, then hands the model to
 * IDatastoreService. Errors are logged and passed to IElectronService.HandlingError, and an empty
 * list, null or -1 is returned instead of an HTTP error.
 */
using BelroNia.Application.Services;
using BelroNia.Application.Types;
using BelroNia.Application.ViewModels;
using BelroNia.Electron.Services;
using ElectronNET.API.Entities;
using Microsoft.AspNetCore.Mvc;
using Serilog;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BelroNia.Electron.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class DatastoreController : ControllerBase
    {
        private readonly IDatastoreService _datastoreService;
        private readonly IElectronService _electronService;
        private readonly IRecordService _recordService;
        private readonly ISettingsService _settingService;

        public DatastoreController(IDatastoreService datastoreService, IElectronService electronService, IRecordService recordService,
            ISettingsService settingService)
        {
            _electronService = electronService;
            _datastoreService = datastoreService;
            _recordService = recordService;
            _settingService = settingService;
        }

        [HttpGet]
        public async Task<List<DatastoreViewModel>> Get()
        {
            try
            {                
                // The false argument goes to GetAllDatastoreItems unchanged; what it selects is
                // decided by the service.
                return 
                    await _datastoreService.GetAllDatastoreItems(false);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
                _electronService.HandlingError(ex);
                return new List<DatastoreViewModel>();
            }
        }

        /// <summary>
        /// Returns a status code rather than an HTTP error: 1 when the sync was handed to the
        /// datastore service, 0 when refused because an automatic scan is running, -1 when any step
        /// threw.
        /// </summary>
        [HttpPost("FolderSync/")]
        public async Task<int> FolderSync([FromBody] SyncProcessModel model)
        {
            try
            {
                var scanSettings = _settingService.GetScanSchedule();
                // The refusal applies only when automatic scanning is configured; with no schedule
                // (null) or manual scanning the sync goes ahead.
                if (scanSettings != null && scanSettings.IsAutomaticScanning)
                {
                    if (scanSettings.IsScanning == true)
                    {
                        // The warning is shown from a separate task and awaited, then the request
                        // ends with 0 without touching any record.
                        await Task.Factory.StartNew(() => _electronService.WarningWithoutWindow("Scan in Progress",
                        "\"Automatic scan is currently in progress. You cannot stop the scanning process at this time.\\n\\nTo forcefully terminate the scan:\\n\\n1. Open the Start menu in Windows.\\n2. Search for \\\"Services\\\" and run it as Administrator.\\n3. Locate the service named \\\"BelroNiaAutoScanLauncher\\\".\\n4. Right-click it and select Stop.\"",
                        MessageBoxType.warning));
                        return 0;
                    }
                }

                // For a forced sync, SetAllRecordSync is called with false for the Guid parsed
                // from model.Id before FolderSync runs. A malformed Id makes the Guid constructor
                // throw FormatException, so nothing syncs and -1 is returned.
                if (model.ProcessAction == ProcessAction.ForcedSync)
                {
                    await _recordService.SetAllRecordSync(new Guid(model.Id), false);
                }
                await _datastoreService.FolderSync(model);
                return 1;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
                _electronService.HandlingError(ex);
                return -1;
            }
        }
        [HttpPut]
        public async Task<DatastoreViewModel> Put(DatastoreViewModel model)
        {
            try
            {                
                return await _datastoreService.UpdateDatastore(model);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
                _electronService.HandlingError(ex);
                // Null, not an empty model, marks failure to the client here.
                return null;
            }
        }
        [HttpDelete("{id}")]
        public async Task Delete(string id)
        {
            try
            {
                await _datastoreService.Remove(id);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
                _electronService.HandlingError(ex);
            }
        }
    }
}
