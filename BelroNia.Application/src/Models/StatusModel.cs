/*
 * Per-dataset progress snapshot built by RecordManager.GetStatus; Total is negative while files
 * are still being found.
 */
namespace BelroNia.Application.Models
{
    public class StatusModel
    {
        public string Id { get; set; }
        public int Done { get; set; }
        public int Success { get; set; }
        public int Failed { get; set; }
        public int Total { get; set; }
        public DatasetProgress Status { get; set; }

        public string ErrorMessage { get; set; }
    }
}
