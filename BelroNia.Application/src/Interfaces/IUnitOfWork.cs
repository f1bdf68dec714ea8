/*
 * Contract that pairs generic per-entity repositories with a commit and Entity Framework Core
 * migration hooks, and is disposable.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace BelroNia.Application.Interfaces
{
    public interface IUnitOfWork : IDisposable
    {
        IRepository<T> Repository<T>() where T : class;
        Task<int> CommitAsync();
        Task DatabaseMigrate();
        IMigrationsAssembly GetService();
    }
}
