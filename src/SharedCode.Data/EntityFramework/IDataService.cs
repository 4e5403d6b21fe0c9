/*
 * Contract for data access to a single entity type: task-based create, key lookup, update and
 * delete, plus filtered reads that are either streamed or returned as a composable query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace SharedCode.Data
{
    public interface IDataService<T>
        where T : class
    {
        Task<T> Create(T entity, System.Threading.CancellationToken cancellationToken = default);
        Task<bool> Delete<TKey>(TKey key, System.Threading.CancellationToken cancellationToken = default);
        Task<bool> Delete(T entity, System.Threading.CancellationToken cancellationToken = default);
        Task<T?> Get<TKey>(TKey key, System.Threading.CancellationToken cancellationToken = default);
        /// <summary>
        /// A null filter means every entity of the type is read.
        /// </summary>
        IAsyncEnumerable<T> Get(Expression<Func<T, bool>>? expression = null);
        Task<T> Update(T entity, System.Threading.CancellationToken cancellationToken = default);
        /// <summary>
        /// Unlike the streamed Get, this returns an unexecuted query that the caller can extend
        /// further.
        /// </summary>
        IQueryable<T> Query(Expression<Func<T, bool>>? expression = null);
    }
}
