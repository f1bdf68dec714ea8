/*
 * Pairs a record, by id and unique name, with stored-procedure parameter values and a row count.
 */
namespace BelroNia.Application.Models
{
    public class RecordsWithSelectedParametersModel
    {
        public List<SQLProcedureParameterModel> SQLProcedureParameterModels { get; set; }

        public int? RecordId { get; set; }
        public string RecordUniqueName { get; set; }

        public int RowCount { get; set; }
    }
}
