/*
 * Exposes Parameter entities through the generic base repository and adds no queries of its own.
 */
using BelroNia.Application.Interfaces;
using BelroNia.Domain.Entities;
using BelroNia.Infrastructure.Persistence;

namespace BelroNia.Infrastructure.Repositories
{
    public class ParameterRepository : Repository<Parameter>, IParameterRepository
    {
        public ParameterRepository(Context context) : base(context) { }
    }
}
