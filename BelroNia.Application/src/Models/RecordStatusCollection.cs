/*
 * Holds one dataset's record statuses with its start time, cancel flag and directory-search flag;
 * Dispose empties the set and then sets it to null.
 */
using BelroNia.Application.Models;

namespace BelroNia.Application.Models
{
    public class RecordStatusCollection : IDisposable
    {
        public RecordStatusCollection()
        {
            RecordStatuses = new HashSet<RecordStatus>();
        }

        public HashSet<RecordStatus> RecordStatuses { get; set; }

        public DateTime StartTime { get; set; }

        public bool Cancelled { get; set; }

        public bool IsDirectorySearchFinished { get; set; }

        public void Dispose()
        {
            RecordStatuses.Clear();
            RecordStatuses = null;
        }
    }
}
