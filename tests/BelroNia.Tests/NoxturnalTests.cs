/*
 * Runs NoxturnalCLILogic and NoxturnalCmdLogic against the Noxturnal install that NoxturnalStandIn
 * registers. The input is a one-night recording folder. Listing reports publishes its result
 * through EventBusService.SendReportList. Making a report returns the PDF path. StartProcess
 * returns a progress value and the output lines. NoxturnalStandIn has an explicit static
 * constructor, so its first use here writes the registry file and sets WINDOWS_REGISTRY_FILE
 * before ApplicationLogic is built.
 */
using BelroNia.Application.Constants;
using BelroNia.Application.Handlers;
using BelroNia.Application.Logic;
using BelroNia.Application.Models;
using BelroNia.Application.Services;

namespace BelroNia.Tests;

public class NoxturnalTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own temp folder holding
    /// Study7/night1.ndb. Each row is tab-separated id, label, value and unit, and SubjectGender
    /// has an empty unit.
    /// </summary>
    private readonly string _recording = NoxturnalStandIn.Recording(Directory.CreateTempSubdirectory().FullName, "Study7",
        "AHI\tAHI\t12.3\t/h\nSubjectGender\tSubjectGender\tfemale\t\n");

    [Fact]
    public async Task Lists_the_reports_of_a_recording()
    {
        var eventBus = new EventBusService();
        ReportListHandler? published = null;
        // Stays null if the event never fires, and the published! below then fails the test with a
        // null reference.
        eventBus.SendReportList += (sender, list) => published = list;
        var logic = new NoxturnalCLILogic(new PathConstants(), NoxturnalStandIn.ApplicationLogic(), eventBus);

        // The RecordId given here comes back as the Id of the published list.
        var status = await logic.CLI2ReportList(new NoxturnalCLIModel { RecordId = 7 }, _recording);

        Assert.Equal(Application.Types.CLIStatus.Finished, status.Status);
        Assert.Equal(7, published!.Id);
        Assert.Contains("Sleep Summary", published.ReportList);
    }

    [Fact]
    public async Task Makes_a_report_as_PDF()
    {
        var logic = new NoxturnalCLILogic(new PathConstants(), NoxturnalStandIn.ApplicationLogic(), new EventBusService());

        var pdf = await logic.CLI2Report(new NoxturnalCLIModel { RecordId = 7, Arg = "Sleep Summary" }, _recording);

        // The expected name is the report name with "_1.pdf" appended.
        Assert.Equal("Sleep Summary_1.pdf", Path.GetFileName(pdf));
        Assert.StartsWith("%PDF", File.ReadAllText(pdf));
    }

    [Fact]
    public async Task Reads_the_version_from_the_help_command()
    {
        // NoxturnalCmdLogic runs the tool in "c:\", which the start makes where the program runs.
        Directory.CreateDirectory("c:\\");

        var result = await new NoxturnalCmdLogic(NoxturnalStandIn.ApplicationLogic()).StartProcess("help");

        Assert.Equal(RecordProgress.Finished, result.Item1);
        // Matches the DisplayVersion that NoxturnalStandIn writes for Noxturnal in its registry
        // file.
        Assert.Equal("6.3.1.34323", result.Item2[0]);
    }

    [Fact]
    public async Task A_run_that_writes_errors_to_standard_error_fails_with_those_lines()
    {
        Directory.CreateDirectory("c:\\");
        // The output folder given is a file, so the tool stops with an error on standard error.
        var output = Path.GetTempFileName();

        var result = await new NoxturnalCmdLogic(NoxturnalStandIn.ApplicationLogic()).StartProcess($"/lorvitor /recording \"{_recording}\" /statistics /output \"{output}\"");

        Assert.Equal(RecordProgress.Failed, result.Item1);
        // The failure result carries the lines from standard error.
        Assert.Contains(result.Item2, line => line.Contains("FileExistsError"));
    }
}
