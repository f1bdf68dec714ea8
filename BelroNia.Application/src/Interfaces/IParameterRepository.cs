using BelroNia.Domain.Entities;

namespace BelroNia.Application.Interfaces
{
    /// <summary>
    /// Declares no members beyond those of IRepository&lt;Parameter&gt;.
    /// </summary>
    public interface IParameterRepository : IRepository<Parameter>
    {
    }
}
