/*
 * Contract that maps a detected parameter value format to its unit category.
 */
using BelroNia.Application.Types;

namespace BelroNia.Application.Logic
{
    public interface IParamerterTypeParser
    {
        UnitType ParseParameterTypeToUnitType(ParameterTypes type);
    }
}
