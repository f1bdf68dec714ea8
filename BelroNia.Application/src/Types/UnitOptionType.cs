/*
 * Comparison kinds a filter can apply to a value, covering number, text, time span and date
 * conditions.
 */
namespace BelroNia.Application.Types
{
    public enum UnitOptionType
    {
        /// <summary>
        /// Because aliases share values, ToString on such a value may give any of its names, so
        /// store and compare these values by number.
        /// </summary>
        LessThanOrEqual = 1,
        GreaterThanOrEqual = 2,
        RangeXY = 3,
        Contains = 4,
        Equals = 5,
        StartsWith = 6,
        EndsWith = 7,
        DoesNotContain = 8,
        TimespanRange = 9,
        TimespanBefore = 10,
        TimeSpanAfter = 11,
        DateRange = 12,
        DateBefore = 13,
        DateAfter = 14,

        // Names used by the records table and the export for the same values.
        Before = LessThanOrEqual, IsLessThanOrEqual = LessThanOrEqual,
        After = GreaterThanOrEqual, IsGreaterThanOrEqual = GreaterThanOrEqual,
        Interval = RangeXY, IsBetween = RangeXY,
        IsEqualTo = Equals,
        BeginsWith = StartsWith,
        NotContain = DoesNotContain,
        /// <summary>
        /// IsBetweenNotInclusive shares 9 with TimespanRange, so a switch lands on the time span
        /// range case for it.
        /// </summary>
        DateTimeInterval = TimespanRange, IsBetweenNotInclusive = TimespanRange,
        DateTimeBefore = TimespanBefore, IsBefore = TimespanBefore,
        DateTimeAfter = TimeSpanAfter, IsAfter = TimeSpanAfter,
        /// <summary>
        /// The date cases (12 to 14) are separate from the time span cases (9 to 11).
        /// </summary>
        ExactDateTImeInterval = DateRange, IsBetweenDate = DateRange,
        ExactDateTimeBefore = DateBefore, IsOnOrBefore = DateBefore,
        ExactDateTimeAfter = DateAfter, IsOnOrAfter = DateAfter,

    }
}
