using BelroNia.Application.Models;
using BelroNia.Application.ViewModels;
using System;
using System.Threading.Tasks;

namespace BelroNia.Application.Services;

public interface ISettingsService
{
    public Task<Tuple<RecordProgress, string>> NoxturnalCMDVersion(); 
    public Task<ProcessCheckModel> ProcessCheck();

    public bool CompareVersions(string version1, string version2);

    public ScanScheduleSettings GetScanSchedule();
    public void ModifyScanSchedule(ScanScheduleSettings scanSettings);
}
