/*
 * Moves parameter data between the Parameter entity, XML-sourced parameters and SelectedParameter,
 * keeping the unique id in ParameterUniqueNameId.
 */
using BelroNia.Application.Services;
using BelroNia.Domain.Entities;

namespace BelroNia.Application.ViewModels
{
    public class ParameterViewModel
    {
        public ParameterViewModel() { }
        /// <summary>
        /// IsIdentifier and Order stay null here, so ToSelectedParameter passes nulls unless they
        /// are set later.
        /// </summary>
        public ParameterViewModel(Parameter parameter)
        {
            Id = parameter.Id;
            Name = parameter.Name;
            Type = parameter.Type;
            ParameterUniqueNameId = parameter.ParameterUniqueId;
        }

        /// <summary>
        /// The type is supplied by the caller; Id stays 0 and IsIdentifier is set to false.
        /// </summary>
        public ParameterViewModel(XMLParameter xmlParam, int type)
        {
            ParameterUniqueNameId = xmlParam.id;
            Name = xmlParam.label;
            Type = type;
            IsIdentifier = false;
        }

        public Parameter ToParameter()
        {
            return new Parameter()
            {
                Id = Id,
                ParameterUniqueId = ParameterUniqueNameId,
                Name = Name,
                Type = Type
            };
        }

        /// <summary>
        /// Copies only Id, Name, IsIdentifier and Order; Type and the unique id are not carried
        /// over.
        /// </summary>
        public SelectedParameter ToSelectedParameter()
        {
            return new SelectedParameter
            {
                Id = Id,
                Name = Name,
                IsIdentifier = IsIdentifier,
                Order = Order,
            };
        }

        public int Id { get; set; }
        public string ParameterUniqueNameId { get; set; }

        public string Name { get; set; }
        public int Type { get; set; }
        public bool? IsIdentifier { get; set; }
        public int? Order { get; set; }
    }
}
