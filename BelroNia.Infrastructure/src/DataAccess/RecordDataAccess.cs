/*
 * Reads record data through stored procedures that an injected executor runs, with the procedure
 * names taken from injected constants. Each query method passes a callback to the executor and
 * returns a task completed through a TaskCompletionSource when that callback is called with finish
 * set to true; calls with finish false read rows. PivotParameterValues builds its procedure
 * arguments from a RecordModel: LoadConstraints turns filters into SQL condition text,
 * LoadParameters lists the selected parameter ids, and SetOrder builds the sort term. Private
 * helpers write filter values into that text as quoted literals or checked numbers.
 * BuildSelectList makes pivot column expressions from the same record headers.
 */
using Microsoft.Data.SqlClient;
using BelroNia.Application;
using BelroNia.Application.Constants;
using BelroNia.Application.Interfaces;
using BelroNia.Application.Models;
using BelroNia.Application.Types;
using BelroNia.Application.ViewModels;
using System.Globalization;
using System.Text;

namespace BelroNia.Infrastructure.DataAccess
{
    /// <summary>
    /// Holds no state besides the two injected dependencies, so each query builds its own result
    /// objects and completion source.
    /// </summary>
    public class RecordDataAccess : IRecordDataAccess
    {
        /// <summary>
        /// The query methods complete their tasks only when this executor calls their callback with
        /// finish true; if it never does, the awaited task never completes.
        /// </summary>
        private IBuildAndExecuteSQLProcedure _buildAndExecuteSQLProcedure;
        private IDbConstants _dbConstants;

        public RecordDataAccess(IBuildAndExecuteSQLProcedure buildAndExecuteSQLProcedure, IDbConstants dbConstants)
        {
            _buildAndExecuteSQLProcedure = buildAndExecuteSQLProcedure;
            _dbConstants = dbConstants;
        }

        /// <summary>
        /// Gets the min and max values stored for parameter id. The result starts as new
        /// MinMaxViewModel(id) and is overwritten only when a row holds both values as non-DBNull.
        /// With no such row, the model comes back as constructed. With several rows, the last
        /// qualifying row wins. Commas become dots, so a culture-formatted 12,5 comes back as 12.5.
        /// </summary>
        public async Task<MinMaxViewModel> MinMaxProcedure(int id)
        {
            var parameters = new Dictionary<string, object>()
            {
                { "@id", id }
            };

            MinMaxViewModel minmaxModel = new MinMaxViewModel(id);
            // The method awaits tcs, so it returns only after the executor reports finish, not
            // when ExecuteProcedure returns.
            var tcs = new TaskCompletionSource<MinMaxViewModel>();


            _buildAndExecuteSQLProcedure.ExecuteProcedure((reader, finish) =>
            {
                if (finish)
                {
                    tcs.TrySetResult(minmaxModel);
                }
                else
                {
                    // Read is not called here, so the executor must already have positioned the
                    // reader on a row before each non-finish call.
                    var min = reader["min"];
                    var max = reader["max"];
                    if (min != null && min != DBNull.Value && max != DBNull.Value)
                    {
                        minmaxModel.Min = min.ToString()!.Replace(',', '.');
                        minmaxModel.Max = max.ToString()!.Replace(',', '.');
                    }
                }
            }, _dbConstants.GET_MIN_AND_MAX_VALUEs_FOR_PARAMETER, parameters);

            return await tcs.Task;

        }


        /// <summary>
        /// Returns one page of records with the values of every parameter in model.RecordHeaders.
        /// Offset and Rows select the page, and a null Force is sent as false. Unlike
        /// MinMaxProcedure, the callback advances the reader itself and then moves on to a second
        /// result set that holds the total count.
        /// </summary>
        public async Task<List<RecordsWithSelectedParametersModel>> PivotParameterValues(RecordModel model)
        {
            var procedureParameters = new Dictionary<string, object>
            {
                { "@Constraints", LoadConstraints(model) },
                { "@ParameterIds", LoadParameters(model) },
                { "@Order", SetOrder(model.SortColumn) },
                { "@Offset", model.Offset},
                { "@Limit", model.Rows },
                { "@ForceRefresh", model.Force ?? false}
            };

            var recordHeaderModels = model.RecordHeaders;
            List<RecordsWithSelectedParametersModel> res = new List<RecordsWithSelectedParametersModel>();
            var tcs = new TaskCompletionSource<List<RecordsWithSelectedParametersModel>>();

            // The executor call is awaited, yet the list still comes only from tcs. It is set in
            // the finish call, after the row calls have filled res.
            await _buildAndExecuteSQLProcedure.ExecutePivotProcedureAsync((reader, finish) =>
            {
                if (!finish)
                {
                    while (reader.Read())
                    {
                        var recordId = reader["RecordId"] as int?;
                        var recordName = reader["RecordUniqueName"] as string;
                        var parameters = new List<SQLProcedureParameterModel>();
                        for (int i = 0; i < recordHeaderModels.Count; i++)
                        {
                            // Columns are named by header id, so header 7 is read from column "7".
                            // The order of recordHeaderModels also fixes the order of each
                            // record's parameter list.
                            var obj = reader[recordHeaderModels[i].Id.ToString()]!;
                            string val = "";
                            DateTime? valueDateTime = null;
                            decimal? valueNumeric = null;

                            // A NULL column leaves Value as an empty string and both typed values
                            // as null, while ParameterType is still set.
                            if (obj is not null && obj != Convert.DBNull)
                            {
                                if (recordHeaderModels[i].FilterType == (int)UnitType.DATETIME || recordHeaderModels[i].FilterType == (int)UnitType.DATETIME_STRING)
                                {
                                    // The as casts give null instead of throwing when the column
                                    // holds another type; the decimal cast below behaves the same
                                    // way.
                                    valueDateTime = obj as DateTime?;
                                }
                                else if (recordHeaderModels[i].FilterType == (int)UnitType.NUMBER || recordHeaderModels[i].FilterType == (int)UnitType.TIMESPAN ||
                                    recordHeaderModels[i].FilterType == (int)UnitType.NUMBER_STRING || recordHeaderModels[i].FilterType == (int)UnitType.TIMESPAN_STRING)
                                {
                                    valueNumeric = obj as decimal?;
                                }
                                else
                                {
                                    // Every other filter type keeps the value's text in Value and
                                    // leaves both typed fields null.
                                    val = obj.ToString()!;
                                }
                            }

                            parameters.Add(new SQLProcedureParameterModel()
                            {
                                Id = recordHeaderModels[i].Id,
                                Value = val,
                                ValueDateTime = valueDateTime,
                                ValueNumeric = valueNumeric,
                                ParameterType = recordHeaderModels[i].FilterType
                            });
                        }
                        res.Add(new RecordsWithSelectedParametersModel()
                        {
                            RecordId = recordId,
                            SQLProcedureParameterModels = parameters,
                            RecordUniqueName = recordName
                        });
                    }

                    // The second result set carries the count across all pages, and every record
                    // on this page gets it as RowCount. If that set is missing or empty, RowCount
                    // stays at its default.
                    if (reader.NextResult() && reader.Read())
                    {
                        int totalRowCount = reader.GetInt32(reader.GetOrdinal("TotalCount"));

                        foreach (var record in res)
                        {
                            record.RowCount = totalRowCount;
                        }
                    }
                }
                else
                {
                    // If the executor never made a non-finish call, an empty list is returned.
                    tcs.TrySetResult(res);
                }
            }, _dbConstants.GetOrRefreshPivotedParameterValues, procedureParameters);

            return await tcs.Task;

        }


        public string LoadConstraints(RecordModel model)
        {
            var recordHeaderModels = model.RecordHeaders;
            StringBuilder stringBuilder = new StringBuilder();

            if (model.IsAllRecords ?? false)
            {
                stringBuilder.Append("1=1");
            }
            else if ((model.Filters?.Count > 0) && (recordHeaderModels.Select(m => m.Id).Intersect(model.Filters.Select(m => m.Id)).Any()))
            {
                ConstraintBuilderOnlyValue(stringBuilder, model.Filters!, recordHeaderModels);
            }
            else
            {
                stringBuilder.Append("RecordId=-1");
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Appends one condition per filter whose Id matches a header, joined with AND. A filter
        /// with no matching header writes nothing, not even a separator. The header's FilterType
        /// decides how the value is quoted. Example: filter 5 with Before and value 10 writes [5]
        /// &lt;= 10. A following Contains filter on header 6 with value a'b appends AND [6] LIKE
        /// '%a''b%'.
        /// </summary>
        public void ConstraintBuilderOnlyValue(StringBuilder builder, List<FilterModel> filters, List<RecordHeaderModel> recordHeaderModels)
        {
            // Puts AND before each matched condition except the first, so skipped filters never
            // leave a dangling separator.
            bool firstFilter = true;
            foreach (var filter in filters)
            {
                var recordHeader = recordHeaderModels.FirstOrDefault(m => m.Id == filter.Id);
                if (recordHeader is not null)
                {
                    if (!firstFilter)
                    {
                        builder.Append(" AND ");
                    }
                    else
                    {
                        firstFilter = false;
                    }

                    // The bracketed id has the same form as the column alias BuildSelectList gives
                    // each parameter.
                    string columnReference = $"[{recordHeader.Id}]";
                    string dateValue = "";
                    // Exact date filters carry DateTime ticks as text. For example,
                    // 638000000000000000 ticks formats as an invariant "yyyy-MM-dd HH:mm:ss"
                    // string. A parse failure is logged and rethrown.
                    if (filter.UnitOptionType == UnitOptionType.ExactDateTimeAfter || filter.UnitOptionType == UnitOptionType.ExactDateTimeBefore)
                    {
                        try
                        {
                            // long.Parse reads the text as a current-culture integer with no
                            // decimal point. Ticks outside the DateTime range throw from the
                            // constructor and reach the same handler.
                            long ticks = long.Parse(filter.Value);
                            DateTime dateTime = new DateTime(ticks);
                            dateValue = dateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                        }
                        catch (Exception e)
                        {
                            Serilog.Log.Error("Parse Date Constraint", e.Message);
                            throw;
                        }
                    }

                    // Records where this filter's condition starts, so the check after the switch
                    // can tell whether any text was written.
                    int conditionStart = builder.Length;
                    switch (filter.UnitOptionType)
                    {
                        case UnitOptionType.Before:
                            // SqlNumber writes the value only if it parses as an invariant
                            // decimal. So 10.5 stays as it is, but 10,5 or text becomes NULL, and
                            // a comparison with NULL matches no row.
                            builder.AppendFormat("{0} <= {1}", columnReference, SqlNumber(filter.Value));
                            break;
                        case UnitOptionType.After:
                            builder.AppendFormat("{0} >= {1}", columnReference, SqlNumber(filter.Value));
                            break;
                        case UnitOptionType.Interval:
                            // Interval values are "low,high". Any other number of parts writes
                            // no condition for this filter, so 1=1 follows the " AND " written
                            // before it.
                            var parts = filter.Value.Split(',');
                            if (parts.Length == 2)
                            {
                                builder.AppendFormat("{0} BETWEEN {1} AND {2}", columnReference, SqlNumber(parts[0]), SqlNumber(parts[1]));
                            }
                            break;
                        case UnitOptionType.DateTimeBefore:
                            // The comparison is strict here, unlike the inclusive <= of Before.
                            // QuoteIfString quotes the raw value for date and string headers and
                            // sends other types through SqlNumber.
                            builder.AppendFormat("{0} < {1}", columnReference, QuoteIfString(recordHeader, filter.Value));
                            break;
                        case UnitOptionType.ExactDateTimeBefore:
                            // CAST to DATE drops the time of day on both sides, so ticks for any
                            // moment of a day compare as that whole day, and the bound includes
                            // it.
                            builder.AppendFormat("CAST({0} AS DATE) <= CAST({1} AS DATE)", columnReference, QuoteIfString(recordHeader, dateValue));
                            break;
                        case UnitOptionType.DateTimeAfter:
                            builder.AppendFormat("{0} > {1}", columnReference, QuoteIfString(recordHeader, filter.Value));
                            break;
                        case UnitOptionType.ExactDateTimeAfter:
                            builder.AppendFormat("CAST({0} AS DATE) >= CAST({1} AS DATE)", columnReference, QuoteIfString(recordHeader, dateValue));
                            break;
                        case UnitOptionType.DateTimeInterval:
                            var dateParts = filter.Value.Split(',');
                            if (dateParts.Length == 2)
                            {
                                // Both bounds are exclusive, unlike BETWEEN in the numeric
                                // interval, which includes them; {0} repeats the column.
                                builder.AppendFormat("{0} > {1} AND {0} < {2}", columnReference, QuoteIfString(recordHeader, dateParts[0]), QuoteIfString(recordHeader, dateParts[1]));
                            }
                            break;
                        case UnitOptionType.ExactDateTImeInterval:
                            var exDateParts = filter.Value.Split(',');
                            if (exDateParts.Length == 2)
                            {
                                // As in the single exact-date cases, malformed ticks throw out of
                                // the whole constraint build.
                                long exTick1 = long.Parse(exDateParts[0].Trim());
                                DateTime exDateTime1 = new DateTime(exTick1);
                                var exDate1 = exDateTime1.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

                                long exTick2 = long.Parse(exDateParts[1].Trim());
                                DateTime exDateTime2 = new DateTime(exTick2);
                                var exDate2 = exDateTime2.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

                                // QuoteIfStringNumber leaves the formatted date unquoted only for
                                // NUMBER headers; every other type gets a quoted literal.
                                builder.AppendFormat("{0} BETWEEN {1} AND {2}", columnReference, QuoteIfStringNumber(recordHeader, exDate1), QuoteIfStringNumber(recordHeader, exDate2));
                            }
                            break;
                        case UnitOptionType.Contains:
                            // EscapeLiteral doubles single quotes only, so % and _ in the value
                            // keep their LIKE pattern meaning. A null Value formats as empty and
                            // gives LIKE '%%'.
                            builder.AppendFormat("{0} LIKE '%{1}%'", columnReference, EscapeLiteral(filter.Value));
                            break;
                        case UnitOptionType.Equals:
                            builder.AppendFormat("{0} = {1}", columnReference, QuoteIfString(recordHeader, filter.Value));
                            break;
                        case UnitOptionType.StartsWith:
                            builder.AppendFormat("{0} LIKE '{1}%'", columnReference, EscapeLiteral(filter.Value));
                            break;
                        case UnitOptionType.EndsWith:
                            builder.AppendFormat("{0} LIKE '%{1}'", columnReference, EscapeLiteral(filter.Value));
                            break;
                        case UnitOptionType.NotContain:
                            builder.AppendFormat("{0} NOT LIKE '%{1}%'", columnReference, EscapeLiteral(filter.Value));
                            break;
                    }

                    // A filter that wrote no condition (an interval without exactly two parts, an
                    // unknown option) restricts nothing.
                    if (builder.Length == conditionStart)
                    {
                        builder.Append("1=1");
                    }
                }
            }

        }

        /// <summary>
        /// Doubles each single quote so the value stays inside a quoted T-SQL literal, so O'Hara
        /// becomes O''Hara; null passes through as null.
        /// </summary>
        private static string? EscapeLiteral(string? value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Returns the text unchanged when it parses as an invariant-culture decimal under
        /// NumberStyles.Float, which allows a sign, a decimal point, an exponent and surrounding
        /// whitespace. Otherwise it returns the literal NULL. Example: 1e3 stays 1e3, while 12,5
        /// and null both give NULL.
        /// </summary>
        private static string SqlNumber(string? value)
        {
            if (decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            {
                return value!;
            }
            return "NULL";
        }

        /// <summary>
        /// Only the NUMBER type is left unquoted, and its value is written without the SqlNumber
        /// check. NUMBER_STRING, TIMESPAN and every other type are quoted with doubled single
        /// quotes.
        /// </summary>
        private string QuoteIfStringNumber(RecordHeaderModel model, string value)
        {
            if (model.FilterType == (int)UnitType.NUMBER)
            {
                return value;
            }
            return "'" + value.Replace("'", "''") + "'";
        }

        /// <summary>
        /// The two datetime types, STRING, STRING_DATETIME and NONE get a quoted literal, and all
        /// other types go through SqlNumber. Example: a STRING header with It's gives 'It''s'; a
        /// NUMBER header with 5 gives 5 and with abc gives NULL. A null rawValue throws for the
        /// quoted types but becomes NULL for the others.
        /// </summary>
        private string QuoteIfString(RecordHeaderModel recordHeader, string rawValue)
        {
            if ((recordHeader.FilterType == (int)UnitType.DATETIME_STRING) || (recordHeader.FilterType == (int)UnitType.DATETIME) || (recordHeader.FilterType == (int)UnitType.STRING) || (recordHeader.FilterType == (int)UnitType.STRING_DATETIME) || (recordHeader.FilterType == (int)UnitType.NONE))
            {
                return "'" + rawValue.Replace("'", "''") + "'";
            }
            return SqlNumber(rawValue);
        }

        /// <summary>
        /// Joins header ids with commas in header order, so ids 3, 8 and 12 give 3,8,12; with no
        /// headers the result is an empty string.
        /// </summary>
        public string LoadParameters(RecordModel model)
        {
            var recordHeaderModels = model.RecordHeaders;
            var parameters = new StringBuilder();
            for (int i = 0; i < recordHeaderModels.Count; i++)
            {
                parameters.AppendFormat("{0}", recordHeaderModels[i].Id);
                if (recordHeaderModels.Count - 1 != i)
                {
                    parameters.Append(",");
                }
            }
            return parameters.ToString();
        }

        /// <summary>
        /// An Id of -1 or 0 sorts by RecordId, and any other id names that parameter's pivot
        /// column. Example: Id 7 with Desc gives [7] DESC.
        /// </summary>
        public string SetOrder(SortColumn order)
        {
            var orderId = order.Id == -1 || order.Id == 0 ? "RecordId" : order.Id.ToString();


            if (order.Desc)
            {
                return $"[{orderId}] DESC";
            }
            else
            {
                return $"[{orderId}] ASC";
            }
        }

        /// <summary>
        /// Builds a comma-separated list with one pivot expression per header over rows aliased pv.
        /// Example: NUMBER header 4 gives MAX(CASE WHEN pv.ParameterId = 4 THEN pv.ValueNumeric
        /// END) AS [4]. The column read for each type group matches the typed field that
        /// PivotParameterValues fills for the same FilterType values.
        /// </summary>
        public string BuildSelectList(RecordModel model)
        {
            var recordHeaderModels = model.RecordHeaders;
            StringBuilder selectList = new StringBuilder();
            foreach (var recordHeader in recordHeaderModels)
            {
                // Adds the separator before every expression except the first; with no headers the
                // result is an empty string.
                if (selectList.Length > 0)
                    selectList.Append(", ");

                // Each parameter becomes one pivoted column. MAX picks the single non-null value
                // per record under GROUP BY. Any other filter type reads the text column.
                if (recordHeader.FilterType == (int)UnitType.NUMBER || recordHeader.FilterType == (int)UnitType.TIMESPAN || recordHeader.FilterType == (int)UnitType.NUMBER_STRING || recordHeader.FilterType == (int)UnitType.TIMESPAN_STRING)  // Numeric
                {
                    selectList.AppendFormat("MAX(CASE WHEN pv.ParameterId = {0} THEN pv.ValueNumeric END) AS [{0}]", recordHeader.Id);
                }
                else if (recordHeader.FilterType == (int)UnitType.DATETIME || recordHeader.FilterType == (int)UnitType.DATETIME_STRING)  // DateTime
                {
                    selectList.AppendFormat("MAX(CASE WHEN pv.ParameterId = {0} THEN pv.ValueDateTime END) AS [{0}]", recordHeader.Id);
                }
                else // string
                {
                    selectList.AppendFormat("MAX(CASE WHEN pv.ParameterId = {0} THEN pv.Value END) AS [{0}]", recordHeader.Id);
                }

            }

            return selectList.ToString();
        }
    }
}
