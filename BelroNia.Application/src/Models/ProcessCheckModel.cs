/*
 * Extends ProcessCheckModelBase with a database view model, a parameter list and a list of
 * presets.
 */
using BelroNia.Application.ViewModels;

namespace BelroNia.Application.Models
{
    public class ProcessCheckModel : ProcessCheckModelBase
    {
        public DatabaseViewModel Database { get; set; }
        public List<ParameterViewModel> GetDefaultParameters { get; set; }
        public List<PresetViewModel> Presets { get; set; }
    }
}
