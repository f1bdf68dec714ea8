/*
 * Carries one datastore row between the DataSet entity and the UI, combining the entity's stored
 * fields with counts that are computed elsewhere and passed in. ToDataSet maps back only some of
 * these fields: NewCount, Done, Success, Process and IsFolderDeleted are left out.
 */
using BelroNia.Domain.Entities;
using Serilog;

namespace BelroNia.Application.ViewModels
{
    public class DatastoreViewModel
    {

        public DatastoreViewModel()
        {

        }
        /// <summary>
        /// Count, Done and Failed come from the recordsCount, recordSynced and failedCount
        /// arguments rather than from the entity. ToDataSet later writes the passed-in Count and
        /// Failed values back.
        /// </summary>
        public DatastoreViewModel(DataSet dataset, int recordsCount, int recordSynced, string errors, int newCount, bool isFolderDeleted, int failedCount)
        {
            Id = dataset.Id.ToString();
            FolderPath = dataset.FolderPath;
            Name = dataset.Name;
            Active = dataset.Active;
            LastRun = dataset.LastRun;
            Count = recordsCount;
            NewCount = newCount;
            Status = dataset.Status;
            Failed = failedCount;
            Success = dataset.Success;
            Done = recordSynced;
            IsFolderDeleted = isFolderDeleted;
            NewParameter = dataset.NewParameter;

            // ErrorMessage is set only when errors is non-empty; otherwise it stays null.
            if (!string.IsNullOrEmpty(errors))
            {
                try
                {
                    ErrorMessage = errors;
                }
                catch (Exception ex)
                {
                    Log.Error(ex.Message);
                }
            }
        }

        /// <summary>
        /// new Guid(Id) throws FormatException when Id is not GUID text, and ArgumentNullException
        /// when Id is null, as it is after the parameterless constructor.
        /// </summary>
        public DataSet ToDataSet()
        {
            return new DataSet
            {
                Id = new Guid(Id),
                FolderPath = FolderPath,
                Name = Name,
                Active = Active,
                LastRun = LastRun,
                Count = Count,
                Status = Status,
                Failed = Failed,
                NewParameter = NewParameter,
                ErrorMessage = ErrorMessage
            };
        }

        public string Id { get; set; }
        public string FolderPath { get; set; }
        public string Name { get; set; }
        public bool Active { get; set; }
        public int Count { get; set; }
        public int NewCount { get; set; }
        public int Process { get; set; }
        public int Success { get; set; }
        public DateTime? LastRun { get; set; }
        /// <summary>
        /// A null LastRun gives an empty string; any other value is formatted with the current
        /// culture.
        /// </summary>
        public string DateString { get { return LastRun.ToString(); } }
        public int? Status { get; set; }
        public int Done { get; set; }
        public int Failed { get; set; }
        public bool? NewParameter { get; set; }
        public string ErrorMessage { get; set; }
        public bool IsFolderDeleted { get; set; }
    }
}
