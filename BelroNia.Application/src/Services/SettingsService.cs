/*
 * Runs the startup checks and reads and writes the scan schedule. ProcessCheck works through the
 * connection string, the database configuration and permissions, the default parameters, the
 * preset list, and finally the application version and the CLI. Each failure ORs a flag into the
 * model's Error, except a missing connection string, which returns at once. NoxturnalCMDVersion
 * calls the CLI help command with one retry. The scan schedule is stored under keys prefixed
 * "ScanSchedule" in the scan state file, whose path comes from the application logic.
 */
using Microsoft.Extensions.Configuration;
using BelroNia.Application.Constants;
using BelroNia.Application.Interfaces;
using BelroNia.Application.Logic;
using BelroNia.Application.Models;
using BelroNia.Application.ViewModels;
using Serilog;
using Serilog.Formatting.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.ComponentModel.Design.Serialization;
using System.Net.Http.Headers;

namespace BelroNia.Application.Services;

public class SettingsService : ISettingsService
{
    private INoxturnalCmdLogic _noxturnalLogic;
    private INoxturnalCmdConstants _noxturnalCmdConstants;
    private IDatabaseService _databaseService;
    private IPresetService _presetService;
    private ConfigurationRoot _configuration;
    private IParameterService _parameterService;
    private IApplicationLogic _applicationLogic;

    public SettingsService(IConfiguration configuration, IApplicationLogic applicationLogic, INoxturnalCmdLogic noxturnalLogic, INoxturnalCmdConstants noxturnalCmdConstants, IDatabaseService databaseService, IPresetService presetService, IParameterService parameterService)
    {
        _noxturnalLogic = noxturnalLogic;
        _noxturnalCmdConstants = noxturnalCmdConstants;
        _databaseService = databaseService;
        _presetService = presetService;
        // Casts the injected IConfiguration to ConfigurationRoot, so any other implementation
        // throws InvalidCastException here at construction.
        _configuration = (ConfigurationRoot)configuration;
        _parameterService = parameterService;
        _applicationLogic = applicationLogic;
    }
    /// <summary>
    /// Runs the CLI help command and retries it once when the first run failed with an output entry
    /// equal to "Time Out"; the second result replaces the first. On success it returns only the
    /// first output line, or an empty string if there was none. On failure it joins all lines with
    /// commas, so ["a", "b"] gives "a,b".
    /// </summary>
    public async Task<Tuple<RecordProgress, string>> NoxturnalCMDVersion()
    {
        var res = await _noxturnalLogic.StartProcess(_noxturnalCmdConstants.Help);
        if (res.Item1 == RecordProgress.Failed && res.Item2.Contains("Time Out"))
        {
            res = await _noxturnalLogic.StartProcess(_noxturnalCmdConstants.Help);
        }

        if (res.Item1 == RecordProgress.Finished)
        {
            var output = "";
            if (res.Item2.Count > 0)
                output = res.Item2[0];
            return new Tuple<RecordProgress, string>(RecordProgress.Finished, output);
        }
        return new Tuple<RecordProgress, string>(RecordProgress.Failed, string.Join(',', res.Item2));
    }

    public async Task<ProcessCheckModel> ProcessCheck()
    {
        ProcessCheckModel model = new();
        // When CheckIfConnectionStringIsNew is true, the check ends at once with only
        // ConnectionStringNotFound set, and nothing else is tested.
        if (_databaseService.CheckIfConnectionStringIsNew())
        {
            model.Error = ProcessCheckErrorType.ConnectionStringNotFound;
            return model;
        }
        //Database
        DatabaseViewModel viewModel = new();
        try
        {
            await _databaseService.GetConfigForDatabase(viewModel);

        }
        catch (Exception e)
        {
            // An exception whose message is exactly "Failed to Connect to Database" is treated as
            // a bad connection string and returns at once. Any other exception adds
            // DatabaseConnectionError, and the checks continue with whatever the view model holds.
            Log.Error(e.Message);
            if (e.Message.Equals("Failed to Connect to Database"))
            {
                model.Error = ProcessCheckErrorType.ConnectionStringNotFound;
                return model;
            }
            else
            {
                model.Error |= ProcessCheckErrorType.DatabaseConnectionError;
            }


        }

        // The status must equal "Connection Success" exactly; anything else, including null, adds
        // DatabaseConnectionError.
        if (viewModel.ConnectionStatus != "Connection Success")
            model.Error |= ProcessCheckErrorType.DatabaseConnectionError;
        // The permission flag is set only when read and write are both granted and admin is not. A
        // null value counts as false, and lacking read or write sets nothing in this block.
        if (viewModel.HasReadPermission.GetValueOrDefault(false))
        {
            if (viewModel.HasWritePermission.GetValueOrDefault(false))
            {
                if (!viewModel.IsAdmin.GetValueOrDefault(false))
                {
                    model.Error |= ProcessCheckErrorType.HasNotPermissionToDatabasee;
                }
            }
        }
        // An empty, non-null server name also sets the permission flag; a null name does not.
        if (viewModel.ServerName != null && viewModel.ServerName.Length == 0)
        {
            model.Error |= ProcessCheckErrorType.HasNotPermissionToDatabasee;
        }
        model.Database = viewModel;
        // Load Parameters
        try
        {

            model.GetDefaultParameters = await _parameterService.GetDefaultParameters(fromDB: true);
        }
        catch (Exception e)
        {
            Log.Error(e.Message);
            model.Error |= ProcessCheckErrorType.CouldNotGetDefaultParameters;
        }
        // FirstRun is true only for the exact string "true". An empty default parameter list
        // counts as an error only outside the first run: zero parameters with FirstRun "false"
        // adds NoParametersFromNoxturnal.
        var isFirstRunString = _applicationLogic.ReadFromAppSettings("FirstRun");
        model.FirstRun = isFirstRunString == "true";
        if (model.GetDefaultParameters != null && model.GetDefaultParameters.Count == 0 && isFirstRunString != "true")
        {
            model.Error |= ProcessCheckErrorType.NoParametersFromNoxturnal;
        }
        //Presets
        try
        {
            model.Presets = await _presetService.GetPresetList();
            // Because && binds before ||, the flag is set when the list is empty or has no preset
            // named exactly "default". A null list makes Any throw ArgumentNullException, which
            // lands in the catch and sets PresetListError instead.
            if (model.Presets != null && model.Presets.Count == 0 || !model.Presets.Any(m => m.Name.Equals("default")))
            {
                model.Error |= ProcessCheckErrorType.PresetListMissingDefault;
            }
        }
        catch (Exception e)
        {
            Log.Error(e.Message);
            model.Error |= ProcessCheckErrorType.PresetListError;
        }
        //Noxturnal Version
        try
        {
            // The installed version must be at least MinimumRequiredVersion. It is shown in
            // parentheses either way, with the required version added when it is too low. The CLI
            // check still runs afterwards, and any exception in this block, such as a non-numeric
            // version part in CompareVersions, sets NoxturnalCLINotWorking.
            var version = _applicationLogic.GetNoxturnalApplicationVersion();
            if (CompareVersions(version, _noxturnalCmdConstants.MinimumRequiredVersion))
            {
                model.NoxturnalVersion = "(" + version + ")";
            }
            else
            {
                model.NoxturnalVersion = $"(The minimum required version of Noxturnal is not satisfied: {version} < {_noxturnalCmdConstants.MinimumRequiredVersion})";
                model.Error |= ProcessCheckErrorType.MimimumVersionNotFulfilled;
            }


            model.NoxturnalCMDVersion = await NoxturnalCMDVersion();
            if (model.NoxturnalCMDVersion != null && model.NoxturnalCMDVersion.Item1 != RecordProgress.Finished)
            {
                model.Error |= ProcessCheckErrorType.NoxturnalCLINotWorking;
            }

        }
        catch (Exception e)
        {
            model.Error |= ProcessCheckErrorType.NoxturnalCLINotWorking;
            Log.Error(e.Message);
        }
        if (model.Error == ProcessCheckErrorType.None)
        {
            model.Error = ProcessCheckErrorType.None;
        }
        return model;
    }

    /// <summary>
    /// Compares dot-separated integer parts in pairs up to the shorter length and returns true when
    /// version1 is greater than or equal to version2. For example, "7.2.1" against "7.10" stops at
    /// 2 &lt; 10 and returns false, while "7.2" against "7.2.5" matches on both shared parts and
    /// returns true because extra parts are ignored. A non-integer part makes int.Parse throw
    /// FormatException.
    /// </summary>
    public bool CompareVersions(string version1, string version2)
    {
        var parts1 = version1.Split('.');
        var parts2 = version2.Split('.');

        var intParts1 = Array.ConvertAll(parts1, int.Parse);
        var intParts2 = Array.ConvertAll(parts2, int.Parse);

        for (int i = 0; i < Math.Min(intParts1.Length, intParts2.Length); i++)
        {
            if (intParts1[i] < intParts2[i])
            {
                return false; // version1 is lower
            }
            else if (intParts1[i] > intParts2[i])
            {
                return true; // version1 is higher
            }
        }

        return true; // both versions are equal
    }


    private bool IsProcessRunning(string processName)
    {
        // Get a list of processes with the specified process name
        Process[] processes = Process.GetProcessesByName(processName);

        // Check if the process is running
        return processes.Length > 0;
    }
    /// <summary>
    /// Logs the incoming values, then writes four ScanSchedule keys to the scan state file through
    /// AddOrUpdateAppSettings. A null DailyTime is written as DateTime(1,1,1,0,0,0), and
    /// LastAutomaticScanning is written as a round-trip "o" string.
    /// </summary>
    public void ModifyScanSchedule(ScanScheduleSettings scanSettings)
    {
        Log.Information("IsAutomaticScanning: " + scanSettings.IsAutomaticScanning);
        Log.Information("ScanIntervalDays: " + scanSettings.ScanIntervalDays);
        Log.Information("DailyTime: " + scanSettings.DailyTime);
        Log.Information("LastAutomaticScanning: " + (scanSettings.LastAutomaticScanning != null ? ((DateTime)scanSettings.LastAutomaticScanning).ToString("o") : null));
        // A missing last scan time is set to now on the caller's object, so the value written to
        // the file is never null.
        if (scanSettings.LastAutomaticScanning == null)
        {
            scanSettings.LastAutomaticScanning = DateTime.Now;
        }
        // Create a dictionary to store the changes
        var changes = new Dictionary<string, dynamic?>
        {
            { "ScanSchedule:IsAutomaticScanning", scanSettings.IsAutomaticScanning },
            { "ScanSchedule:ScanIntervalDays", scanSettings.ScanIntervalDays },
            { "ScanSchedule:DailyTime", scanSettings.DailyTime != null ? (DateTime)scanSettings.DailyTime : new DateTime(1,1,1,0,0,0)  },
            { "ScanSchedule:LastAutomaticScanning", scanSettings.LastAutomaticScanning != null? ((DateTime)scanSettings.LastAutomaticScanning).ToString("o"): null }
        };
        // Call the UpdateConfigValues method with the changes
        _applicationLogic.AddOrUpdateAppSettings(changes, _applicationLogic.GetBelroNiaScanStatePath);
    }
    /// <summary>
    /// Reads the scan state file, takes its ScanSchedule object and converts it to settings. A
    /// missing object, a null conversion or any exception, such as an unreadable file or malformed
    /// JSON, is logged and yields a new default ScanScheduleSettings.
    /// </summary>
    public ScanScheduleSettings GetScanSchedule()
    {
        try
        {
            // Trim strips U+FEFF byte order marks from both ends so that JObject.Parse receives
            // plain JSON.
            var jsonContent = _applicationLogic.OpenAndRead(_applicationLogic.GetBelroNiaScanStatePath).Trim('\uFEFF');
            var jsonData = JObject.Parse(jsonContent);

            var scanScheduleJsonObject = jsonData["ScanSchedule"];
            if (scanScheduleJsonObject == null)
            {
                Log.Error("GetScanSchedule: Could not parse json to object");
                return new ScanScheduleSettings();
            }
            var scanSchedule = scanScheduleJsonObject.ToObject<ScanScheduleSettings>();
            if (scanSchedule == null)
            {
                Log.Error("GetScanSchedule: Could not parse json to object");
                return new ScanScheduleSettings();
            }
            // IsScanning reflects whether a "BelroNia.AutoScan" process is running now, not what
            // the file says.
            scanSchedule.IsScanning = IsProcessRunning("BelroNia.AutoScan");
            return scanSchedule;
        }
        catch (Exception e)
        {
            Log.Error(e.Message);
            return new ScanScheduleSettings();
        }
    }
}
