/*
 * Exports records stored as one row per record and parameter into a tabular file, and turns a
 * RecordModel's filters into a SQL condition string. ExportPagedEavDataAsync writes the header and
 * builds the condition through LoadConstraints. It then runs a setup command and a materializing
 * procedure on one connection, and calls a paging procedure until a page comes back empty, folding
 * consecutive rows with the same RecordId into one output row. LoadConstraints delegates to
 * ConstraintBuilder, which joins one condition per usable filter with " AND ", using
 * GetPivotExpression to pick the value column and QuoteIfStringNumber to render literals. Progress
 * goes to the callback as a percentage from 5 to 100.
 */
using Microsoft.Data.SqlClient;
using BelroNia.Application.Constants;
using BelroNia.Application.Interfaces;
using BelroNia.Application.Logic;
using BelroNia.Application.Models;
using BelroNia.Application.Types;
using BelroNia.Application.ViewModels;
using System.Data;
using System.Globalization;
using System.Text;

namespace BelroNia.Infrastructure.DataAccess
{
    public class ExportDataAccess : IExportDataAccess
    {
        /// <summary>
        /// Read once in the constructor; each export opens its own connection with it.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Supplies the SQL text and procedure names the export runs, including the choice between
        /// the standard and the custom materializing procedure.
        /// </summary>
        private readonly IDbConstants _dbConstants;
        /// <summary>
        /// Turns stored seconds and date values into the text written for TIMESPAN and date cells.
        /// </summary>
        private readonly IParameterValueLogic _parameterValueLogic;

        public ExportDataAccess(IApplicationLogic applicationLogic, IDbConstants dbConstants, IParameterValueLogic parameterValueLogic)
        {
            _connectionString = applicationLogic.GetConnectionString;
            _dbConstants = dbConstants; 
            _parameterValueLogic = parameterValueLogic;
        }

        /// <summary>
        /// Writes the header, builds the constraints, runs setup and materialization, pages until
        /// an empty page, then saves. The callback receives 5, 15, then 3 more per page up to 75,
        /// then 85 and 100. The writer gets WriteHeaderAsync once, WriteRowAsync once per record
        /// and SaveAsync at the end. recordHeaders must have unique names, since ToDictionary
        /// throws on a duplicate.
        /// </summary>
        public async Task ExportPagedEavDataAsync(IExportWriter exportWriter, RecordModel model, List<IParameter> recordHeaders, bool isCustom, Action<int> callback)
        {
            int progress = 5;
            callback.Invoke(progress);

            // Passed as @Limit to each paging call. lastRecordId starts at 0 and becomes the id of
            // the last record written, so each call is given the point where the previous page's
            // output ended.
            int pageSize = 20000;
            int lastRecordId = 0;
            bool moreRows = true;

            // Sets the column order of the output: header order for custom exports, sorted by name
            // otherwise. The same list drives every row, so cells line up with the header.
            var parameterNames = recordHeaders.Select(m => m.Name).ToList();

            // Sort parameterNames for better formatting
            if (!isCustom)
            {
                parameterNames.Sort();
            }

            // Lets each cell look up its parameter's type by name; every name in parameterNames
            // has an entry because both come from recordHeaders.
            var headerDictionary = recordHeaders.ToDictionary(h => h.Name);

            // 1. WRITE THE DYNAMIC HEADER
            var csvHeader = new List<string> { "Study Id" };
            // The first column holds the record's unique name and the rest hold one parameter
            // each, e.g. headers B and A in a non-custom export give "Study Id", "A", "B".
            csvHeader.AddRange(parameterNames);
            await exportWriter.WriteHeaderAsync(csvHeader);

            // Built before the connection opens, so a bad date filter throws before any SQL runs.
            string constraints = LoadConstraints(model);

            // Both setup commands and all paging calls share this connection, so whatever the
            // earlier calls leave on the session is there for the later ones.
            using (var conn = new SqlConnection(_connectionString))
            {
                await conn.OpenAsync();

                using (var cmd = new SqlCommand(_dbConstants.MaterializeTable, conn))
                {
                    await cmd.ExecuteNonQueryAsync();
                }

                using (var cmd = new SqlCommand(_dbConstants.MaterializeEAVProcedure(isCustom), conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@Constraints", constraints);
                    if (isCustom)
                    {
                        // Custom exports restrict the procedure to the chosen parameters, passed
                        // as comma-joined ids, e.g. ids 4, 9 and 12 give "4,9,12".
                        cmd.Parameters.AddWithValue("@ParameterIds", string.Join(',', recordHeaders.Select(m => m.Id)));
                    }
                    await cmd.ExecuteNonQueryAsync();
                }

                progress += 10;
                callback.Invoke(progress);

                // 2. DATA RETRIEVAL LOOP
                while (moreRows)
                {
                    using (var cmd = new SqlCommand(_dbConstants.EAVMaterializePaging, conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.Add("@LastRecordId", SqlDbType.Int).Value = lastRecordId;
                        cmd.Parameters.Add("@Limit", SqlDbType.Int).Value = pageSize;

                        // SequentialAccess streams each row. The columns below are read in a fixed
                        // order, because a column cannot be revisited once a later one has been
                        // read.
                        using (var reader = await cmd.ExecuteReaderAsync(CommandBehavior.SequentialAccess))
                        {
                            bool hasAnyRow = false;
                            int currentRecordId = -1;
                            string currentRecordUniqueName = "";
                            // Holds the cells of the record being assembled, keyed by parameter
                            // name. A name seen twice for one record keeps its last value, and
                            // names not in parameterNames are never written.
                            var currentParameters = new Dictionary<string, (string strVal, decimal? numVal, DateTime? dtVal)>();

                            while (await reader.ReadAsync())
                            {
                                hasAnyRow = true;

                                // NULL text columns become empty strings, while NULL numeric and
                                // date columns stay null so the formatting below can tell which
                                // kind of value a cell carries.
                                int recId = reader.GetInt32(reader.GetOrdinal("RecordId"));
                                string recUniqueName = reader.IsDBNull(reader.GetOrdinal("RecordUniqueName")) ? "" : reader.GetString(reader.GetOrdinal("RecordUniqueName"));
                                string paramName = reader.IsDBNull(reader.GetOrdinal("ParameterName")) ? "" : reader.GetString(reader.GetOrdinal("ParameterName"));
                                string paramStrVal = reader.IsDBNull(reader.GetOrdinal("ParameterValue")) ? "" : reader.GetString(reader.GetOrdinal("ParameterValue"));
                                decimal? paramNumVal = !reader.IsDBNull(reader.GetOrdinal("ValueNumeric")) ? Convert.ToDecimal(reader["ValueNumeric"]) : null;
                                DateTime? paramDtVal = !reader.IsDBNull(reader.GetOrdinal("ValueDateTime")) ? reader.GetDateTime(reader.GetOrdinal("ValueDateTime")) : null;

                                // A new RecordId means the previous record is complete, so it is
                                // written before its state is replaced. This relies on a record's
                                // rows arriving together; interleaved rows would split one record
                                // across several output rows.
                                if (recId != currentRecordId)
                                {
                                    // Skips the write on the first row of a page, when nothing has
                                    // been collected yet.
                                    if (currentRecordId != -1)
                                    {
                                        var csvRow = new List<string> { currentRecordUniqueName };

                                        foreach (var pName in parameterNames)
                                        {
                                            string dataValue = "";

                                            // Each cell takes the first of these that applies: a
                                            // number on a TIMESPAN parameter becomes a duration
                                            // string; any other number is fixed to two decimals
                                            // with a dot (1234.5 gives "1234.50", 3.14159 gives
                                            // "3.14"); then a date; then non-empty text. A
                                            // parameter the record lacks leaves the cell empty.
                                            if (currentParameters.TryGetValue(pName, out var extracted))
                                            {
                                                if (extracted.numVal != null && ( (headerDictionary[pName].ParameterType == (int)UnitType.TIMESPAN) || (headerDictionary[pName].ParameterType == (int)UnitType.TIMESPAN_STRING) ))
                                                {
                                                    dataValue = _parameterValueLogic.ConvertFromTimeSpanSecondsToString(extracted.numVal);
                                                } 
                                                else if (extracted.numVal != null)
                                                {
                                                    dataValue = extracted.numVal.Value.ToString("F2", CultureInfo.InvariantCulture);
                                                }
                                                else if (extracted.dtVal != null)
                                                {
                                                    dataValue = _parameterValueLogic.ConvertFromDateTimeToString(extracted.dtVal);
                                                }
                                                else if (!string.IsNullOrEmpty(extracted.strVal))
                                                {
                                                    dataValue = extracted.strVal;
                                                }
                                            }

                                            csvRow.Add(dataValue);
                                        }

                                        await exportWriter.WriteRowAsync(csvRow);
                                        // Records the last written id so the next paging call
                                        // passes it as @LastRecordId.
                                        lastRecordId = currentRecordId;
                                    }

                                    currentRecordId = recId;
                                    currentRecordUniqueName = recUniqueName;
                                    currentParameters.Clear();
                                }

                                currentParameters[paramName] = (paramStrVal, paramNumVal, paramDtVal);
                            }

                            // FLUSH LAST ROW
                            if (currentRecordId != -1)
                            {
                                var csvRow = new List<string> { currentRecordUniqueName };

                                foreach (var pName in parameterNames)
                                {
                                    string dataValue = "";

                                    if (currentParameters.TryGetValue(pName, out var extracted))
                                    {
                                        if (extracted.numVal != null && ((headerDictionary[pName].ParameterType == (int)UnitType.TIMESPAN) || (headerDictionary[pName].ParameterType == (int)UnitType.TIMESPAN_STRING)))
                                        {
                                            dataValue = _parameterValueLogic.ConvertFromTimeSpanSecondsToString(extracted.numVal);
                                        }
                                        else if (extracted.numVal != null)
                                        {
                                            dataValue = extracted.numVal.Value.ToString("F2", CultureInfo.InvariantCulture);
                                        }
                                        else if (extracted.dtVal != null)
                                        {
                                            dataValue = _parameterValueLogic.ConvertFromDateTimeToString(extracted.dtVal);
                                        }
                                        else if (!string.IsNullOrEmpty(extracted.strVal))
                                        {
                                            dataValue = extracted.strVal;
                                        }
                                    }

                                    csvRow.Add(dataValue);
                                }

                                await exportWriter.WriteRowAsync(csvRow);
                                lastRecordId = currentRecordId;
                            }

                            // Only a page with no rows ends the loop; a partly filled page still
                            // leads to one more call.
                            if (!hasAnyRow)
                            {
                                moreRows = false;
                            }
                        }
                    }

                    // Progress enters the loop at 15 and grows by 3 per page, reaching 75 after 20
                    // pages; after that it stays at 75 however many pages remain.
                    var progressStep = progress == 75 ? 0 : 3;
                    if (progressStep > 0)
                    {
                        progress += progressStep;
                        callback.Invoke(progress);
                    }
                }
            }

            // Jumps to 85 however many pages ran; SaveAsync then finishes the writer and 100 is
            // reported.
            progress = 85;
            callback.Invoke(progress);

            await exportWriter.SaveAsync();

            progress = 100;
            callback.Invoke(progress);
        }

        /// <summary>
        /// Returns the condition string for the materializing procedure. IsAllRecords true gives
        /// "1=1", and null counts as false. Otherwise at least one filter must target an id present
        /// in RecordHeaders for the filters to be used. With no filters, null filters, or only
        /// filters on other ids, the result is "r.Id=-1".
        /// </summary>
        public string LoadConstraints(RecordModel model)
        {
            var headerModels = model.RecordHeaders;
            var constraintBuilder = new StringBuilder();

            if (model.IsAllRecords.GetValueOrDefault())
            {
                constraintBuilder.Append("1=1");
                return constraintBuilder.ToString();
            }

            var isFilterAvailable = model.Filters?.Count > 0;

            // ConstraintBuilder skips filters on ids absent from RecordHeaders, so this check
            // ensures at least one filter will write a condition.
            var intersections = headerModels.Select(m => m.Id).Intersect(model.Filters?.Select(m => m.Id) ?? Enumerable.Empty<int>());

            if (isFilterAvailable && intersections.Any())
            {
                ConstraintBuilder(constraintBuilder, model.Filters, headerModels);
            }
            else
            {
                constraintBuilder.Append("r.Id=-1");
            }

            return constraintBuilder.ToString();
        }

        /// <summary>
        /// Appends one condition per filter whose Id matches a header, joined by " AND ". For
        /// example, IsLessThanOrEqual "5" on number header 7 plus Contains "ab" on a text header
        /// give "MAX(CASE WHEN pv.ParameterId = 7 THEN pv.ValueNumeric END) &lt;= 5 AND
        /// MAX(...pv.Value...) LIKE '%ab%'". Filters on unknown ids add nothing, not even a
        /// separator.
        /// </summary>
        public void ConstraintBuilder(StringBuilder builder, List<FilterModel> filters, List<RecordHeaderModel> recordHeaderModels)
        {
            bool isFirst = true;

            for (var i = 0; i < filters.Count; i++)
            {
                var filter = filters[i];

                var transformedValue = "";

                // On-or-before and on-or-after filters carry DateTime ticks, which become
                // invariant "yyyy-MM-dd HH:mm:ss" text; for example "0" gives "0001-01-01
                // 00:00:00". The parse runs before the header lookup, so a bad value throws even
                // for a filter on an unknown id. The error is written to the console and rethrown.
                if (filter.UnitOptionType == UnitOptionType.IsOnOrAfter || filter.UnitOptionType == UnitOptionType.IsOnOrBefore)
                {
                    try
                    {
                        var ticks = long.Parse(filter.Value);
                        DateTime dateTime = new DateTime(ticks);
                        transformedValue = dateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    }
                    catch (Exception exception)
                    {
                        Console.WriteLine("Parse Date Constraint" + exception.Message);
                        throw;
                    }
                }

                var model = recordHeaderModels.FirstOrDefault(m => m.Id == filter.Id);

                if (model is not null)
                {
                    // The separator goes in before the condition, so a filter that then writes
                    // nothing still needs the "1=1" added below.
                    if (isFirst)
                        isFirst = false;
                    else
                        builder.Append(" AND ");

                    var pivotExpression = GetPivotExpression(model);
                    // Holds the builder length before the condition; it is compared afterwards to
                    // detect a filter that wrote nothing.
                    var conditionStart = builder.Length;

                    switch (filter.UnitOptionType)
                    {
                        case UnitOptionType.IsLessThanOrEqual:
                            builder.AppendFormat("{0} <= {1}", pivotExpression, QuoteIfStringNumber(model, filter.Value)); 
                            break;

                        case UnitOptionType.IsGreaterThanOrEqual:
                            builder.AppendFormat("{0} >= {1}", pivotExpression, QuoteIfStringNumber(model, filter.Value)); 
                            break;

                        case UnitOptionType.IsBetween:
                            // Expects "from,to", with each side trimmed and rendered separately;
                            // for example "10, 20" on a number header gives "... BETWEEN 10 AND
                            // 20".
                            var range = filter.Value.Split(',');
                            if (range.Length != 2) 
                                break;

                            var from = QuoteIfStringNumber(model, range[0].Trim());
                            var to = QuoteIfStringNumber(model, range[1].Trim());

                            builder.AppendFormat("{0} BETWEEN {1} AND {2}", pivotExpression, from, to); 
                            break;

                        case UnitOptionType.IsBefore:
                            builder.AppendFormat("{0} < {1}", pivotExpression, QuoteIfStringNumber(model, filter.Value)); 
                            break;

                        case UnitOptionType.IsOnOrBefore:
                            // Both sides are cast to DATE, so the time of day is ignored on either
                            // side.
                            builder.AppendFormat("CAST({0} AS DATE) <= CAST({1} AS DATE)", pivotExpression, QuoteIfStringNumber(model, transformedValue)); 
                            break;

                        case UnitOptionType.IsAfter:
                            builder.AppendFormat("{0} > {1}", pivotExpression, QuoteIfStringNumber(model, filter.Value)); 
                            break;

                        case UnitOptionType.IsOnOrAfter:
                            builder.AppendFormat("CAST({0} AS DATE) >= CAST({1} AS DATE)", pivotExpression, QuoteIfStringNumber(model, transformedValue)); 
                            break;

                        case UnitOptionType.IsBetweenNotInclusive:
                            var exclusiveRange = filter.Value.Split(',');
                            if (exclusiveRange.Length != 2) 
                                break;

                            // Both bounds are excluded and the pivot expression is repeated:
                            // "10,20" gives "X > 10 AND X < 20".
                            builder.AppendFormat("{0} > {1} AND {0} < {2}", pivotExpression, QuoteIfStringNumber(model, exclusiveRange[0].Trim()), QuoteIfStringNumber(model, exclusiveRange[1].Trim())); 
                            break;

                        case UnitOptionType.IsBetweenDate:
                            var dateRange = filter.Value.Split(',');
                            if (dateRange.Length != 2) 
                                break;

                            // Both bounds are DateTime ticks. A parse failure here throws without
                            // the console message, and neither date is cast, so both keep their
                            // time of day.
                            var fromTicks = long.Parse(dateRange[0].Trim());
                            DateTime fromDate = new DateTime(fromTicks);
                            var fromDateText = fromDate.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

                            var toTicks = long.Parse(dateRange[1].Trim());
                            DateTime toDate = new DateTime(toTicks);
                            var toDateText = toDate.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

                            builder.AppendFormat("{0} BETWEEN {1} AND {2}", pivotExpression, QuoteIfStringNumber(model, fromDateText), QuoteIfStringNumber(model, toDateText)); 

                            break;

                        case UnitOptionType.Contains:
                            // Text matches skip QuoteIfStringNumber. The value is always quoted
                            // with single quotes doubled, then wrapped in % on the side or sides
                            // the option names.
                            builder.AppendFormat("{0} LIKE '%{1}%'", pivotExpression, filter.Value.Replace("'", "''")); break;

                        case UnitOptionType.IsEqualTo:
                            builder.AppendFormat("{0} = {1}", pivotExpression, QuoteIfStringNumber(model, filter.Value)); break;

                        case UnitOptionType.BeginsWith:
                            builder.AppendFormat("{0} LIKE '{1}%'", pivotExpression, filter.Value.Replace("'", "''")); break;

                        case UnitOptionType.EndsWith:
                            builder.AppendFormat("{0} LIKE '%{1}'", pivotExpression, filter.Value.Replace("'", "''")); break;

                        case UnitOptionType.DoesNotContain:
                            builder.AppendFormat("{0} NOT LIKE '%{1}%'", pivotExpression, filter.Value.Replace("'", "''")); break;
                    }

                    // A filter that wrote no condition (a range without exactly two parts, an
                    // unknown option) restricts nothing, so the " AND " before it still joins a term.
                    if (builder.Length == conditionStart)
                        builder.Append("1=1");
                }
            }
        }

        /// <summary>
        /// Numeric and TIMESPAN headers get a bare literal when the value, with commas turned into
        /// dots, parses as an invariant decimal; for example "3,5" gives 3.5. Anything else,
        /// including non-numeric text on those headers, is wrapped in single quotes with inner
        /// quotes doubled, so O'Neil gives 'O''Neil'.
        /// </summary>
        private string QuoteIfStringNumber(RecordHeaderModel model, string value)
        {
            if (model.FilterType == (int)UnitType.NUMBER || model.FilterType == (int)UnitType.NUMBER_STRING || model.FilterType == (int)UnitType.TIMESPAN || model.FilterType == (int)UnitType.TIMESPAN_STRING)
            {
                var normalized = value.Replace(',', '.');
                if (decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out _))
                {
                    return normalized;
                }
            }
            return "'" + value.Replace("'", "''") + "'";
        }

        /// <summary>
        /// Picks one parameter's value from the pv rows with MAX over a CASE on its id. Numbers and
        /// timespans read ValueNumeric, dates read ValueDateTime, and everything else reads the
        /// text Value. For a number header with id 7 this gives "MAX(CASE WHEN pv.ParameterId = 7
        /// THEN pv.ValueNumeric END)".
        /// </summary>
        private string GetPivotExpression(RecordHeaderModel model)
        {
            if (model.FilterType == (int)UnitType.NUMBER || model.FilterType == (int)UnitType.NUMBER_STRING)
            {
                return $"MAX(CASE WHEN pv.ParameterId = {model.Id} THEN pv.ValueNumeric END)";
            }
            else if (model.FilterType == (int)UnitType.DATETIME || model.FilterType == (int)UnitType.DATETIME_STRING)
            {
                return $"MAX(CASE WHEN pv.ParameterId = {model.Id} THEN pv.ValueDateTime END)";
            }
            else if (model.FilterType == (int)UnitType.TIMESPAN || model.FilterType == (int)UnitType.TIMESPAN_STRING)
            {
                return $"MAX(CASE WHEN pv.ParameterId = {model.Id} THEN pv.ValueNumeric END)";
            }
            else
            {
                return $"MAX(CASE WHEN pv.ParameterId = {model.Id} THEN pv.Value END)";
            }
        }
    }
}
