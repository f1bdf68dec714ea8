/*
 * Copies the name, type and id of a domain Parameter into a mutable object that implements
 * IParameter; ParameterType just returns Type.
 */
using BelroNia.Application.Interfaces;
using BelroNia.Domain.Entities;

namespace BelroNia.Application.Dtos;

public class ParameterDto: IParameter
{
    public ParameterDto(Parameter parameter)
    {
        Name = parameter.Name;
        Type = parameter.Type;
        Id = parameter.Id;
    }

    public int ParameterType => Type;
    public int Type { get; set; }
    public string Name { get; set; }
    public int Id { get; set; }
}
