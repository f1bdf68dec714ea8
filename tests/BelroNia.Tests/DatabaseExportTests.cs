/*
 * Checks that ExportService writes the same cells to CSV and XLSX files, using the records and
 * values the shared DatabaseFixture put in the database. Export builds a fresh service and context
 * on each call, writes to a new temporary file and returns its path. Csv and Xlsx then read that
 * file back as comma-joined lines, so one list of expected strings can check both formats. Passing
 * no filters turns on IsAllRecords; passing any filters turns it off.
 */
using BelroNia.Application.Constants;
using BelroNia.Application.Logic;
using BelroNia.Application.Models;
using BelroNia.Application.Services;
using BelroNia.Application.Types;
using BelroNia.Application.ViewModels;
using BelroNia.Domain.Entities;
using BelroNia.Infrastructure.DataAccess;
using BelroNia.Infrastructure.Repositories;
using ClosedXML.Excel;

namespace BelroNia.Tests;

/// <summary>
/// The export through ExportService, ExportDataAccess and the #EAVTemp procedures: a CSV and an
/// XLSX of the same records hold the same cells.
/// </summary>
[Collection("Database")]
public class DatabaseExportTests
{
    private readonly DatabaseFixture _db;

    public DatabaseExportTests(DatabaseFixture db)
    {
        _db = db;
    }

    private async Task<string> Export(ExportReportType type, ExportType what, params FilterModel[] filters)
    {
        // The Guid makes each call write a new file. Any report type other than CSV gets the .xlsx
        // extension.
        var path = Path.Combine(Path.GetTempPath(), $"belronia-export-{Guid.NewGuid():N}" + (type == ExportReportType.CSV ? ".csv" : ".xlsx"));
        var logic = new ParameterValueLogic(new ParamerterTypeParser());
        // The same ParameterValueLogic instance goes to both the service and ExportDataAccess.
        var service = new ExportService(new Repository<Parameter>(_db.NewContext()), new DbConstants(), logic, new EventBusService(),
            new ExportDataAccess(_db.ApplicationLogic, new DbConstants(), logic));
        // The headers are in the order AHI, SubjectGender, RecordingStartDate. Each FilterType
        // equals the Type that the fixture gave that parameter.
        await service.Export(new ExportModel
        {
            OutputPath = path,
            ExportReportType = type,
            Type = what,
            IsAllRecords = filters.Length == 0,
            Filters = filters.ToList(),
            RecordHeaders = new List<RecordHeaderModel>
            {
                new() { Id = _db.Number.Id, Name = "AHI", FilterType = 3 },
                new() { Id = _db.Text.Id, Name = "SubjectGender", FilterType = 2 },
                new() { Id = _db.Date.Id, Name = "RecordingStartDate", FilterType = 4 }
            }
        });
        return path;
    }

    /// <summary>
    /// The lines are compared exactly as written, including the trailing comma after R4's empty
    /// date.
    /// </summary>
    private static List<string> Csv(string path) => File.ReadAllLines(path).ToList();

    private static List<string> Xlsx(string path)
    {
        using var workbook = new XLWorkbook(path);
        // Each used row becomes its cells from column 1 through its last used cell. Empty cells in
        // the middle still count, as empty strings, but a trailing empty cell is dropped, so R4
        // reads "R4,1.00,M".
        return workbook.Worksheet(1).RowsUsed().Select(r => string.Join(",", r.Cells(1, r.LastCellUsed()!.Address.ColumnNumber).Select(c => c.GetString()))).ToList();
    }

    [Fact]
    public async Task Writes_the_same_cells_to_csv_and_xlsx()
    {
        // R5 does not appear. Numbers have two decimals and dates use yyyy-MM-dd HH:mm:ss. R4 has
        // no date value, so its last cell is empty.
        var expected = new[]
        {
            "Study Id,AHI,SubjectGender,RecordingStartDate",
            "R1,5.50,M,2024-01-10 08:00:00",
            "R2,12.25,F,2024-02-20 22:15:00",
            "R3,30.00,F,2024-03-05 21:30:00",
            "R4,1.00,M,"
        };

        Assert.Equal(expected, Csv(await Export(ExportReportType.CSV, ExportType.SelectedParameters)));
        // TrimEnd changes only R4's line, matching the trailing empty cell that Xlsx drops.
        Assert.Equal(expected.Select(l => l.TrimEnd(',')), Xlsx(await Export(ExportReportType.Excel, ExportType.SelectedParameters)));
    }

    [Fact]
    public async Task Exports_the_filtered_records_with_all_parameters()
    {
        // The bound uses a decimal comma, as in R2's stored Value "12,25". R2 is expected in the
        // result, so the bound is inclusive.
        var filter = new FilterModel { Id = _db.Number.Id, UnitOptionType = UnitOptionType.IsGreaterThanOrEqual, Value = "12,25" };

        var lines = Csv(await Export(ExportReportType.CSV, ExportType.All, filter));

        // With ExportType.All, the column order differs from the RecordHeaders order, so it does
        // not come from the headers.
        Assert.Equal("Study Id,AHI,RecordingStartDate,SubjectGender", lines[0]);
        Assert.Equal(new[] { "R2,12.25,2024-02-20 22:15:00,F", "R3,30.00,2024-03-05 21:30:00,F" }, lines.Skip(1));
        // No row here ends in an empty cell, so the XLSX lines equal the CSV lines without
        // trimming.
        Assert.Equal(lines, Xlsx(await Export(ExportReportType.Excel, ExportType.All, filter)));
    }

    [Fact]
    public async Task Exports_by_day_strictly_between_and_past_a_range_without_two_values()
    {
        // The first two characters of each data row give the record name, e.g. "R2".
        async Task<string> Names(params FilterModel[] filters)
            => string.Join(",", Csv(await Export(ExportReportType.CSV, ExportType.SelectedParameters, filters)).Skip(1).Select(l => l[..2]));

        // The bound is midnight of 20 Feb, yet R2 at 22:15 that day is kept, so only the day is
        // compared. R4 has no date and is left out.
        Assert.Equal("R1,R2", await Names(new FilterModel { Id = _db.Date.Id, UnitOptionType = UnitOptionType.IsOnOrBefore, Value = new DateTime(2024, 2, 20).Ticks.ToString() }));
        Assert.Equal("R2,R3", await Names(new FilterModel { Id = _db.Date.Id, UnitOptionType = UnitOptionType.IsOnOrAfter, Value = new DateTime(2024, 2, 20, 22, 15, 0).Ticks.ToString() }));
        // Both ends are excluded: 5.5 (R1) and 30 (R3) drop out, and only 12.25 remains.
        Assert.Equal("R2", await Names(new FilterModel { Id = _db.Number.Id, UnitOptionType = UnitOptionType.IsBetweenNotInclusive, Value = "5.5,30" }));
        // An IsBetween filter with a single value removes nothing, so the result equals the first
        // filter alone.
        Assert.Equal("R2,R3", await Names(new FilterModel { Id = _db.Number.Id, UnitOptionType = UnitOptionType.IsGreaterThanOrEqual, Value = "12.25" },
            new FilterModel { Id = _db.Number.Id, UnitOptionType = UnitOptionType.IsBetween, Value = "10" }));
    }
}
