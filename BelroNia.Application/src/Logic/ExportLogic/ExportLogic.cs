/*
 * Turns a RecordModel's filters into SQL condition text. LoadConstraints gives 1=1 for all
 * records, the fixed Id=-1 when no filter matches a record header, or the conditions that
 * ConstraintBuilder joins with AND. Each condition compares a pivot expression, an aggregate
 * MAX(CASE ...) over pv rows for one parameter id, with a literal. Because the expression is an
 * aggregate, the text fits a HAVING clause over grouped rows rather than a plain WHERE.
 * NumberOrQuoted, QuoteIfStringNumber and EscapeQuotes build the literals and double any
 * apostrophes inside quoted text.
 */
using System.Globalization;
using System.Text;
using BelroNia.Application.Models;
using BelroNia.Application.Types;
using BelroNia.Application.ViewModels;

namespace BelroNia.Application.Logic.ExportLogic;

public class ExportLogic
{
    /// <summary>
    /// The result is never empty when the method returns, because every path appends at least one
    /// condition.
    /// </summary>
    public string LoadConstraints(RecordModel model)
    {
        var recordHeaders = model.RecordHeaders;
        var builder = new StringBuilder();

        // Only a true IsAllRecords skips the filters; any other value goes on to check them.
        if (model.IsAllRecords == true)
        {
            builder.Append("1=1");
        }
        else
        {
            // Filters reach ConstraintBuilder only when at least one filter Id equals a header Id.
            // A null or empty filter list, or filters that all point to unknown headers, give
            // Id=-1 instead.
            if (model.Filters?.Count > 0 && recordHeaders.Select(m => m.Id).Intersect(model.Filters.Select(m => m.Id)).Any())
            {
                ConstraintBuilder(builder, model.Filters, recordHeaders);
            }
            else
            {
                builder.Append("Id=-1");
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Appends to the given builder without a leading AND, so any text already in it must be joined
    /// by the caller. A filter whose Id has no header is skipped and adds nothing.
    /// </summary>
    public void ConstraintBuilder(StringBuilder builder, List<FilterModel> filters,
        List<RecordHeaderModel> recordHeaderModels)
    {
        var isFirst = true;
        for (var i = 0; i < filters.Count; i++)
        {
            var filter = filters[i];
            var dateFilter = "";
            
            // This parse runs before the header lookup, so a bad tick value throws even for a
            // filter that matches no header.
            if (filter.UnitOptionType is UnitOptionType.DateAfter or UnitOptionType.DateBefore)
            {
                try
                {
                    // Date filters carry DateTime ticks as text. They are formatted invariantly so
                    // the text does not depend on the machine culture; if parsing fails, the
                    // error is written out and rethrown.
                    var dateInTicksAsLong = long.Parse(filter.Value);
                    var date = new DateTime(dateInTicksAsLong);
                    dateFilter = date.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture); 
                }
                catch (Exception e)
                {
                    Console.WriteLine("Parse Date Constraint" +e.Message);
                    throw;
                }
            }
            
            // If header Ids are duplicated, the first match wins.
            var model =
                recordHeaderModels.FirstOrDefault(m =>
                    m.Id == filter.Id);
            if (model != null)
            {
                if (!isFirst)
                {
                    builder.Append(" AND ");
                }
                else
                {
                    isFirst = false;
                }

                var pivotExpr = GetPivotExpression(model);
                // Records where this condition starts, so the check after the switch can tell
                // whether any case wrote text.
                var conditionStart = builder.Length;
                switch (filter.UnitOptionType)
                {
                    case UnitOptionType.LessThanOrEqual:
                        // The header type is ignored here: "5" is written as 5 and "abc" as 'abc'.
                        builder.AppendFormat(
                            "{0} <= {1}",
                            pivotExpr,
                            NumberOrQuoted(filter.Value));
                        break;
                    case UnitOptionType.GreaterThanOrEqual:
                        builder.AppendFormat(
                            "{0} >= {1}",
                            pivotExpr,
                            NumberOrQuoted(filter.Value));
                        break;
                    case UnitOptionType.RangeXY:
                        var rangeParts = filter.Value.Split(',');
                        // A range needs exactly two comma-separated parts, for example "10,20"
                        // gives BETWEEN 10 AND 20. Any other count writes no condition, so 1=1
                        // stands after the " AND " already appended for it.
                        if (rangeParts.Length != 2) break;
                        // For NUMBER headers both branches give the same text. For any other type
                        // the bound is always quoted, so "10,20" on a text header gives BETWEEN
                        // '10' AND '20'.
                        var xValue = model.FilterType == (int)UnitType.NUMBER ? NumberOrQuoted(rangeParts[0].Trim()) : QuoteIfStringNumber(model, rangeParts[0].Trim());
                        var yValue = model.FilterType == (int)UnitType.NUMBER ? NumberOrQuoted(rangeParts[1].Trim()) : QuoteIfStringNumber(model, rangeParts[1].Trim());
                        builder.AppendFormat("{0} BETWEEN {1} AND {2}", pivotExpr, xValue, yValue);
                        break;
                    case UnitOptionType.TimespanBefore:
                        // The literal is left bare only for NUMBER headers, so a TIMESPAN header
                        // with a value of 30 gets '30'.
                        builder.AppendFormat("{0} < {1}", pivotExpr, QuoteIfStringNumber(model, filter.Value));
                        break;
                    case UnitOptionType.DateBefore:
                        // CAST to DATE drops the time of day, so the bound includes the whole day.
                        builder.AppendFormat("CAST({0} AS DATE) <= CAST({1} AS DATE)", pivotExpr, QuoteIfStringNumber(model, dateFilter));
                        break;
                    case UnitOptionType.TimeSpanAfter:
                        builder.AppendFormat("{0} > {1}", pivotExpr, QuoteIfStringNumber(model, filter.Value));
                        break;
                    case UnitOptionType.DateAfter:
                        builder.AppendFormat("CAST({0} AS DATE) >= CAST({1} AS DATE)", pivotExpr, QuoteIfStringNumber(model, dateFilter));
                        break;
                    case UnitOptionType.TimespanRange:
                        var timespanParts = filter.Value.Split(',');
                        if (timespanParts.Length != 2) break;
                        // Both bounds are exclusive here, while the BETWEEN in RangeXY and
                        // DateRange includes them.
                        builder.AppendFormat("{0} > {1} AND {0} < {2}", pivotExpr,  QuoteIfStringNumber(model, timespanParts[0].Trim()),  QuoteIfStringNumber(model, timespanParts[1].Trim()));
                        break;
                    case UnitOptionType.DateRange:
                        var dateRangeParts = filter.Value.Split(',');
                        if (dateRangeParts.Length != 2) break;

                        // As in the single-date cases, a bad tick value makes the whole call
                        // throw.
                        long lowerDateTicks = long.Parse(dateRangeParts[0].Trim());
                        var lowerDateTime = new DateTime(lowerDateTicks);
                        var lowerDate = lowerDateTime.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture); 

                        long upperDateTicks = long.Parse(dateRangeParts[1].Trim());
                        var upperDateTime = new DateTime(upperDateTicks);
                        var upperDate = upperDateTime.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);

                        // There is no CAST here, so unlike DateBefore and DateAfter the time of
                        // day counts in the comparison.
                        builder.AppendFormat("{0} BETWEEN {1} AND {2}", pivotExpr, QuoteIfStringNumber(model, lowerDate),  QuoteIfStringNumber(model, upperDate));
                        break;
                    case UnitOptionType.Contains:
                        // Apostrophes are doubled, so O'Neil becomes LIKE '%O''Neil%'.
                        builder.AppendFormat("{0} LIKE '%{1}%'", pivotExpr, EscapeQuotes(filter.Value));
                        break;
                    case UnitOptionType.Equals:
                        // Uses the header-aware quoting, so a NUMBER header is compared with a
                        // bare number and other types with quoted text.
                        builder.AppendFormat("{0} = {1}", pivotExpr, QuoteIfStringNumber(model, filter.Value));
                        break;
                    case UnitOptionType.StartsWith:
                        builder.AppendFormat("{0} LIKE '{1}%'", pivotExpr, EscapeQuotes(filter.Value));
                        break;
                    case UnitOptionType.EndsWith:
                        builder.AppendFormat("{0} LIKE '%{1}'", pivotExpr, EscapeQuotes(filter.Value));
                        break;
                    case UnitOptionType.DoesNotContain:
                        builder.AppendFormat("{0} NOT LIKE '%{1}%'", pivotExpr, EscapeQuotes(filter.Value));
                        break;
                }

                // A filter that wrote no condition (a range without exactly two parts, an unknown
                // option) restricts nothing.
                if (builder.Length == conditionStart)
                {
                    builder.Append("1=1");
                }
            }
        }
    }


    /// <summary>
    /// Only NUMBER headers can get a bare literal. Every other type, including NUMBER_STRING and
    /// the timespan and date types, is quoted with its apostrophes doubled. For non-NUMBER headers
    /// value must not be null, because Replace is called on it.
    /// </summary>
    private string QuoteIfStringNumber(RecordHeaderModel model, string value)
    {
        if (model.FilterType == (int)UnitType.NUMBER)
        {
            return NumberOrQuoted(value);
        }

        return $"'{value.Replace("'", "''")}'";
    }

    /// <summary>
    /// NumberStyles.Float under the invariant culture accepts a sign, a decimal point, an exponent
    /// and surrounding spaces, but no thousands separator. So "1.5e3" stays bare, while "1,000"
    /// becomes '1,000'. The value is returned as typed, not reformatted.
    /// </summary>
    private static string NumberOrQuoted(string value)
    {
        if (decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
        {
            return value;
        }

        return $"'{EscapeQuotes(value)}'";
    }

    /// <summary>
    /// Null goes in and null comes out, and AppendFormat writes a null argument as empty text.
    /// </summary>
    private static string EscapeQuotes(string value) => value?.Replace("'", "''");

    /// <summary>
    /// FilterTypes 3, 32, 5 and 52 read pv.ValueNumeric, 4 and 42 read pv.ValueDateTime. Any other
    /// type reads the text column pv.Value.
    /// </summary>
    private string GetPivotExpression(RecordHeaderModel model)
    {
        // Map FilterType to correct SQL expression
        if (model.FilterType == (int)UnitType.NUMBER || model.FilterType == (int)UnitType.NUMBER_STRING || model.FilterType == (int)UnitType.TIMESPAN || model.FilterType == (int)UnitType.TIMESPAN_STRING)
        {
            // The CASE yields NULL for other parameters and MAX ignores NULLs, so this picks the
            // value of this one parameter in each group. model.Id is written straight into the
            // text.
            return $"MAX(CASE WHEN pv.ParameterId = {model.Id} THEN pv.ValueNumeric END)";
        }
        else if (model.FilterType == (int)UnitType.DATETIME || model.FilterType == (int)UnitType.DATETIME_STRING)
        {
            return $"MAX(CASE WHEN pv.ParameterId = {model.Id} THEN pv.ValueDateTime END)";
        }

        return $"MAX(CASE WHEN pv.ParameterId = {model.Id} THEN pv.Value END)"; // default to text
    }
}
