namespace BelroNia.Domain.Entities
{
    /// <summary>
    /// Same columns as the Reports table, where a non-null Name must be unique.
    /// </summary>
    public class Report
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? Data { get; set; }
        public bool? IsActivated { get; set; }
        public DateTime LastUpdated { get; set; }
    }
}
