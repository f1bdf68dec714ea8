/*
 * Writes a scan schedule through SettingsService and reads it back from scan_state.json in the
 * program-data folder. The file's earlier contents are kept first and put back afterwards.
 */
using BelroNia.Application.Constants;
using BelroNia.Application.Models;
using BelroNia.Application.Services;
using Microsoft.Extensions.Configuration;

namespace BelroNia.Tests;

public class SettingsServiceTests
{
    [Fact]
    public void Saves_the_scan_schedule_in_scan_state_and_reads_it_back()
    {
        // The installer makes the program-data folder that holds scan_state.json; the test puts
        // back what was there.
        Directory.CreateDirectory(new PathConstants().ProgramDataBelroNia);
        var scanState = Path.Combine(new PathConstants().ProgramDataBelroNia, "scan_state.json");
        // A null here means the file did not exist, so the test deletes the file afterwards
        // instead of rewriting it.
        var before = File.Exists(scanState) ? File.ReadAllText(scanState) : null;
        var configuration = new ConfigurationBuilder().Build();
        var settings = new SettingsService(configuration, NoxturnalStandIn.ApplicationLogic(configuration), null!, null!, null!, null!, null!);
        var lastScan = new DateTime(2024, 5, 1, 6, 0, 0);

        // Only the time of day in DailyTime is used.
        settings.ModifyScanSchedule(new ScanScheduleSettings { IsAutomaticScanning = true, ScanIntervalDays = 2, LastAutomaticScanning = lastScan, DailyTime = new DateTime(1, 1, 1, 7, 30, 0) });
        var read = settings.GetScanSchedule();
        // The file is put back before the asserts, so a failing assert cannot skip this step.
        if (before is null) File.Delete(scanState); else File.WriteAllText(scanState, before);

        Assert.True(read.IsAutomaticScanning);
        Assert.Equal(lastScan, read.LastAutomaticScanning);
        // The last scan on May 1 plus ScanIntervalDays 2 gives May 3, at the DailyTime of 07:30.
        Assert.Equal(new DateTime(2024, 5, 3, 7, 30, 0), read.NextScan);
        Assert.False(read.IsScanning);
    }
}
