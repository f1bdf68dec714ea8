/*
 * Formats that a raw parameter value can be recognised as, from plain string and number through
 * time span and date layouts; NONE is zero.
 */
namespace BelroNia.Application.Types
{
    public enum ParameterTypes
    {
        NONE = 0,
        STRING = 1,
        NUMBER = 2,
        TIMESPAN_WITH_H = 3,
        TIMESPAN_WITH_M = 4,
        TIMESPAN_WITH_H_AND_M = 5,
        TIMESPAN_WITH_COLUMN_FORMATTING = 6,
        Date_WITH_DOT_BETWEEN = 7,
        Date_WITH_DOT_BETWEEN_AND_TIME = 8,
        DATE_WITH_SLASH_BETWEEN = 9,
        DATE_WITH_SLASH_BETWEEN_AND_TIME = 10,
        DATE_WITH_COLON_BETWEEN = 11,
        DATE_WITH_COLON_BETWEEN_AND_TIME = 12,
        DATE_WITH_DOT_BETWEEN_AND_TIME_WITH_COLON = 13,
        /// <summary>
        /// Date written as an ISO string.
        /// </summary>
        DATE_WITH_ISO_STRING = 14
    }
}
