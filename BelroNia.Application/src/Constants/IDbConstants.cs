/*
 * Declares the string values a database layer looks up: table, view and procedure names as
 * read-only properties, plus one method that picks its value from a flag.
 */
namespace BelroNia.Application.Constants
{
    public interface IDbConstants
    {
        string ParametersValuesTable { get; }

        string PresetDefaultData { get; }

        string PIVOTParameterValuesTSQLProcedure { get; }

        string JOINParameterValuesTSQLProcedure { get; }

        string ParameterValuesConvertedIntoString { get; }

        string MaterializeEAV { get; }

        string MaterializeTable { get; }

        string EAVCustomParameters { get; }

        /// <summary>
        /// Returns one of two strings depending on isCustom; which pair is left to the
        /// implementation.
        /// </summary>
        string MaterializeEAVProcedure(bool isCustom);

        string EAVMaterializePaging { get; }

        string GetPivotedParameterValues { get; }

        string GetOrRefreshPivotedParameterValues { get; }

        string GET_PIVOTED_PARAMETERS_VALUE { get; }

        string GET_RECORDS_WITH_FILTERS  { get; }

        string GET_MIN_AND_MAX_VALUEs_FOR_PARAMETER  { get; }
    }
}
