/*
 * Flat shape that puts a record's path and update time beside one parameter id and value; RecordId
 * is a string here, unlike the int Record.Id.
 */
namespace BelroNia.Domain.Entities
{
    public class RecordView
    {
        public string? FullPath { get; set; }
        public string? Value { get; set; }
        public int ParameterId { get; set; }
        public string? RecordId { get; set; }
        public DateTime? LastUpdated { get; set; }
    }

}
