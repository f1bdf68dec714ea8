/*
 * Exposes application settings at api/Settings: release date and version, whether the main window
 * is open, the CLI tool version, closing the process-check window, and reading or changing the
 * scan schedule. Window and release data come from IElectronService, while tool version and scan
 * schedule come from ISettingsService. Errors are logged and, except when closing the
 * process-check window, also passed to HandlingError. Each read action then returns an empty or
 * false result.
 */
using BelroNia.Application.Models;
using Microsoft.AspNetCore.Mvc;
using BelroNia.Application.Services;
using BelroNia.Application.ViewModels;
using BelroNia.Electron.Services;
using Serilog;
using System;
using System.Threading.Tasks;

namespace BelroNia.Electron.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class SettingsController : ControllerBase
    {
        private readonly IDatabaseService _databaseService;
        private readonly IElectronService _electronService;
        private readonly ISettingsService _settingsService;
        public SettingsController(IElectronService electronService,ISettingsService settingsService)
        {
            _electronService = electronService;
            _settingsService = settingsService;
        }

        [HttpGet]
        public ReleasedModel Get()
        {
            try
            {
                return _electronService.GetDateAndVersion();
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
                _electronService.HandlingError(ex);
                return new ReleasedModel();
            }
        }

        [HttpGet("BelroNiaWindowLoaded/")]
        public bool BelroNiaWindowLoaded()
        {
            try
            {
                // Reads IsWindowOpen at call time; false is also returned if reading it throws.
                return _electronService.IsWindowOpen;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
                _electronService.HandlingError(ex);
                return false;
            }
        }

        [HttpGet("GetNoxturnalCMDVersion/")]
        public async Task<Tuple<RecordProgress, string>> GetNoxturnalCMDVersion()
        {
            try
            {
                return await _settingsService.NoxturnalCMDVersion();
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
                _electronService.HandlingError(ex);
                // The exception message travels back in the tuple beside RecordProgress.Error, so
                // the client can show it in place of a version string.
                return new Tuple<RecordProgress, string>(RecordProgress.Error, ex.Message);
            }
        }
        [HttpGet("CloaseProcessCheckWindow/")]
        public void CloaseProcessCheckWindow()
        {
            try
            {
                // Unlike the other actions, a failure here is only logged and not passed to
                // HandlingError.
                _electronService.CloseProcessCheckWindow();
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);                
            }
        }

        [HttpPut("ModifyScanSchedule")]
        public void ModifyScanSchedule(ScanScheduleSettings scanSettings)
        {
            try
            {
                _settingsService.ModifyScanSchedule(scanSettings);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
                _electronService.HandlingError(ex);
            }
        }
        [HttpGet("ScanSchedule")]
        public ScanScheduleSettings ScanSchedule()
        {
            try
            {
                return _settingsService.GetScanSchedule();
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
                _electronService.HandlingError(ex);
                // A default ScanScheduleSettings is returned on failure;
                // DatastoreController.FolderSync reads the same schedule through GetScanSchedule
                // to decide whether a sync may start.
                return new ScanScheduleSettings();
            }
        }
    }
}
