/*
 * Maps each parameter type to the unit type that describes how its value is held as text: numbers
 * go to a number string, the four timespan forms to a timespan string, and the seven date forms to
 * a date-time string.
 */
using BelroNia.Application.Types;

namespace BelroNia.Application.Logic
{
    public class ParamerterTypeParser : IParamerterTypeParser
    {
        public UnitType ParseParameterTypeToUnitType(ParameterTypes type)
        {
            switch (type)
            {
                
                case ParameterTypes.NONE:
                    return UnitType.NONE;
                case ParameterTypes.STRING:
                    return UnitType.STRING;
                case ParameterTypes.NUMBER:
                    return UnitType.NUMBER_STRING;
                case ParameterTypes.TIMESPAN_WITH_H:
                case ParameterTypes.TIMESPAN_WITH_M:
                case ParameterTypes.TIMESPAN_WITH_H_AND_M:
                case ParameterTypes.TIMESPAN_WITH_COLUMN_FORMATTING:
                    return UnitType.TIMESPAN_STRING;
                case ParameterTypes.Date_WITH_DOT_BETWEEN:
                case ParameterTypes.Date_WITH_DOT_BETWEEN_AND_TIME:
                case ParameterTypes.DATE_WITH_SLASH_BETWEEN:
                case ParameterTypes.DATE_WITH_SLASH_BETWEEN_AND_TIME:
                case ParameterTypes.DATE_WITH_COLON_BETWEEN:
                case ParameterTypes.DATE_WITH_COLON_BETWEEN_AND_TIME:
                case ParameterTypes.DATE_WITH_ISO_STRING:
                    return UnitType.DATETIME_STRING;
                // Any value not listed, including undefined enum values cast from integers, falls
                // back to plain string instead of throwing.
                default:
                    return UnitType.STRING;
            }
        }
    }
}
