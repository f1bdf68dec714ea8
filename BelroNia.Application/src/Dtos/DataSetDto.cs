/*
 * Plain data carrier describing one data set, with a nullable last run time.
 */
namespace BelroNia.Application.Dtos;

public class DataSetDto
{
    public Guid Id { get; set; }
    public string FolderPath { get; set; }
    public string Name { get; set; }
    public bool Active { get; set; }
    public int Count { get; set; }
    public DateTime? LastRun { get; set; }
}
