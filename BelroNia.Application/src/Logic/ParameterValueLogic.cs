using BelroNia.Application.Models;
using BelroNia.Application.Types;
using Serilog;
using System.Globalization;
using System.Text.RegularExpressions;

namespace BelroNia.Application.Logic
{
    /// <summary>
    /// Reads the text values Noxturnal writes with /culture de-de (decimal comma, day-first dates)
    /// and turns stored values back into display text. Display text is culture-invariant: numbers
    /// as F2 with a dot, dates as "yyyy-MM-dd HH:mm:ss", time spans as HH:MM.
    /// </summary>
    public class ParameterValueLogic : IParameterValueLogic
    {
        private const string NumberPattern = @"^-?\d+(,\d+)?$";
        private const string TimeSpanHPattern = @"^\d+\s?h$";
        private const string TimeSpanMPattern = @"^\d+\s?m$";
        private const string TimeSpanHAndMPattern = @"^\d+\s?h\s?\d+\s?m$";
        private const string TimeSpanColumnPattern = @"^\d+:[0-5]\d(:[0-5]\d)?$";
        private const string DateDotPattern = @"^\d{1,2}\.\d{1,2}\.\d{4}$";
        private const string DateDotAndTimePattern = @"^\d{1,2}\.\d{1,2}\.\d{4}\s+\d{1,2}:\d{2}(:\d{2})?$";
        private const string DateSlashPattern = @"^\d{1,2}/\d{1,2}/\d{4}$";
        private const string DateSlashAndTimePattern = @"^\d{1,2}/\d{1,2}/\d{4}\s+\d{1,2}:\d{2}(:\d{2})?$";
        private const string DateColonPattern = @"^\d{1,2}:\d{1,2}:\d{4}$";
        private const string DateColonAndTimePattern = @"^\d{1,2}:\d{1,2}:\d{4}\s+\d{1,2}:\d{2}(:\d{2})?$";
        private const string DateIsoPattern = @"^\d{4}-\d{2}-\d{2}([T ]\d{2}:\d{2}(:\d{2}(\.\d+)?)?(Z|[+-]\d{2}:\d{2})?)?$";

        // ParametersValues.ValueNumeric is decimal(9,2).
        private const decimal MaxNumeric = 9999999.99m;

        // de-de separators, set by hand so parsing does not depend on the machine's culture data.
        private static readonly NumberFormatInfo _rawNumberFormat = new NumberFormatInfo { NumberDecimalSeparator = ",", NumberGroupSeparator = "." };

        private readonly IParamerterTypeParser _paramerterTypeParser;

        public ParameterValueLogic(IParamerterTypeParser paramerterTypeParser)
        {
            _paramerterTypeParser = paramerterTypeParser;
        }

        /// <summary>
        /// Tries number, then time span, then date; the first family that matches wins. ValueString
        /// always keeps the raw text. A number or time span that does not fit decimal(9,2), or a
        /// date that matches a pattern but is not a real date, is kept as STRING only.
        /// </summary>
        public ParameterTypeModel ConvertToUnitFromRaw(string value)
        {
            var model = new ParameterTypeModel { Type = UnitType.NONE, ValueString = value };
            if (string.IsNullOrWhiteSpace(value))
            {
                return model;
            }

            var raw = value.Trim();
            if (TryNumber(raw, out var type) || TryTimeSpanPatterns(raw, out type))
            {
                var isNumber = type == ParameterTypes.NUMBER;
                if (decimal.TryParse(isNumber ? raw : ConverTimeSpanToNumber(raw, type), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                    isNumber ? _rawNumberFormat : NumberFormatInfo.InvariantInfo, out var number)
                    && Math.Abs(number = Math.Round(number, 2, MidpointRounding.AwayFromZero)) <= MaxNumeric)
                {
                    model.ValueNumeric = number;
                }
                else
                {
                    Log.Warning("Value does not fit decimal(9,2), kept as text: " + raw);
                    type = ParameterTypes.STRING;
                }
            }
            else if (TryDateTimePatterns(raw, out type))
            {
                if (TryParseDate(raw, type, out var date))
                {
                    model.ValueDateTime = date;
                }
                else
                {
                    type = ParameterTypes.STRING;
                }
            }
            else
            {
                type = ParameterTypes.STRING;
            }

            model.Type = _paramerterTypeParser.ParseParameterTypeToUnitType(type);
            return model;
        }

        /// <summary>
        /// Picks the column by the parameter's type code as RecordDataAccess fills it: 4 and 42
        /// are dates, 5 and 52 time span seconds, 3 and 32 numbers; anything else shows Value.
        /// </summary>
        public string ConvertParameterValueToString(SQLProcedureParameterModel model)
        {
            switch ((UnitType)model.ParameterType)
            {
                case UnitType.DATETIME:
                case UnitType.DATETIME_STRING:
                    return ConvertFromDateTimeToString(model.ValueDateTime);
                case UnitType.TIMESPAN:
                case UnitType.TIMESPAN_STRING:
                    return ConvertFromTimeSpanSecondsToString(model.ValueNumeric);
                case UnitType.NUMBER:
                case UnitType.NUMBER_STRING:
                    return ConvertFromDecimalToString(model.ValueNumeric);
                default:
                    return ConvertFromStringToString(model.Value);
            }
        }

        /// <summary>
        /// Null and DBNull give the default of a non-nullable value type and null otherwise.
        /// Nullable types convert to their underlying type, invariantly.
        /// </summary>
        public object ParseValueFromSQLToType(object value, Type type)
        {
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (value is null || value is DBNull)
            {
                return target == type && type.IsValueType ? Activator.CreateInstance(type)! : null!;
            }
            if (target.IsInstanceOfType(value))
            {
                return value;
            }
            if (target.IsEnum)
            {
                return Enum.ToObject(target, value);
            }
            return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Ticks as text, as the date filters send them, e.g. 638000000000000000 gives
        /// "28.09.2022". Text that is not a tick count gives "".
        /// </summary>
        public string TicksToDateWithDotBetween(string value)
        {
            if (!long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var ticks) || ticks < DateTime.MinValue.Ticks || ticks > DateTime.MaxValue.Ticks)
            {
                Log.Warning("Not a tick count: " + value);
                return "";
            }
            return new DateTime(ticks).ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        }

        public string FromMinutesToHours(int minutes)
        {
            return $"{minutes / 60:00}:{minutes % 60:00}";
        }

        /// <summary>
        /// Invariant seconds text to HH:MM, e.g. "3725" or "3725.00" gives "01:02". Hours are not
        /// wrapped at 24 and leftover seconds are dropped. Negative (-1 is the usual marker) or
        /// unreadable text gives "".
        /// </summary>
        public string FromSecondsToColumn(string secondsString)
        {
            if (!decimal.TryParse(secondsString, NumberStyles.Number, CultureInfo.InvariantCulture, out var seconds) || seconds < 0)
            {
                return "";
            }
            var minutes = decimal.Truncate(seconds / 60);
            return $"{decimal.Truncate(minutes / 60):00}:{minutes % 60:00}";
        }

        public bool TryTimeSpanPatterns(string value, out ParameterTypes type)
        {
            type = RegularExpressionTest(value, TimeSpanHAndMPattern) ? ParameterTypes.TIMESPAN_WITH_H_AND_M
                : RegularExpressionTest(value, TimeSpanHPattern) ? ParameterTypes.TIMESPAN_WITH_H
                : RegularExpressionTest(value, TimeSpanMPattern) ? ParameterTypes.TIMESPAN_WITH_M
                : RegularExpressionTest(value, TimeSpanColumnPattern) ? ParameterTypes.TIMESPAN_WITH_COLUMN_FORMATTING
                : ParameterTypes.NONE;
            return type != ParameterTypes.NONE;
        }

        /// <summary>
        /// Day-first for dot, slash and colon dates, as de-de writes them. A dotted date with a
        /// HH:mm(:ss) time is Date_WITH_DOT_BETWEEN_AND_TIME; DATE_WITH_DOT_BETWEEN_AND_TIME_WITH_COLON
        /// is never returned, since the parser has no unit type for it.
        /// </summary>
        public bool TryDateTimePatterns(string value, out ParameterTypes type)
        {
            type = RegularExpressionTest(value, DateDotPattern) ? ParameterTypes.Date_WITH_DOT_BETWEEN
                : RegularExpressionTest(value, DateDotAndTimePattern) ? ParameterTypes.Date_WITH_DOT_BETWEEN_AND_TIME
                : RegularExpressionTest(value, DateSlashPattern) ? ParameterTypes.DATE_WITH_SLASH_BETWEEN
                : RegularExpressionTest(value, DateSlashAndTimePattern) ? ParameterTypes.DATE_WITH_SLASH_BETWEEN_AND_TIME
                : RegularExpressionTest(value, DateColonPattern) ? ParameterTypes.DATE_WITH_COLON_BETWEEN
                : RegularExpressionTest(value, DateColonAndTimePattern) ? ParameterTypes.DATE_WITH_COLON_BETWEEN_AND_TIME
                : RegularExpressionTest(value, DateIsoPattern) ? ParameterTypes.DATE_WITH_ISO_STRING
                : ParameterTypes.NONE;
            return type != ParameterTypes.NONE;
        }

        /// <summary>
        /// Returns total seconds as invariant text, e.g. "1h 30m" gives "5400" and "01:02:05"
        /// gives "3725". Text that does not fit the given type gives "".
        /// </summary>
        public string ConverTimeSpanToNumber(string timeSpanValue, ParameterTypes type)
        {
            try
            {
                var digits = Regex.Matches(timeSpanValue, @"\d+").Select(m => long.Parse(m.Value, CultureInfo.InvariantCulture)).ToList();
                long? seconds = checked(type switch
                {
                    ParameterTypes.TIMESPAN_WITH_H when digits.Count == 1 => digits[0] * 3600,
                    ParameterTypes.TIMESPAN_WITH_M when digits.Count == 1 => digits[0] * 60,
                    ParameterTypes.TIMESPAN_WITH_H_AND_M => long.TryParse(ConvertFromHMFormat(timeSpanValue), out var minutes) ? minutes * 60 : null,
                    ParameterTypes.TIMESPAN_WITH_COLUMN_FORMATTING when digits.Count is 2 or 3 => digits[0] * 3600 + digits[1] * 60 + (digits.Count == 3 ? digits[2] : 0),
                    _ => null
                });
                return seconds?.ToString(CultureInfo.InvariantCulture) ?? "";
            }
            catch (OverflowException)
            {
                Log.Warning("Time span too large: " + timeSpanValue);
                return "";
            }
        }

        /// <summary>
        /// Normalises "h{sep}m" or "h{sep}m{sep}s" to "HH:mm:ss", e.g. "1.2" with '.' gives
        /// "01:02:00". Hours are not capped at 24. Anything else gives "".
        /// </summary>
        public string FormatTimeSpan(string timespan, char seperator)
        {
            var parts = timespan.Trim().Split(seperator);
            var numbers = parts.Select(p => p.All(char.IsAsciiDigit) && long.TryParse(p, out var n) ? n : -1).ToList();
            if (numbers.Count is < 2 or > 3 || numbers.Contains(-1))
            {
                return "";
            }
            return $"{numbers[0]:00}:{numbers[1]:00}:{(numbers.Count == 3 ? numbers[2] : 0):00}";
        }

        /// <summary>
        /// "1h 30m" gives "90" (minutes); text that is not hours and minutes gives "".
        /// </summary>
        public string ConvertFromHMFormat(string duration)
        {
            var match = Regex.Match(duration.Trim(), @"^(\d+)\s?h\s?(\d+)\s?m$");
            if (!match.Success)
            {
                return "";
            }
            if (!int.TryParse(match.Groups[1].Value, out var h) || !int.TryParse(match.Groups[2].Value, out var m))
            {
                return "";
            }
            return CalculateMinutes(h, m);
        }

        public string CalculateMinutes(int h, int m)
        {
            return ((long)h * 60 + m).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the date's ticks as text, the form the date filters use; "" when it does not
        /// parse.
        /// </summary>
        public string ConvertDateToNumber(string dateValue, ParameterTypes type)
        {
            return TryParseDate(dateValue, type, out var date) ? date.Ticks.ToString(CultureInfo.InvariantCulture) : "";
        }

        /// <summary>
        /// Returns the date as invariant "yyyy-MM-dd HH:mm:ss", the form the SQL constraints use;
        /// "" when it does not parse.
        /// </summary>
        public string ParseDateValue(string dataValue, ParameterTypes types)
        {
            return TryParseDate(dataValue, types, out var date) ? date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : "";
        }

        /// <summary>
        /// Whole or decimal-comma numbers with an optional minus, e.g. "12" or "-12,5". A dot is
        /// not taken as a decimal point.
        /// </summary>
        public bool TryNumber(string value, out ParameterTypes type)
        {
            type = RegularExpressionTest(value, NumberPattern) ? ParameterTypes.NUMBER : ParameterTypes.NONE;
            return type == ParameterTypes.NUMBER;
        }

        public bool RegularExpressionTest(string value, string pattern)
        {
            return value is not null && Regex.IsMatch(value, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        public string ConvertFromStringToString(string value)
        {
            return value ?? "";
        }

        public string ConvertFromDecimalToString(decimal? value)
        {
            return value?.ToString("F2", CultureInfo.InvariantCulture) ?? "";
        }

        public string ConvertFromDateTimeToString(DateTime? date)
        {
            return date?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? "";
        }

        public string ConvertFromTimeSpanSecondsToString(decimal? ValueNumeric)
        {
            return ValueNumeric is null ? "" : FromSecondsToColumn(ValueNumeric.Value.ToString(CultureInfo.InvariantCulture));
        }

        private static bool TryParseDate(string value, ParameterTypes type, out DateTime date)
        {
            string[]? formats = type switch
            {
                ParameterTypes.Date_WITH_DOT_BETWEEN => new[] { "d.M.yyyy" },
                ParameterTypes.Date_WITH_DOT_BETWEEN_AND_TIME => new[] { "d.M.yyyy H:mm", "d.M.yyyy H:mm:ss" },
                ParameterTypes.DATE_WITH_SLASH_BETWEEN => new[] { "d'/'M'/'yyyy" },
                ParameterTypes.DATE_WITH_SLASH_BETWEEN_AND_TIME => new[] { "d'/'M'/'yyyy H:mm", "d'/'M'/'yyyy H:mm:ss" },
                ParameterTypes.DATE_WITH_COLON_BETWEEN => new[] { "d':'M':'yyyy" },
                ParameterTypes.DATE_WITH_COLON_BETWEEN_AND_TIME => new[] { "d':'M':'yyyy H:mm", "d':'M':'yyyy H:mm:ss" },
                _ => null
            };
            if (type == ParameterTypes.DATE_WITH_ISO_STRING)
            {
                return DateTime.TryParse(value?.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out date);
            }
            if (formats is not null && DateTime.TryParseExact(value?.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.AllowInnerWhite, out date))
            {
                return true;
            }
            Log.Warning("Date does not parse as " + type + ": " + value);
            date = default;
            return false;
        }
    }
}
