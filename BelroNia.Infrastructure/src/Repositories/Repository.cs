/*
 * Generic repository over one entity type whose writes only change what the shared context tracks;
 * nothing reaches the database until the context is saved, as the unit of work's CommitAsync does.
 */
using Microsoft.EntityFrameworkCore;
using BelroNia.Application.Interfaces;
using BelroNia.Infrastructure.Persistence;
using System.Linq.Expressions;

namespace BelroNia.Infrastructure.Repositories
{
    public class Repository<T>(Context context) : IRepository<T> where T : class
    {
        protected readonly Context _context = context;
        protected readonly DbSet<T> _dbSet = context.Set<T>();

        public async Task<T> GetByIdAsync(object id)
        {
            // FindAsync checks entities already tracked before querying and returns null when the
            // key is absent.
            return await _dbSet.FindAsync(id);
        }

        public async Task<IEnumerable<T>> GetAllAsync()
        {
            return await _dbSet.ToListAsync();
        }

        public async Task AddAsync(T entity)
        {
            // Marks the entity as Added; nothing is inserted until the context saves.
            await _dbSet.AddAsync(entity);
        }

        public virtual void Update(T entity)
        {
            _dbSet.Update(entity);
        }

        public void DetachEntity(T entity)
        {
            var local = _context.Set<T>().Local.FirstOrDefault(e => e.Equals(entity)); //we must use entity.Equals otherwise we have an error when there is 
                                                                                       //more than 1 attribute in the SelectedEntity
            if (local != null)
            {
                // Detaching lets another instance with the same key be attached or updated without
                // an identity conflict.
                _context.Entry(local).State = EntityState.Detached;
            }
        }

        public void SetState(T entity, EntityState state)
        {
            _context.Entry(entity).State = state;
        }

        public IQueryable<T> GetAllQueryable()
        {
            // The query is not run here; callers can compose further filters before it executes.
            return _dbSet.AsQueryable();
        }

        public void Remove(T entity)
        {
            _dbSet.Remove(entity);
        }
    }
}
