/*
 * Describes a parameter with column sizes for its name and unique id, the values it takes across
 * records and an optional selection entry.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace BelroNia.Domain.Entities
{
    public class Parameter
    {

        public int Id { get; set; }

        [Column(TypeName = "nvarchar(500)")]
        public string? Name { get; set; }
        public int Type { get; set; }

        [Column(TypeName = "nvarchar(150)")]
        public string? ParameterUniqueId { get; set; }

        /// <summary>
        /// ParameterType only reads back Type and is left out of the database mapping, so it cannot
        /// be set or stored as a column of its own.
        /// </summary>
        [NotMapped]
        public int ParameterType
        {
            get { return Type; }
        }

        public List<ParametersValue>? ParametersValues { get; set; } = null;
        public SelectedParameter? SelectedParameter { get; set; } = null;
    }
}
