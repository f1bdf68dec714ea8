/*
 * Holds stored procedure names as static readonly strings, which data-access code passes to the
 * database by name.
 */
namespace BelroNia.Application.Constants
{
    public static class Procedures
    {
        public static readonly string GET_PIVOTED_PARAMETERS_VALUE = "usp_GetPivotedParametersValues";
        public static readonly string GET_RECORDS_WITH_FILTERS = "get_records_with_filter_and_selected_params";
        public static readonly string GET_MIN_AND_MAX_VALUEs_FOR_PARAMETER = "get_min_max_values_for_parameter";
    }
}
