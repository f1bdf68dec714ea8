/*
 * Filter condition: a comparison kind plus its value as text.
 */
using BelroNia.Application.Types;

namespace BelroNia.Application.Models
{
    public interface IFilter
    {
        public UnitOptionType UnitOptionType { get; set; }
        string Value { get; set; } 
    }
}
