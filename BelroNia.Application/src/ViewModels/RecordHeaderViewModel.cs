/*
 * Describes one column of a record view: its identity, its filter type as a UnitType, its filters,
 * and the paging and sort values Rows, Offset, SortColumnId and TotalRows.
 */
using BelroNia.Application.Models;
using BelroNia.Application.Types;

namespace BelroNia.Application.ViewModels
{
    public class RecordHeaderViewModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string ParameterUniqueId { get; set; }
        public bool IsIdentifier { get; set; }
        public UnitType FilterType { get; set; }
        public List<FilterModel> Filters { get; set; }
        public int Rows { get; set; }
        public int Offset { get; set; }
        public int? SortColumnId { get; set; }
        public int? TotalRows { get; set; }
    }
}
