/*
 * Checks how ParameterValueLogic sorts raw text written with comma decimals, day.month.year dates,
 * and hour or minute durations into a UnitType with a numeric or date value. It also checks how
 * stored seconds, decimals and dates are formatted back to text. Durations are stored as seconds.
 */
using BelroNia.Application.Logic;
using BelroNia.Application.Types;
using Xunit;

namespace BelroNia.Tests
{
    public class ParameterValueLogicTests
    {
        private readonly ParameterValueLogic _logic = new ParameterValueLogic(new ParamerterTypeParser());

        /// <summary>
        /// Worked examples: "1h 30m" is 3600 + 1800 = 5400 seconds. "01:02" is read as hours and
        /// minutes, 3720. "31.02.2023" is not a valid date and stays STRING, as does "12345678,5".
        /// </summary>
        [Theory]
        [InlineData("12,5", UnitType.NUMBER_STRING, "12.5", null)]
        [InlineData("-3", UnitType.NUMBER_STRING, "-3", null)]
        [InlineData("12345678,5", UnitType.STRING, null, null)]
        [InlineData("5h", UnitType.TIMESPAN_STRING, "18000", null)]
        [InlineData("30m", UnitType.TIMESPAN_STRING, "1800", null)]
        [InlineData("1h 30m", UnitType.TIMESPAN_STRING, "5400", null)]
        [InlineData("01:02:05", UnitType.TIMESPAN_STRING, "3725", null)]
        [InlineData("01:02", UnitType.TIMESPAN_STRING, "3720", null)]
        [InlineData("24.12.2023", UnitType.DATETIME_STRING, null, "2023-12-24 00:00:00")]
        [InlineData("24.12.2023 22:15", UnitType.DATETIME_STRING, null, "2023-12-24 22:15:00")]
        [InlineData("24.12.2023 22:15:30", UnitType.DATETIME_STRING, null, "2023-12-24 22:15:30")]
        [InlineData("31.02.2023", UnitType.STRING, null, null)]
        [InlineData("Rückenlage", UnitType.STRING, null, null)]
        [InlineData("", UnitType.NONE, null, null)]
        public void ConvertToUnitFromRaw_ClassifiesDeDeValues(string raw, UnitType type, string? numeric, string? date)
        {
            var model = _logic.ConvertToUnitFromRaw(raw);

            Assert.Equal(type, model.Type);
            // The raw text is kept unchanged whatever type is chosen.
            Assert.Equal(raw, model.ValueString);
            // The expected number is parsed with the invariant culture, so "12.5" in the data
            // means 12.5.
            Assert.Equal(numeric is null ? null : decimal.Parse(numeric, System.Globalization.CultureInfo.InvariantCulture), model.ValueNumeric);
            Assert.Equal(date, model.ValueDateTime?.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
        }

        [Fact]
        public void DisplayMethods_FormatStoredValues()
        {
            // 3725 s is 1 h 2 min 5 s, and the seconds are dropped in the hours:minutes output.
            Assert.Equal("01:02", _logic.ConvertFromTimeSpanSecondsToString(3725m));
            // 93600 s is 26 h, and the hours do not wrap at 24.
            Assert.Equal("26:00", _logic.FromSecondsToColumn("93600.00"));
            // A negative count and null both give an empty string.
            Assert.Equal("", _logic.ConvertFromTimeSpanSecondsToString(-1m));
            Assert.Equal("", _logic.ConvertFromTimeSpanSecondsToString(null));
            // Always two decimals with a period, so 12.5 gives "12.50".
            Assert.Equal("12.50", _logic.ConvertFromDecimalToString(12.5m));
            Assert.Equal("", _logic.ConvertFromDecimalToString(null));
            Assert.Equal("2023-12-24 22:15:00", _logic.ConvertFromDateTimeToString(new DateTime(2023, 12, 24, 22, 15, 0)));
            Assert.Equal("", _logic.ConvertFromDateTimeToString(null));
        }
    }
}
