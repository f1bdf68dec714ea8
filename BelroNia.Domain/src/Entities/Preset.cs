namespace BelroNia.Domain.Entities
{
    public class Preset
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
        /// <summary>
        /// JSON list of the preset's columns and filters.
        /// </summary>
        public string? Data { get; set; }
        public DateTime LastUpdated { get; set; }
    }
}
