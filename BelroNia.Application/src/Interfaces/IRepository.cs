/*
 * Declares generic access to Entity Framework Core entities, pairing async reads and adds with
 * synchronous remove, update, detach and state changes.
 */
using Microsoft.EntityFrameworkCore;

using System.Linq.Expressions;

namespace BelroNia.Application.Interfaces
{
    /// <summary>
    /// Generic repository interface providing standard CRUD methods.
    /// </summary>
    public interface IRepository<T> where T : class
    {
        Task<T> GetByIdAsync(object id);

        Task<IEnumerable<T>> GetAllAsync();

        Task AddAsync(T entity);

        void Remove(T entity);

        void DetachEntity(T entity);

        void Update(T entity);

        IQueryable<T> GetAllQueryable();

        /// <summary>
        /// Taking an EntityState ties implementations to EF Core change tracking.
        /// </summary>
        void SetState(T entity, EntityState state);
    }
}
