namespace BelroNia.Application.Types
{
    /// <summary>
    /// Values 9 to 11 and 12 to 14 apply to time spans and dates; the others apply to numbers or
    /// text.
    /// </summary>
    public enum UnitOptionType
    {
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

    }
}
