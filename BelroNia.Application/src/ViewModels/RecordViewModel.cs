/*
 * Holds one page of records for the view: column headers, the items as strings, paging, sort, and
 * the filters that were applied.
 */
using BelroNia.Application.Models;

namespace BelroNia.Application.ViewModels
{
    public class RecordViewModel
    {
        public RecordViewModel()
        {

        }
        public List<RecordHeaderViewModel> Header { get; set; }
        public List<string> Items { get; set; }
        public int Rows { get; set; }
        public int Offset { get; set; }
        public SortColumn SortColumn { get; set; }
        public int? TotalRows { get; set; }
        public List<FilterModel> Filters { get; set; }
    }
}
