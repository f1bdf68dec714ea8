/*
 * Describes one record column in a request: its name, filter type, unique id, and whether it
 * identifies the record. ParameterUniqueId starts as an empty string rather than null, and
 * ParameterType exposes FilterType a second time.
 */
using BelroNia.Application.Interfaces;
using BelroNia.Application.Types;

namespace BelroNia.Application.ViewModels
{
    public class RecordHeaderModel : IParameter
    {
        public RecordHeaderModel()
        {
            ParameterUniqueId = string.Empty;
        }
        public string Name { get; set; }
        public int FilterType { get; set; }
        public string ParameterUniqueId { get; set; }
        public bool IsIdentifier { get; set; }
        public int Id { get; set; }
        public int ParameterType { get { return FilterType; } }
    }
}
