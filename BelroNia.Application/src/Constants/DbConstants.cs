/*
 * Supplies the database object names and SQL text that the data layer runs against the parameter
 * value store. It holds table and stored procedure names, two JSON default column presets, a batch
 * that creates a session temp table, and T-SQL pivot templates that turn rows of record, parameter
 * and value into one row per record. MaterializeEAVProcedure picks between the two materialize
 * procedure names. The pivot templates contain {ParameterIds}, {Constraints}, {PivotColumns} and
 * {Order} placeholders, which must be replaced before running. They also expect @Offset and @Limit
 * as SQL parameters and return two result sets: one page, then the total count. Every member
 * returns a fixed value, so the class holds no state.
 */
namespace BelroNia.Application.Constants
{
    /// <summary>
    /// Contains Constant values for Db use.
    /// </summary>
    public class DbConstants : IDbConstants
    {
        /// <summary>
        /// Name of the table that holds one row per record and parameter, which is the
        /// entity-attribute-value store the pivot queries read.
        /// </summary>
        public string ParametersValuesTable { get { return "ParametersValues"; } }

        /// <summary>
        /// Default column preset as a JSON array of filter models. Each entry's FilterType picks
        /// the filter editor, and FilterModels starts empty so no filter is applied until the user
        /// adds one.
        /// </summary>
        public string PresetDefaultData
        {
            get
            {
                // The verbatim string turns each doubled quote into one quote, and the line breaks
                // between entries are ordinary JSON whitespace, so callers get one parseable array
                // of 18 entries. IsIdentifier is false on every entry. The entries differ from
                // PresetDefaultDataUS only in four places: the ids OximetryODI and PLMSIndexREM,
                // and the display names for PLMSIndexREM, SleepTotalSleepTime and
                // PAPWakeafterSleepOnset.
                return @"[
                {""ParameterUniqueId"":""SubjectNameUS"",""ParameterName"":""SubjectNameUS"",""FilterType"":2,""IsIdentifier"":false,""FilterModels"":[]},
                {""ParameterUniqueId"":""SubjectID"",""ParameterName"":""SubjectID"",""FilterType"":1,""IsIdentifier"":false,""FilterModels"":[]},
                {""ParameterUniqueId"":""OximetryODI"",""ParameterName"":""OximetryODI"",""FilterType"":3,""IsIdentifier"":false,""FilterModels"":[]},
                {""ParameterUniqueId"":""AHI"",""ParameterName"":""AHI"",""FilterType"":3,""IsIdentifier"":false,""FilterModels"":[]},
                {""ParameterUniqueId"":""SubjectHeight"",""ParameterName"":""SubjectHeight"",""FilterType"":1,""IsIdentifier"":false,""FilterModels"":[]},
                {""ParameterUniqueId"":""SubjectWeight"",""ParameterName"":""SubjectWeight"",""FilterType"":1,""IsIdentifier"":false,""FilterModels"":[]},
                {""ParameterUniqueId"":""SubjectBMI"",""ParameterName"":""SubjectBMI"",""FilterType"":1,""IsIdentifier"":false,""FilterModels"":[]},
                {""ParameterUniqueId"":""SubjectDOB"",""ParameterName"":""SubjectDOB"",""FilterType"":1,""IsIdentifier"":false,""FilterModels"":[]},
                {""ParameterUniqueId"":""SubjectAge"",""ParameterName"":""SubjectAge"",""FilterType"":1,""IsIdentifier"":false,""FilterModels"":[]},
                {""ParameterUniqueId"":""SubjectGender"",""ParameterName"":""SubjectGender"",""FilterType"":2,""IsIdentifier"":false,""FilterModels"":[]},
                {""ParameterUniqueId"":""RecordingStartDate"",""ParameterName"":""RecordingStartDate"",""FilterType"":4,""IsIdentifier"":false,""FilterModels"":[]},
                {""ParameterUniqueId"":""RecordingTags"",""ParameterName"":""RecordingTags"",""FilterType"":1,""IsIdentifier"":false,""FilterModels"":[]},
                {""ParameterUniqueId"":""DeviceType"",""ParameterName"":""DeviceType"",""FilterType"":2,""IsIdentifier"":false,""FilterModels"":[]},
                {""ParameterUniqueId"":""PLMSIndexREM"",""ParameterName"":""PLMS Index REM"",""FilterType"":3,""IsIdentifier"":false,""FilterModels"":[]},
                {""ParameterUniqueId"":""SleepTotalSleepTime"",""ParameterName"":""SleepTotalSleepTime"",""FilterType"":3,""IsIdentifier"":false,""FilterModels"":[]},
                {""ParameterUniqueId"":""PAPWakeafterSleepOnset"",""ParameterName"":""PAP Wake after Sleep Onset"",""FilterType"":3,""IsIdentifier"":false,""FilterModels"":[]},
                {""ParameterUniqueId"":""StageRLatency"",""ParameterName"":""StageRLatency"",""FilterType"":3,""IsIdentifier"":false,""FilterModels"":[]},
                {""ParameterUniqueId"":""SnoreTrainDurationPercent"",""ParameterName"":""Snore Train duration (%)"",""FilterType"":3,""IsIdentifier"":false,""FilterModels"":[]}]";
            }
        }


        /// <summary>
        /// Alternative default preset. It uses ODI and PLMSIndex as unique ids and gives friendlier
        /// display names, so presets saved from one variant will not match the other by
        /// ParameterUniqueId.
        /// </summary>
        public string PresetDefaultDataUS
        {
            get
            {
                // Holds the same 18 entries in the same order with the same FilterType values.
                // Besides the ids ODI and PLMSIndex, only the ParameterName of SleepTotalSleepTime
                // ("Total Sleep Time (m)") and PAPWakeafterSleepOnset ("Wake after Sleep Onset")
                // differ, so a lookup by ParameterUniqueId works the same for the other 16 entries
                // in either preset.
                return @"[{""ParameterUniqueId"":""SubjectNameUS"",""ParameterName"":""SubjectNameUS"",""FilterType"":2,""IsIdentifier"":false,""FilterModels"":[]},
                        {""ParameterUniqueId"":""SubjectID"",""ParameterName"":""SubjectID"",""FilterType"":1,""IsIdentifier"":false,""FilterModels"":[]},
                        {""ParameterUniqueId"":""ODI"",""ParameterName"":""ODI"",""FilterType"":3,""IsIdentifier"":false,""FilterModels"":[]},
                        {""ParameterUniqueId"":""AHI"",""ParameterName"":""AHI"",""FilterType"":3,""IsIdentifier"":false,""FilterModels"":[]},
                        {""ParameterUniqueId"":""SubjectHeight"",""ParameterName"":""SubjectHeight"",""FilterType"":1,""IsIdentifier"":false,""FilterModels"":[]},
                        {""ParameterUniqueId"":""SubjectWeight"",""ParameterName"":""SubjectWeight"",""FilterType"":1,""IsIdentifier"":false,""FilterModels"":[]},
                        {""ParameterUniqueId"":""SubjectBMI"",""ParameterName"":""SubjectBMI"",""FilterType"":1,""IsIdentifier"":false,""FilterModels"":[]},
                        {""ParameterUniqueId"":""SubjectDOB"",""ParameterName"":""SubjectDOB"",""FilterType"":1,""IsIdentifier"":false,""FilterModels"":[]},
                        {""ParameterUniqueId"":""SubjectAge"",""ParameterName"":""SubjectAge"",""FilterType"":1,""IsIdentifier"":false,""FilterModels"":[]},
                        {""ParameterUniqueId"":""SubjectGender"",""ParameterName"":""SubjectGender"",""FilterType"":2,""IsIdentifier"":false,""FilterModels"":[]},
                        {""ParameterUniqueId"":""RecordingStartDate"",""ParameterName"":""RecordingStartDate"",""FilterType"":4,""IsIdentifier"":false,""FilterModels"":[]},
                        {""ParameterUniqueId"":""RecordingTags"",""ParameterName"":""RecordingTags"",""FilterType"":1,""IsIdentifier"":false,""FilterModels"":[]},
                        {""ParameterUniqueId"":""DeviceType"",""ParameterName"":""DeviceType"",""FilterType"":2,""IsIdentifier"":false,""FilterModels"":[]},
                        {""ParameterUniqueId"":""PLMSIndex"",""ParameterName"":""PLMS Index"",""FilterType"":3,""IsIdentifier"":false,""FilterModels"":[]},
                        {""ParameterUniqueId"":""SleepTotalSleepTime"",""ParameterName"":""Total Sleep Time (m)"",""FilterType"":3,""IsIdentifier"":false,""FilterModels"":[]},
                        {""ParameterUniqueId"":""PAPWakeafterSleepOnset"",""ParameterName"":""Wake after Sleep Onset"",""FilterType"":3,""IsIdentifier"":false,""FilterModels"":[]},
                        {""ParameterUniqueId"":""StageRLatency"",""ParameterName"":""StageRLatency"",""FilterType"":3,""IsIdentifier"":false,""FilterModels"":[]},
                        {""ParameterUniqueId"":""SnoreTrainDurationPercent"",""ParameterName"":""Snore Train duration (%)"",""FilterType"":3,""IsIdentifier"":false,""FilterModels"":[]}]";
            }
        }

        /// <summary>
        /// Stored procedure that materializes the value store into rows and pages them, used when
        /// no custom parameters are involved.
        /// </summary>
        public string MaterializeEAV
        {
            get
            {
                // MaterializeEAVProcedure returns this name when isCustom is false.
                return "usp_MaterializeAndPageEAV";
            }
        }

        /// <summary>
        /// Returns usp_GetPivotedParametersValues, which differs from GetPivotedParameterValues by
        /// one letter ("Parameters" against "Parameter"). The two are separate procedure names and
        /// must not be swapped.
        /// </summary>
        public string GET_PIVOTED_PARAMETERS_VALUE
        {
            get { return "usp_GetPivotedParametersValues"; }
        }


        /// <summary>
        /// This procedure name and the one below have no usp_ prefix and no schema, so SQL Server
        /// resolves them in the caller's default schema.
        /// </summary>
        public string GET_RECORDS_WITH_FILTERS
        {
            get { return "get_records_with_filter_and_selected_params"; }
        }


        /// <summary>
        /// Holds the procedure name used to read the lowest and highest value of a parameter.
        /// </summary>
        public string GET_MIN_AND_MAX_VALUEs_FOR_PARAMETER
        {
            get { return "get_min_max_values_for_parameter"; }
        }

        /// <summary>
        /// Creates the session temp table the materialize procedures fill. The leading drop lets
        /// the batch run twice on one connection without failing on an existing #EAVTemp.
        /// </summary>
        public string MaterializeTable
        {
            get
            {
                // A # table lives for the session that created it and stays visible to procedures
                // called later on that session. This batch and every later step that reads or
                // fills #EAVTemp must therefore share one open connection. The typed ValueNumeric
                // and ValueDateTime columns sit beside the text ParameterValue, so a row keeps its
                // value in its native type.
                return @"
                IF OBJECT_ID('tempdb..#EAVTemp') IS NOT NULL DROP TABLE #EAVTemp;
                CREATE TABLE #EAVTemp
                (
                    RecordId INT NOT NULL,
                    RecordUniqueName NVARCHAR(500) NULL,
                    ParameterId INT NOT NULL,
                    ParameterName NVARCHAR(500) NULL,
                    ParameterValue NVARCHAR(MAX) NULL,
                    ValueNumeric FLOAT NULL,
                    ValueDateTime DATETIME NULL
                );";
            }
        }

        /// <summary>
        /// MaterializeEAVProcedure returns this name when isCustom is true.
        /// </summary>
        public string EAVCustomParameters
        {
            get
            {
                return "usp_MaterializeAndPageEAV_CustomParameters";
            }
        }

        /// <summary>
        /// Picks the materialize procedure: the custom-parameter variant when isCustom is true, the
        /// standard one otherwise.
        /// </summary>
        public string MaterializeEAVProcedure(bool isCustom)
        {
            // Because the method returns the two properties, renaming a procedure in
            // MaterializeEAV or EAVCustomParameters also changes what this method returns. For
            // example, true yields usp_MaterializeAndPageEAV_CustomParameters.
            if (!isCustom)
            {
                return MaterializeEAV;
            }
            return EAVCustomParameters;
        }


        /// <summary>
        /// MaterializeEAVProcedure never returns this paging name, so a caller has to read it
        /// directly.
        /// </summary>
        public string EAVMaterializePaging
        {
            get
            {
                return "usp_MaterializeAndPageEAV_Paging";
            }
        }

        /// <summary>
        /// See GET_PIVOTED_PARAMETERS_VALUE: this name has no "s" after "Parameter".
        /// </summary>
        public string GetPivotedParameterValues
        {
            get
            {
                return "usp_GetPivotedParameterValues";
            }
        }

        /// <summary>
        /// Holds another procedure name and performs no logic; the text is sent as is.
        /// </summary>
        public string GetOrRefreshPivotedParameterValues
        {
            get
            {
                return "usp_GetOrRefreshPivotedParameterValues";
            }
        }

        /// <summary>
        /// Pivots the value store into one row per record, with one column per requested parameter.
        /// Types 1 and 2 come from Value, types 3 and 5 from ValueNumeric cast to text, and type 4
        /// from ValueDateTime in style 121 (year-month-day time with milliseconds), so every
        /// pivoted column is text. Any other type gives NULL. Only rows of records in datasets with
        /// Active = 1 count, and a record appears only if at least one of its value rows passes the
        /// filters.
        /// </summary>
        public string PIVOTParameterValuesTSQLProcedure
        {
            get
            {
                // For parameters 603 and 608 the caller must supply {ParameterIds} as 603,608 and
                // {PivotColumns} as [603],[608]. PIVOT needs bracketed identifiers in its IN list,
                // and the same text doubles as the select list. {Constraints} is pasted after AND,
                // so it must be a predicate over pv, p, r or ds, or 1=1 for none. {Order} must
                // name columns of #PivotResult, because OFFSET needs an ORDER BY. With 25 rows,
                // @Offset 20 and @Limit 10, the first set holds 5 rows and the count is 25. For a
                // duplicate record and parameter pair, MAX keeps the value that sorts highest as
                // text.
                return @"
                 DROP TABLE IF EXISTS #PivotResult;
                ;WITH PivotSource AS (
                    SELECT
                        pv.RecordId,
                        CAST(pv.ParameterId AS NVARCHAR(10)) AS ParamIDStr,
                        CASE
                            WHEN p.Type IN (1,2)  THEN pv.Value
                            WHEN p.Type IN (3,5)  THEN CAST(pv.ValueNumeric AS NVARCHAR(50))
                            WHEN p.Type = 4       THEN CONVERT(NVARCHAR(50), pv.ValueDateTime, 121)
                            ELSE NULL
                        END AS PivotValue
                    FROM dbo.ParametersValues pv
                    INNER JOIN dbo.Parameters p
                        ON pv.ParameterId = p.Id
                    INNER JOIN dbo.Records r
                        ON r.Id = pv.RecordId
                    INNER JOIN dbo.DataSets ds
                        ON ds.Id = r.DatasetId
                    WHERE ds.Active = 1
                    AND pv.ParameterId IN ({ParameterIds})
                    AND {Constraints}
                ),
                PivotedData AS (
                    SELECT
                        RecordId,
                        {PivotColumns}
                    FROM PivotSource
                    PIVOT (
                        MAX(PivotValue)
                        FOR ParamIDStr IN ({PivotColumns})
                    ) AS pvt
                )
                -- Materialize the pivot result into a temporary table
                SELECT *
                INTO #PivotResult
                FROM PivotedData;

                -- Now, return the paged result
                SELECT *
                FROM #PivotResult
                ORDER BY {Order}
                OFFSET @Offset ROWS
                FETCH NEXT @Limit ROWS ONLY;

                -- Also, return the total count of rows (before paging)
                SELECT COUNT(*) AS TotalCount
                FROM #PivotResult;
                ";
            }
        }


        /// <summary>
        /// Stand-alone example that pivots by conditional aggregation so numeric and datetime
        /// columns keep their native types. The ids, constraint, order and paging are fixed
        /// DECLAREs, so nothing is substituted into this text.
        /// </summary>
        public string JOINParameterValuesTSQLProcedure
        {
            get
            {
                // Unlike the pivot template, this batch builds its column list from dbo.Parameters
                // at run time using STRING_AGG. STRING_AGG without WITHIN GROUP does not fix the
                // order of the columns. Each column is MAX over a CASE that is NULL for every
                // other parameter, so GROUP BY RecordId collapses a record's value rows into one
                // row. The id list appears both in @ParameterIds and in the ParamCTE filter and
                // must match. Only @Offset and @Limit go through sp_executesql as parameters,
                // while ids, constraints and order are joined into the text. The count query
                // repeats the same joins and grouping.
                return @"
                -- Example dynamic query using conditional aggregation (preserving native types)
                DECLARE @ParameterIds NVARCHAR(MAX) = '603,608,780,605,615,597,599,596,604,769,777,760,1190';
                DECLARE @Constraints NVARCHAR(MAX) = '1=1';  
                DECLARE @Order NVARCHAR(MAX) = 'RecordId ASC';  -- or e.g. '[603] DESC' if ordering by a specific column
                DECLARE @Offset INT = 0;
                DECLARE @Limit INT = 10;

                -- Build a SELECT list for the pivoted columns.
                -- For each parameter, we generate an expression that uses the correct physical column:
                -- For numeric parameters (type in 3,5) we use pv.ValueNumeric,
                -- for string parameters (type in 1,2) we use pv.Value,
                -- and for datetime (type = 4) we use pv.ValueDateTime.
                -- We assume that the Parameters table holds the type for each parameter.
                -- (This example uses STRING_AGG which is available in SQL Server 2017+.)

                DECLARE @SelectList NVARCHAR(MAX);

                ;WITH ParamCTE AS (
                    SELECT Id, [Type]
                    FROM dbo.Parameters
                    WHERE Id IN (603,608,780,605,615,597,599,596,604,769,777,760,1190)
                )
                SELECT @SelectList = STRING_AGG(
                    CASE 
                        WHEN [Type] IN (3,5) THEN 
                            'MAX(CASE WHEN pv.ParameterId = ' + CAST(Id AS NVARCHAR(10)) + ' THEN pv.ValueNumeric END) AS [' + CAST(Id AS NVARCHAR(10)) + ']'
                        WHEN [Type] IN (1,2) THEN 
                            'MAX(CASE WHEN pv.ParameterId = ' + CAST(Id AS NVARCHAR(10)) + ' THEN pv.Value END) AS [' + CAST(Id AS NVARCHAR(10)) + ']'
                        WHEN [Type] = 4 THEN 
                            'MAX(CASE WHEN pv.ParameterId = ' + CAST(Id AS NVARCHAR(10)) + ' THEN pv.ValueDateTime END) AS [' + CAST(Id AS NVARCHAR(10)) + ']'
                        ELSE
                            'NULL AS [' + CAST(Id AS NVARCHAR(10)) + ']'
                    END
                , ',') 
                FROM ParamCTE;

                -- Build the final dynamic SQL.
                DECLARE @SQL NVARCHAR(MAX) = '
                SELECT
                    pv.RecordId,
                    ' + @SelectList + '
                FROM dbo.ParametersValues pv
                INNER JOIN dbo.Parameters p ON pv.ParameterId = p.Id
                INNER JOIN dbo.Records r ON r.Id = pv.RecordId
                INNER JOIN dbo.DataSets ds ON ds.Id = r.DatasetId
                WHERE ds.Active = 1
                AND pv.ParameterId IN (' + @ParameterIds + ')
                AND ' + @Constraints + '
                GROUP BY pv.RecordId
                ORDER BY ' + @Order + '
                OFFSET @Offset ROWS
                FETCH NEXT @Limit ROWS ONLY;

                -- Also return the total count of rows (before paging)
                SELECT COUNT(*) AS TotalCount
                FROM (
                    SELECT pv.RecordId
                    FROM dbo.ParametersValues pv
                    INNER JOIN dbo.Parameters p ON pv.ParameterId = p.Id
                    INNER JOIN dbo.Records r ON r.Id = pv.RecordId
                    INNER JOIN dbo.DataSets ds ON ds.Id = r.DatasetId
                    WHERE ds.Active = 1
                    AND pv.ParameterId IN (' + @ParameterIds + ')
                    AND ' + @Constraints + '
                    GROUP BY pv.RecordId
                ) AS T;
                ';

                -- Optionally, you can print the final SQL for debugging:
                -- PRINT @SQL;

                -- Execute the dynamic SQL with paging parameters.
                EXEC sp_executesql 
                    @SQL, 
                    N'@Offset INT, @Limit INT', 
                    @Offset = @Offset, 
                    @Limit = @Limit;
                                ";
            }
        }

        /// <summary>
        /// Same pivot and paging contract as the pivot template, but every value is rendered as
        /// display text. Type 5 seconds become HH:MM, for example 3725 becomes 01:02, and -1
        /// becomes an empty string. Type 4 dates use the en-US short date format. Hours past 99 do
        /// not fit VARCHAR(2).
        /// </summary>
        public string ParameterValuesConvertedIntoString
        {
            // Uses the same joins, Active = 1 filter, placeholders, #PivotResult table and two
            // result sets as PIVOTParameterValuesTSQLProcedure, so the same placeholder values fit
            // both templates.
            get
            {
                // For type 5, CONVERT to INT truncates the fraction and leftover seconds are
                // dropped. For example, 5400 gives 5400/3600 = 1, shown as 01, and (5400 %
                // 3600)/60 = 30, so the result is 01:30. A value of 59 gives 00:00. The -1 check
                // runs after truncation, so values from -1.9 to -0.1 also become empty text. Type
                // 3 is cast to text unchanged. The RIGHT('00' + ...) step pads one-digit parts to
                // two characters.
                return @"
                ;WITH PivotSource AS (
                SELECT
                    pv.RecordId,
                    CAST(pv.ParameterId AS NVARCHAR(10)) AS ParamIDStr,
                    CASE
                        WHEN p.Type IN (1,2)  THEN pv.Value
                        WHEN p.Type = 3  THEN CAST(pv.ValueNumeric AS NVARCHAR(50))
                        WHEN p.Type = 5 THEN 
                            CASE 
                                WHEN CONVERT(INT, pv.ValueNumeric) = -1 THEN ''
                                ELSE 
                                    RIGHT('00' + CAST(CONVERT(INT, pv.ValueNumeric) / 3600 AS VARCHAR(2)), 2)
                                    + ':' +
                                    RIGHT('00' + CAST((CONVERT(INT, pv.ValueNumeric) % 3600) / 60 AS VARCHAR(2)), 2)
                            END
                        WHEN p.Type = 4       THEN FORMAT(pv.ValueDateTime, 'd', 'en-US')
                        ELSE NULL
                    END AS PivotValue
                FROM dbo.ParametersValues pv
                INNER JOIN dbo.Parameters p
                    ON pv.ParameterId = p.Id
                INNER JOIN dbo.Records r
                    ON r.Id = pv.RecordId
                INNER JOIN dbo.DataSets ds
                    ON ds.Id = r.DatasetId
                WHERE ds.Active = 1
                AND pv.ParameterId IN ({ParameterIds})
                AND {Constraints}
            ),
            PivotedData AS (
                SELECT
                    RecordId,
                    {PivotColumns}
                FROM PivotSource
                PIVOT (
                    MAX(PivotValue)
                    FOR ParamIDStr IN ({PivotColumns})
                ) AS pvt
            )
            -- Materialize the pivot result into a temporary table
            SELECT *
            INTO #PivotResult
            FROM PivotedData;

            -- Now, return the paged result
            SELECT *
            FROM #PivotResult
            ORDER BY {Order}
            OFFSET @Offset ROWS
            FETCH NEXT @Limit ROWS ONLY;

            -- Also, return the total count of rows (before paging)
            SELECT COUNT(*) AS TotalCount
            FROM #PivotResult;

                ";
            }
        }
    }


}
