/*
 * Keeps, in memory, the processing state of every record of every dataset, keyed by dataset Guid.
 * AddDataSet registers found file paths as RecordStatus entries and picks each starting status
 * from matching database records. Callers take work through NextRecord and report outcomes through
 * RecordFinished or RecordFailed. GetStatus, GetTimeInformation and GetCurrentProcess turn the
 * stored statuses into counts, a time estimate and a percentage. All members share the one
 * FolderDic dictionary, and members that index it directly throw KeyNotFoundException for a
 * dataset not yet added.
 */
using BelroNia.Application.Logic;
using System.Text.Json;

namespace BelroNia.Application.Models
{
    public class RecordManager : IRecordManager
    {
        /// <summary>
        /// Datastore id and the files in the datastores.
        /// </summary>
        Dictionary<Guid, RecordStatusCollection> FolderDic { get; set; }
        /// <summary>
        /// Turns an error message into the integer code that RecordFailed stores in ErrorStatus.
        /// </summary>
        IErrorMessage2StatusCode _errorMessage2StatusCode;
        public RecordManager(IErrorMessage2StatusCode errorMessage2StatusCode)
        {
            FolderDic = new Dictionary<Guid, RecordStatusCollection>();
            _errorMessage2StatusCode = errorMessage2StatusCode;
        }

        /// <summary>
        /// Returns only the entries created by this call. A path is skipped if its file name is
        /// CloudRecordings or is already held for the dataset, so two paths with the same file name
        /// in different folders give one entry. A null list returns an empty list without creating
        /// the dataset or changing its search flag.
        /// </summary>
        public List<RecordStatus> AddDataSet(Guid dataSetId, List<string> recordInDirectories, List<Dtos.RecordDto> recordsDBList, int action, bool isDirectorySearchFinished, bool first)
        {
            if (recordInDirectories == null)
            {
                return new List<RecordStatus>();
            }

            var addedRecordStatus = new HashSet<RecordStatus>();
            // Only the first call creates the collection and fixes StartTime, which
            // GetTimeInformation measures from.
            if (!FolderDic.ContainsKey(dataSetId))
            {
                FolderDic.Add(dataSetId, new RecordStatusCollection
                    { StartTime = DateTime.Now, RecordStatuses = new HashSet<RecordStatus>() });
                FolderDic[dataSetId].Cancelled = false;
            }
            for (int i = 0; i < recordInDirectories.Count(); i++)
            {
                var recordName = Path.GetFileName(recordInDirectories[i]);

                if (recordName.Equals("CloudRecordings"))
                {
                    continue;
                }

                Dtos.RecordDto record = null;
                if (recordsDBList != null && recordsDBList.Count > 0)
                {
                    // Files match database records by file name; SingleOrDefault throws if two
                    // database records share it.
                    record = recordsDBList.SingleOrDefault(m => m.RecordUniqueName == recordName);
                }
                if (!FolderDic[dataSetId].RecordStatuses.Any(m => m.RecordUniqueId.Equals(recordName)))
                {
                    RecordStatus? recStatus = null;
                    if (record != null)
                    {
                        var status = RecordProgress.Finished;
                        // A matched record starts Finished only if the action is not
                        // RunAllCollection, ErrorStatus is null and IsSynced is true; a null
                        // IsSynced counts as not synced.
                        if (action == (int)Types.ProcessAction.RunAllCollection || record.ErrorStatus != null || !record.IsSynced.GetValueOrDefault(false))
                        {
                            status = RecordProgress.WaitingForAction;
                        }
                        recStatus = new RecordStatus()
                        {
                            RecordPath = recordInDirectories[i],
                            RecordId = record.Id,
                            Status = status,
                            DateAdded = DateTime.Now,
                            ParentId = dataSetId.ToString()
                        };
                    }
                    else
                    {
                        recStatus = new RecordStatus()
                        {
                            RecordPath = recordInDirectories[i],
                            RecordId = null,
                            Status = RecordProgress.WaitingForAction,
                            DateAdded = DateTime.Now,
                            ParentId = dataSetId.ToString()
                        };
                    }

                    if (recStatus != null)
                    {
                        FolderDic[dataSetId].RecordStatuses.Add(recStatus);
                        addedRecordStatus.Add(recStatus);
                    }
                }
            }

            // Overwritten on every non-null call; while false, GetStatus reports Total as
            // negative.
            FolderDic[dataSetId].IsDirectorySearchFinished = isDirectorySearchFinished;
            return addedRecordStatus.ToList();
        }

        /// <summary>
        /// The list is new, but its elements are the stored RecordStatus objects, so changing them
        /// changes the manager's state.
        /// </summary>
        public List<RecordStatus> GetRecordStatuses(Guid id)
        {
            return FolderDic[id].RecordStatuses.ToList();
        }

        public DateTime GetStartTime(Guid id)
        {
            if (FolderDic.ContainsKey(id))
            {
                return FolderDic[id].StartTime;
            }

            return DateTime.Now;
        }

        /// <summary>
        /// Assumes records keep finishing at the rate seen so far, with failures counted as done:
        /// 10 of 40 done after 60 seconds gives a rate of 0.25, an estimated total of 240000 ms and
        /// 180000 ms, shown as 00:03:00, remaining.
        /// </summary>
        public string GetTimeInformation(Guid id, int total, int? failed, int success)
        {
            var startTime = this.GetStartTime(id);
            TimeSpan timeElapsed = DateTime.Now - startTime;
            double recordRate = (double)(success + (failed ?? 0)) / total;

            // 0/0 gives NaN, and the negative Total that GetStatus reports during a directory
            // search gives a negative rate; both return an empty string.
            if (Double.IsNaN(recordRate) || recordRate <= 0)
            {
                return "";
            }

            var ms = timeElapsed.TotalMilliseconds / recordRate;
            // Capped so Convert.ToInt32 below cannot overflow; this bounds the estimate at about
            // 24.8 days.
            if (ms > Int32.MaxValue)
            {
                ms = Int32.MaxValue;
            }

            TimeSpan estimatedRemaining = TimeSpan.FromMilliseconds(((Convert.ToInt32(Math.Floor(ms)) - Convert.ToInt32(Math.Floor(timeElapsed.TotalMilliseconds)))));
            var timeElapsedFormatted = FormatTimeSpan(timeElapsed);
            var estimatedRemainingFormatted = FormatTimeSpan(estimatedRemaining);

            return $"Time elapsed: {timeElapsedFormatted}. Estimated remaining: {estimatedRemainingFormatted}.";
        }


        /// <summary>
        /// Zero-padded hours, minutes and seconds, with a day count in front only when Days is not
        /// zero, as in 1 Day 02:03:04 or 3 Days 00:00:10.
        /// </summary>
        private string FormatTimeSpan(TimeSpan span)
        {
            string daysOrDay = span.Days == 1 ? "Day" : "Days";

            if (span.Days == 0)
            {
                return $"{span.Hours:D2}:{span.Minutes:D2}:{span.Seconds:D2}";
            }
            else
            {
                return $"{span.Days} {daysOrDay} {span.Hours:D2}:{span.Minutes:D2}:{span.Seconds:D2}";
            }
        }

        /// <summary>
        /// True when any dataset holds at least one record waiting for action.
        /// </summary>
        public bool RecordExist
        {
            get
            {
                int waitingCount = FolderDic.Values.ToList().SelectMany(x => x.RecordStatuses).ToList().Where(m => m.Status == RecordProgress.WaitingForAction).Count();

                if (waitingCount == 0)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Oldest waiting record by DateAdded; of waiting records that share that tick, the first is
        /// given.
        /// </summary>
        public RecordStatus NextRecord
        {
            get
            {
                var recordStatuses = FolderDic.Values.ToList().SelectMany(x => x.RecordStatuses).ToList();
                var waitingRecords = recordStatuses.Where(m => m.Status == RecordProgress.WaitingForAction);
                // Null when no dataset has a waiting record; otherwise the search spans all
                // datasets, not just one.
                if (waitingRecords == null || waitingRecords.Count() == 0)
                {
                    return null;
                }

                var minDate = waitingRecords.Min(m => m.DateAdded.Ticks);
                return waitingRecords.FirstOrDefault(m => m.DateAdded.Ticks == minDate);
            }
        }

        /// <summary>
        /// Null for an unknown dataset. Done is Finished plus Failed, so waiting, in-progress and
        /// cancelled records keep Done below the record count.
        /// </summary>
        public StatusModel GetStatus(Guid id)
        {
            //Gets the number of records that has succeeded, failed and the total
            if (!FolderDic.ContainsKey(id))
            {
                return null;
            }
            var recordStatusCollection = FolderDic[id];
            var recordStatuses = recordStatusCollection.RecordStatuses;
            var success = recordStatuses.Count(m => m.Status == RecordProgress.Finished && m.Status != RecordProgress.WaitingForAction);
            var failedCollection = recordStatuses.Where(m => m.Status == RecordProgress.Failed && m.Status != RecordProgress.WaitingForAction).ToList();
            var cancelCount = recordStatuses.Count(m => m.Status == RecordProgress.Cancelled);
            var errorMessage = "";
            var currentstatus = DatasetProgress.InProgress;
            // Any failure gives InProgressWithFailure plus a JSON array with one Id and Message
            // pair per failed record, the file name being the Id.
            if (failedCollection.Count() > 0)
            {
                currentstatus = DatasetProgress.InProgressWithFailure;
                var errorMessageList = new List<ErrorMessageModel>();
                for (int i = 0; i < failedCollection.Count(); i++)
                {
                    errorMessageList.Add(new ErrorMessageModel() { Id = failedCollection[i].RecordUniqueId, Message = failedCollection[i].ErrorMessage });
                }

                errorMessage = JsonSerializer.Serialize(errorMessageList);
            }

            var total = recordStatuses.Count();
            var done = success + failedCollection.Count();
            // With every record Finished or Failed the status settles: 3 Finished and 2 Failed of
            // 5 give Done 5 and status Failed.
            if (total == done && currentstatus == DatasetProgress.InProgress)
            {
                currentstatus = DatasetProgress.Finished;
            }
            else if (total == done && currentstatus == DatasetProgress.InProgressWithFailure)
            {
                currentstatus = DatasetProgress.Failed;
            }

            // Cancellation, on one record or through CancelDataSet, overrides every other status.
            if (cancelCount > 0 || recordStatusCollection.Cancelled)
            {
                currentstatus = DatasetProgress.Cancelled;
            }

            // While files are still being found Total is negated, so 12 records so far give -12;
            // Done and the counts stay positive.
            if (!recordStatusCollection.IsDirectorySearchFinished)
            {
                total = total * -1;
            }

            return new StatusModel()
            {
                Id = id.ToString(),
                Success = success,
                Failed = failedCollection.Count(),
                Total = total,
                Status = currentstatus,
                Done = done,
                ErrorMessage = errorMessage
            };
        }

        public List<Guid> DatastoresInProgress
        {
            get
            {
                if (FolderDic == null) return new List<Guid>();
                //Return a key of the datastores in progress
                var list = FolderDic.Where(kvp => kvp.Value.RecordStatuses.Any(r => r.Status == RecordProgress.InProgress))
                    .Select(kvp => kvp.Key)
                    .ToList();
                if (list == null) return new List<Guid>();
                return list;
            }
        }

        /// <summary>
        /// Waiting records do not count, so this is also true while records wait or when no
        /// datasets exist.
        /// </summary>
        public bool AllFinished
        {
            get
            {
                if (FolderDic.Values.Any(col => col.RecordStatuses.Any(r => r.Status == RecordProgress.InProgress)))
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Only the flag changes, which GetStatus reports as Cancelled; record statuses stay as
        /// they are, and unknown ids are ignored.
        /// </summary>
        public void CancelDataSet(Guid id)
        {
            if (!FolderDic.ContainsKey(id))
            {
                return;
            }

            FolderDic[id].Cancelled = true;
        }

        public void RemoveFromFolderDic(Guid key)
        {
            FolderDic.Remove(key);
        }

        public void RemoveAllKeys()
        {
            // Keys are copied first because removing entries while enumerating the dictionary's
            // own Keys throws InvalidOperationException.
            var keys = FolderDic.Keys.ToList();
            for (int i = 0; i < keys.Count; i++)
            {
                FolderDic.Remove(keys[i]);
            }
        }

        /// <summary>
        /// Sets any given progress, not only Finished; the dataset must exist and exactly one
        /// stored record must have this path, or the call throws.
        /// </summary>
        public void RecordFinished(string recPath, RecordProgress progress, Guid datasetId)
        {
            var values = FolderDic[datasetId].RecordStatuses;
            if (values == null)
            {
                return;
            }

            var recordStatus = values.SingleOrDefault(m => m.RecordPath == recPath);
            recordStatus.Status = progress;
        }

        /// <summary>
        /// Every exception, including an unknown dataset, is caught and logged, so callers never
        /// see a failure; a path that matches nothing is only logged.
        /// </summary>
        public void RecordFailed(string recPath, string errorMessage, Guid datasetId)
        {
            try
            {
                // ToList copies references only, so updating values[index] changes the
                // RecordStatus stored in FolderDic.
                var values = FolderDic[datasetId].RecordStatuses.ToList();
                int index = values.FindIndex(m => m.RecordPath == recPath);
                Serilog.Log.Information("datasetId: " + datasetId.ToString() + " index: " + index.ToString() + " recPath: " + recPath);
                int messageCode = _errorMessage2StatusCode.GetErrorCodeFromMessage(errorMessage);
                Serilog.Log.Information("messageCode: " + messageCode.ToString());
                if (index >= 0)
                {
                    values[index].Status = RecordProgress.Failed;
                    Console.WriteLine(values[index].Status);

                    Console.WriteLine("values[index].ErrorStatus: " + values[index].ErrorStatus.ToString());
                    values[index].ErrorStatus = _errorMessage2StatusCode.GetErrorCodeFromMessage(errorMessage);
                    values[index].ErrorMessage = errorMessage;
                }
                else
                {
                    Serilog.Log.Information("No record found for recPath: " + recPath);
                }
            }
            catch (Exception e)
            {
                Serilog.Log.Error("RecordFailed" + e.Message);
                Serilog.Log.Error("RecordFailed InnerException" + e.InnerException?.ToString());
            }
        }

        /// <summary>
        /// Finished or Failed share of the dataset's records, truncated: 1 of 3 gives 33; parentId
        /// must parse as a Guid.
        /// </summary>
        public int GetCurrentProcess(string parentId)
        {
            var values = FolderDic[new Guid(parentId)].RecordStatuses;
            return (int)(((double)values.Count(m => m.Status == RecordProgress.Finished || m.Status == RecordProgress.Failed) / values.Count()) * 100);
        }
    }

    public class RecordStatus
    {
        public RecordStatus()
        {
            XMLReportNumber = 1;
        }

        public string RecordPath { get; set; }
        /// <summary>
        /// Recomputed from RecordPath on each read; AddDataSet checks it for duplicates and
        /// GetStatus uses it as each error's Id.
        /// </summary>
        public string RecordUniqueId
        {
            get { return Path.GetFileName(RecordPath); }
        }

        public string OutputPath { get; set; }

        public RecordProgress Status { get; set; }
        public DateTime DateAdded { get; set; }

        public string ParentId { get; set; }
        public int? ErrorStatus { get; set; }

        public int Process { get; set; }
        public int? RecordId { get; set; }
        public string ErrorMessage { get; set; }

        public int XMLReportNumber { get; set; }
        public int RetryProcessCount { get; set; }

        public string ParentDirectory
        {
            get
            {
                return Directory.GetParent(RecordPath).FullName;
            }
        }
    }
}
