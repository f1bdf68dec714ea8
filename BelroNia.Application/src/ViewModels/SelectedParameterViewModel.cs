/*
 * Represents a parameter chosen for display, built either from a stored Parameter with a given
 * type or from a ParameterViewModel.
 */
using BelroNia.Domain.Entities;

namespace BelroNia.Application.ViewModels
{
    public class SelectedParameterViewModel
    {
        public SelectedParameterViewModel(Parameter parameter, int type)
        {
            Id = parameter.Id;
            Name = parameter.Name;
            Type = type;
        }

        /// <summary>
        /// This constructor puts the source Id into ParameterId and leaves Id and Type at 0.
        /// </summary>
        public SelectedParameterViewModel(ParameterViewModel parameter)
        {
            Name = parameter.Name;
            IsIdentifier = parameter.IsIdentifier;
            Order = parameter.Order;
            ParameterId = parameter.Id;
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public int Type { get; set; }
        public bool? IsIdentifier { get; set; }
        public int? Order { get; set; }
        public int ParameterId { get; set; }
    }
}
