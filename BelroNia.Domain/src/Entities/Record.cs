/*
 * Describes one record of a dataset, tied to it only through the DatasetId Guid, with its unique
 * name, path, sync and error state, and parameter values.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace BelroNia.Domain.Entities
{
    public class Record
    {
        public int Id { get; set; }
        /// <summary>
        /// Column types cap the unique name at 100 and the path at 200 non-Unicode characters.
        /// </summary>
        [Column(TypeName = "varchar(100)")]
        public string? RecordUniqueName { get; set; }

        public Guid DatasetId { get; set; }

        [Column(TypeName = "varchar(200)")]
        public string? FullPath { get; set; }
        public DateTime? LastUpdated { get; set; }
        public bool? IsSynced { get; set; }

        public int? ErrorStatus { get; set; }
        public List<ParametersValue>? ParametersValues { get; set; } = null;

    }







}
