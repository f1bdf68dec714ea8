using BelroNia.Application.Interfaces;
using BelroNia.Application.Types;

namespace BelroNia.Application.Models
{
    public class StatusCLIModel : IStatusModel
    {
        //
        // Summary:
        //     path to the record
        public string Path { get; set; }
        //
        // Summary:
        //     Status of the record
        public CLIStatus Status { get; set; }
        //
        // Summary:
        //     Adidded date of the record
        public DateTime DateAdded { get; set; }
        //
        // Summary:
        //     Error status of the record
        public int? ErrorStatus { get; set; }
        //
        // Summary:
        //     Process of the record
        public int Process { get; set; }
        //
        // Summary:
        //     Record Id
        public int? RecordId { get; set; }
        //
        // Summary:
        //     error message from te proccessing
        public string ErrorMessage { get; set; }
        //
        // Summary:
        //     keeps a track of which version of the report is currently being processed
        public int XMLReportNumber { get; set; }

        /// <summary>
        /// Count of retries already made for this record.
        /// </summary>
        public int RetryProcessCount { get; set; }
        /// <summary>
        /// Misspelt name kept as is; renaming changes the serialized property name.
        /// </summary>
        public string OuputPath { get; set; }
        public string OutputFileName { get; set; }
        public int Id { get; set; }
        public bool IsOutPut { get; set; }
        public string ProcessArgs { get; set; }
    }
}
