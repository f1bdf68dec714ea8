/*
 * One parameter value, held in a string, nullable decimal or nullable date-time slot, with an
 * integer type code.
 */
namespace BelroNia.Application.Models
{
    public class SQLProcedureParameterModel
    {
        public int Id { get; set; }
        public string Value { get; set; }
        public decimal? ValueNumeric { get; set; }
        public DateTime? ValueDateTime { get; set; }
        public int ParameterType { get; set; }
    }
}
