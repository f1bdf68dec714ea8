/*
 * Reads the pivoted records table and the min/max of a parameter through RecordService, using the
 * database the shared fixture filled. Service wires a new context into the repository and the unit
 * of work. Table builds a RecordModel from an optional filter, a sort column, an offset and a page
 * size. It then reduces each returned JSON item to a "name AHI Start Gender" string and returns
 * those with the reported total.
 */
using BelroNia.Application.Constants;
using BelroNia.Application.Logic;
using BelroNia.Application.Models;
using BelroNia.Application.Services;
using BelroNia.Application.Types;
using BelroNia.Application.ViewModels;
using BelroNia.Infrastructure.DataAccess;
using BelroNia.Infrastructure.Repositories;
using Newtonsoft.Json;

namespace BelroNia.Tests;

/// <summary>
/// The records table and min/max through RecordService, RecordDataAccess and the stored
/// procedures of the migrations.
/// </summary>
[Collection("Database")]
public class DatabaseRecordsTests
{
    private readonly DatabaseFixture _db;

    public DatabaseRecordsTests(DatabaseFixture db)
    {
        _db = db;
    }

    /// <summary>
    /// A fresh context on each call, shared by RecordRepository and UnitOfWork.
    /// </summary>
    private RecordService Service()
    {
        var context = _db.NewContext();
        var recordDataAccess = new RecordDataAccess(new BuildAndExecuteSQLProcedure(_db.ApplicationLogic), new DbConstants());
        return new RecordService(new RecordRepository(context), new UnitOfWork(context), new ParameterValueLogic(new ParamerterTypeParser()), recordDataAccess);
    }

    /// <summary>
    /// sort is a parameter Id, with 0 as the default. A null filter turns on IsAllRecords and sends
    /// an empty filter list.
    /// </summary>
    private async Task<(List<string> Rows, int? Total)> Table(FilterModel? filter = null, int sort = 0, bool desc = false, int offset = 0, int rows = 10)
    {
        var model = new RecordModel
        {
            IsAllRecords = filter is null,
            Filters = filter is null ? new List<FilterModel>() : new List<FilterModel> { filter },
            RecordHeaders = new List<RecordHeaderModel>
            {
                new() { Id = _db.Number.Id, Name = "AHI", FilterType = 3 },
                new() { Id = _db.Date.Id, Name = "Start", FilterType = 4 },
                new() { Id = _db.Text.Id, Name = "Gender", FilterType = 2 }
            },
            SortColumn = new SortColumn { Id = sort, Desc = desc },
            Offset = offset,
            Rows = rows
        };
        var view = await Service().GetPivotedParametersValuesFromStoreProcedure(model, new RecordViewModel());
        // Each item is a JSON object keyed by the header names plus "Id".
        var items = view.Items.Select(JsonConvert.DeserializeObject<Dictionary<string, string>>).ToList();
        // The record name is the second ';'-separated part of Id. A missing date leaves two
        // spaces, as in "R4 1.00  M"; TrimEnd removes the trailing space a missing gender would
        // leave.
        return (items.Select(i => $"{i!["Id"].Split(';')[1]} {i["AHI"]} {i["Start"]} {i["Gender"]}".TrimEnd()).ToList(), view.TotalRows);
    }

    [Fact]
    public async Task Pivots_the_values_of_active_records_with_their_types_sorted_and_paged()
    {
        var (rows, total) = await Table();
        // R5 (inactive dataset) is not listed, and the default order is R1 to R4.
        Assert.Equal(new[] { "R1 5.50 2024-01-10 08:00:00 M", "R2 12.25 2024-02-20 22:15:00 F", "R3 30.00 2024-03-05 21:30:00 F", "R4 1.00  M" }, rows);
        Assert.Equal(4, total);

        // Sorting by AHI descending gives 30 (R3) and 12.25 (R2) on the first page of two.
        Assert.Equal(new[] { "R3", "R2" }, (await Table(sort: _db.Number.Id, desc: true, rows: 2)).Rows.Select(r => r[..2]));
        // The second page at offset 2 gives 5.5 (R1) and 1.00 (R4). Total stays 4, counting all
        // matches rather than the page.
        var page = await Table(sort: _db.Number.Id, desc: true, offset: 2, rows: 2);
        Assert.Equal(new[] { "R1", "R4" }, page.Rows.Select(r => r[..2]));
        Assert.Equal(4, page.Total);
        // Sorting by date ascending puts R4, which has no date, first.
        Assert.Equal(new[] { "R4", "R1", "R2", "R3" }, (await Table(sort: _db.Date.Id)).Rows.Select(r => r[..2]));
    }

    [Fact]
    public async Task Filters_numbers_dates_and_text()
    {
        async Task<string> Names(UnitOptionType option, int id, string value)
        {
            var (rows, total) = await Table(new FilterModel { Id = id, UnitOptionType = option, Value = value });
            // The total must equal the number of rows, with a null total counted as 0.
            Assert.Equal(rows.Count == 0 ? 0 : rows.Count, total ?? 0);
            return string.Join(",", rows.Select(r => r[..2]));
        }

        // R2 at 12.25 is included, so After is inclusive.
        Assert.Equal("R2,R3", await Names(UnitOptionType.After, _db.Number.Id, "12.25"));
        // R4 at exactly 1 is included, so Interval is inclusive at its ends.
        Assert.Equal("R1,R4", await Names(UnitOptionType.Interval, _db.Number.Id, "1,6"));
        Assert.Equal("R2,R3", await Names(UnitOptionType.ExactDateTimeAfter, _db.Date.Id, DatabaseFixture.Day.Ticks.ToString()));
        Assert.Equal("R1,R2", await Names(UnitOptionType.ExactDateTimeBefore, _db.Date.Id, new DateTime(2024, 2, 20).Ticks.ToString()));
        // A DateTimeInterval on the number parameter excludes both ends: 5.5 and 30 drop out,
        // leaving R2.
        Assert.Equal("R2", await Names(UnitOptionType.DateTimeInterval, _db.Number.Id, "5.5,30"));
        Assert.Equal("R1", await Names(UnitOptionType.DateTimeBefore, _db.Date.Id, "2024-02-01"));
        Assert.Equal("R2,R3", await Names(UnitOptionType.Equals, _db.Text.Id, "F"));
        // Lowercase "m" matches "M", so the match ignores case.
        Assert.Equal("R1,R4", await Names(UnitOptionType.Contains, _db.Text.Id, "m"));
        Assert.Equal("", await Names(UnitOptionType.Equals, _db.Text.Id, "X"));
    }

    [Fact]
    public async Task Gives_min_and_max_of_a_parameter()
    {
        // Max 99 comes from R5 in the inactive dataset, so MinMax does not restrict to active
        // records like the table does. Both values have two decimals.
        var minMax = await Service().MinMax(_db.Number.Id);

        Assert.Equal(("1.00", "99.00"), (minMax.Min, minMax.Max));
    }
}
