/*
 * Plain data carrier for one record, linked to its data set through DatasetId.
 */
namespace BelroNia.Application.Dtos;

public class RecordDto
{
    public int Id { get; set; }
    public string RecordUniqueName { get; set; }
    public bool? IsSynced { get; set; }
    public Guid DatasetId { get; set; }
    public int? ErrorStatus { get; set; }
}
