/*
 * Unit categories in which two-digit values combine two single-digit ones, for example 23 is
 * STRING (2) followed by NUMBER (3).
 */
namespace BelroNia.Application.Types
{
    public enum UnitType
    {
        NONE = 1,
        STRING = 2,
        NUMBER = 3,
        DATETIME = 4,
        TIMESPAN = 5,
        STRING_NUMBER = 23,
        STRING_DATETIME = 24,
        STRING_TIMESPAN = 25,
        NUMBER_STRING = 32,
        DATETIME_STRING = 42,
        TIMESPAN_STRING = 52
    }
}
