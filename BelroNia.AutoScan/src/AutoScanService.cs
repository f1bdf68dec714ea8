/*
 * Counts records that reach Finished. Once Events has been called, it writes the time and that
 * count to the LastAutomaticScanning setting whenever the record logic raises ExitHandler.
 */
using BelroNia.Application.Constants;
using BelroNia.Application.Interfaces;
using BelroNia.Application.Logic;
using BelroNia.Application.Models;
using BelroNia.Application.Services;
using BelroNia.Application.Types;
using BelroNia.Application.ViewModels;
using BelroNia.Domain.Entities;
using BelroNia.Infrastructure.Persistence;

namespace BelroNia.AutoScan;

public class AutoScanService
{
    private IRecordLogic _recordLogic;
    /// <summary>
    /// Starts at zero and only rises through AutomaticScanCountSuccessRecords; the handler reads
    /// its value when ExitHandler fires, not when Events is called.
    /// </summary>
    private int _automaticCounter;
    private IApplicationLogic _applicationLogic;

    public AutoScanService(IRecordLogic recordLogic, IApplicationLogic applicationLogic)
    {
        _recordLogic = recordLogic;
        _automaticCounter = 0;
        _applicationLogic = applicationLogic;
    }

    public void Events()
    {
        // Each call to Events adds another handler, so calling it twice writes the setting twice
        // per exit.
        _recordLogic.ExitHandler += (sender, args) =>
        {
            var today = DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss tt");
            _applicationLogic.WriteToAppsettings("ScanSchedule:LastAutomaticScanning", $"{today} with {_automaticCounter} new studies");
        };
    }


    public void AutomaticScanCountSuccessRecords(RecordProgress progress)
    {
        if (progress == RecordProgress.Finished)
        {
            _automaticCounter++;
        }
    }
}
