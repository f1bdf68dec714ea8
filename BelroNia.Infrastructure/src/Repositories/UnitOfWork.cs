/*
 * Hands out repositories that all share one context, so CommitAsync writes the changes queued
 * through any of them in one call; it also exposes migration access and disposes the context.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BelroNia.Application.Interfaces;
using BelroNia.Infrastructure.Persistence;
using System.Collections.Concurrent;

namespace BelroNia.Infrastructure.Repositories
{
    public class UnitOfWork : IUnitOfWork
    {
        private readonly Context _context;
        private readonly ConcurrentDictionary<string, object> _repositories = new();

        public UnitOfWork(Context context)
        {
            _context = context;
        }

        public IRepository<T> Repository<T>() where T : class
        {
            // Repositories are cached by the type's short name, so repeated calls for the same T
            // return one instance.
            var typeName = typeof(T).Name;
            if (!_repositories.ContainsKey(typeName))
            {
                _repositories[typeName] = new Repository<T>(_context);
            }
            return (IRepository<T>)_repositories[typeName];
        }

        public async Task<int> CommitAsync()
        {
            return await _context.SaveChangesAsync();
        }
        public IMigrationsAssembly GetService()
        {
            return _context.GetService<IMigrationsAssembly>();
        }

        public async Task DatabaseMigrate()
        {
            // Applies any migrations not yet applied to the database.
            await _context.Database.MigrateAsync();
        }

        

        public void Dispose()
        {
            // After this, the context and every repository handed out by this unit of work are
            // unusable.
            _context.Dispose();
        }


    }
}
