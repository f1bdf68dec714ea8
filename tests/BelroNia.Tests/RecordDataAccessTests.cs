/*
 * Checks how RecordDataAccess.LoadConstraints turns a RecordModel into a SQL WHERE fragment. A
 * filter is tied to a record header by a shared Id, and the header's bracketed Id becomes the
 * column name. The filter's UnitOptionType picks the kind of comparison, and the header's
 * FilterType picks how the value is read. Each test builds a model and compares the exact string
 * that comes back.
 */
using BelroNia.Application.Models;
using BelroNia.Application.Types;
using BelroNia.Application.ViewModels;
using BelroNia.Infrastructure.DataAccess;

namespace BelroNia.Tests;

public class RecordDataAccessTests
{
    /// <summary>
    /// The time of day is kept so the date literals show it, and the interval's end is this moment
    /// one day later.
    /// </summary>
    private static readonly DateTime Day = new DateTime(2024, 1, 15, 8, 30, 0);

    /// <summary>
    /// Gives one header and one filter the same Id 7, so the filter applies to column [7].
    /// </summary>
    private static string Constraints(UnitOptionType option, string value, int filterType, bool? all = null)
    {
        var model = new RecordModel()
        {
            IsAllRecords = all,
            RecordHeaders = new List<RecordHeaderModel> { new RecordHeaderModel { Id = 7, FilterType = filterType } },
            Filters = new List<FilterModel> { new FilterModel { Id = 7, UnitOptionType = option, Value = value } }
        };
        // LoadConstraints reads only the model, so the two constructor arguments can be null here.
        return new RecordDataAccess(null!, null!).LoadConstraints(model);
    }

    [Fact]
    public void Builds_a_constraint_for_each_kind_of_filter()
    {
        // When IsAllRecords is true, the result is "1=1" whatever the filters are.
        Assert.Equal("1=1", Constraints(UnitOptionType.Before, "5", 3, all: true));
        Assert.Equal("[7] <= 5", Constraints(UnitOptionType.Before, "5", 3));
        Assert.Equal("[7] >= NULL", Constraints(UnitOptionType.After, "5,5", 3));
        Assert.Equal("[7] BETWEEN 1.5 AND 9", Constraints(UnitOptionType.Interval, "1.5,9", 3));
        // DateTimeBefore compares the raw number with a strict less-than, while Before uses <=.
        Assert.Equal("[7] < 3600", Constraints(UnitOptionType.DateTimeBefore, "3600", 52));
        // The value is a tick count, written out as 'yyyy-MM-dd HH:mm:ss', and both sides are cast
        // so only the date is compared.
        Assert.Equal("CAST([7] AS DATE) >= CAST('2024-01-15 08:30:00' AS DATE)", Constraints(UnitOptionType.ExactDateTimeAfter, Day.Ticks.ToString(), 42));
        Assert.Equal("[7] BETWEEN '2024-01-15 08:30:00' AND '2024-01-16 08:30:00'",
            Constraints(UnitOptionType.ExactDateTImeInterval, $"{Day.Ticks},{Day.AddDays(1).Ticks}", 4));
        // The single quote in O'Neil is doubled so it stays inside the SQL literal.
        Assert.Equal("[7] LIKE '%O''Neil%'", Constraints(UnitOptionType.Contains, "O'Neil", 2));
        Assert.Equal("[7] = 'M'", Constraints(UnitOptionType.Equals, "M", 2));
        Assert.Equal("[7] LIKE 'A%'", Constraints(UnitOptionType.StartsWith, "A", 2));
        Assert.Equal("[7] NOT LIKE '%x%'", Constraints(UnitOptionType.NotContain, "x", 1));
    }

    [Fact]
    public void Joins_a_filter_that_writes_no_condition_with_a_true_term()
    {
        string Two(UnitOptionType option, string value) => new RecordDataAccess(null!, null!).LoadConstraints(new RecordModel()
        {
            RecordHeaders = new List<RecordHeaderModel> { new RecordHeaderModel { Id = 7, FilterType = 3 } },
            Filters = new List<FilterModel>
            {
                new FilterModel { Id = 7, UnitOptionType = UnitOptionType.Before, Value = "5" },
                new FilterModel { Id = 7, UnitOptionType = option, Value = value }
            }
        });

        // An Interval with only one bound writes no condition, so the true term keeps the AND
        // valid.
        Assert.Equal("[7] <= 5 AND 1=1", Two(UnitOptionType.Interval, "5"));
        // An enum value with no named member also falls back to 1=1.
        Assert.Equal("[7] <= 5 AND 1=1", Two((UnitOptionType)99, "5"));
    }

    [Fact]
    public void Matches_no_record_when_no_filter_refers_to_a_column()
    {
        var model = new RecordModel()
        {
            RecordHeaders = new List<RecordHeaderModel> { new RecordHeaderModel { Id = 7, FilterType = 3 } },
            Filters = new List<FilterModel> { new FilterModel { Id = 8, UnitOptionType = UnitOptionType.Before, Value = "5" } }
        };

        // Filter Id 8 matches no header, and RecordId=-1 makes the query return nothing.
        Assert.Equal("RecordId=-1", new RecordDataAccess(null!, null!).LoadConstraints(model));
    }
}
