/*
 * Describes a record query: the filters, a page of Rows starting at Offset, the sort column, the
 * headers to return, and optional all-records and force flags. ParameterValueViewModel pairs a
 * name with its values held in one string.
 */
using BelroNia.Application.Models;

namespace BelroNia.Application.ViewModels
{
    public class RecordModel
    {
        public List<FilterModel> Filters { get; set; }
        public int Rows { get; set; }
        public int Offset { get; set; }
        public SortColumn SortColumn { get; set; }
        public int? TotalRows { get; set; }
        public List<RecordHeaderModel> RecordHeaders { get; set; }
        public bool? IsAllRecords { get; set; }
        public bool? Force { get; set; }
    }
    public class ParameterValueViewModel
    {
        public string Values { get; set; }
        public string Name { get; set; }
    }
}
