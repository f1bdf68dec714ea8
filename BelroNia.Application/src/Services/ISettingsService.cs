/*
 * Defines the settings operations: the startup process check, the CLI version query, version
 * comparison, and reading and writing the scan schedule.
 */
using BelroNia.Application.Models;
using BelroNia.Application.ViewModels;
using System;
using System.Threading.Tasks;

namespace BelroNia.Application.Services;

public interface ISettingsService
{
    public Task<Tuple<RecordProgress, string>> NoxturnalCMDVersion(); 
    public Task<ProcessCheckModel> ProcessCheck();

    /// <summary>
    /// In SettingsService this returns true when version1 is greater than or equal to version2.
    /// </summary>
    public bool CompareVersions(string version1, string version2);

    public ScanScheduleSettings GetScanSchedule();
    public void ModifyScanSchedule(ScanScheduleSettings scanSettings);
}
