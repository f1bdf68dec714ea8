/*
 * Dataset progress that AddStatusModel fills by copying Id, counts, status and error message from
 * a StatusModel; the model's Done value is not copied, and Failed is nullable here.
 */
namespace BelroNia.Application.Models
{
    public class DatasetStatus
    {
        public string Id { get; set; }
        public int? Failed { get; set; }
        public int Total { get; set; }
        public int Success { get; set; }

        public string ErrorMessage { get; set; }

        public DatasetProgress Status { get; set; }

        public void AddStatusModel(StatusModel model)
        {
            ErrorMessage = model.ErrorMessage;
            Failed = model.Failed;
            Success = model.Success;
            Total = model.Total;
            Status = model.Status;
            Id = model.Id;
        }
    }
}
