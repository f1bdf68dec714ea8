/*
 * Contract for detecting the format of raw parameter text, such as number, time span or date
 * patterns, and converting between that text, SQL values and display strings.
 */
using BelroNia.Application.Models;
using BelroNia.Application.Types;

namespace BelroNia.Application.Logic
{
    public interface IParameterValueLogic
    {
        ParameterTypeModel ConvertToUnitFromRaw(string value);
        string ConvertParameterValueToString(SQLProcedureParameterModel model);
        object ParseValueFromSQLToType(object value, Type type);
        string TicksToDateWithDotBetween(string value);
        string FromMinutesToHours(int minutes);
        string FromSecondsToColumn(string secondsString);
        /// <summary>
        /// The Try methods return a bool and report the matched ParameterTypes value through the
        /// out argument.
        /// </summary>
        bool TryTimeSpanPatterns(string value, out ParameterTypes type);
        bool TryDateTimePatterns(string value, out ParameterTypes type);
        string ConverTimeSpanToNumber(string timeSpanValue, ParameterTypes type);
        string FormatTimeSpan(string timespan, char seperator);
        string ConvertFromHMFormat(string duration);
        /// <summary>
        /// Takes hours and minutes as separate ints and returns text.
        /// </summary>
        string CalculateMinutes(int h, int m);
        string ConvertDateToNumber(string dateValue, ParameterTypes type);
        string ParseDateValue(string dataValue, ParameterTypes types);
        bool TryNumber(string value, out ParameterTypes type);
        /// <summary>
        /// Tests a value against a pattern passed in by the caller.
        /// </summary>
        bool RegularExpressionTest(string value, string pattern);
        string ConvertFromStringToString(string value);
        /// <summary>
        /// The converters from decimal, DateTime and numeric seconds accept null values.
        /// </summary>
        string ConvertFromDecimalToString(decimal? value);
        string ConvertFromDateTimeToString(DateTime? date);
        string ConvertFromTimeSpanSecondsToString(decimal? ValueNumeric);

    }
}
