/*
 * Describes a parameter by id and name, with a read-only type code.
 */
namespace BelroNia.Application.Interfaces
{
    public interface IParameter
    {
        int ParameterType { get; }

        string Name { get; set; }

        int Id { get; set; }
    }
}
