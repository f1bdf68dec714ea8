/*
 * Links one parameter to one record and holds that pair's value as text, as a date-time or as a
 * number.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace BelroNia.Domain.Entities
{
    public class ParametersValue
    {

        public int ParameterId { get; set; }
        public Parameter? Parameter { get; set; }

        public int RecordId { get; set; }

        public Record? Record { get; set; }

        public string? Value { get; set; }

        public DateTime? ValueDateTime { get; set; }


        /// <summary>
        /// decimal(9,2) keeps two digits after the point and at most seven before it.
        /// </summary>
        [Column(TypeName = "decimal(9,2)")]
        public decimal? ValueNumeric { get; set; }



    }
}
