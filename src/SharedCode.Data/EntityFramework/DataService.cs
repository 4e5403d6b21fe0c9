/*
 * Generic create, read, update and delete access to one entity type through Entity Framework Core.
 * Every method asks the injected factory for its own DbContext, so no change tracking is shared
 * between calls, and the factory is the only state the class keeps. Writes call SaveChangesAsync
 * and report success from its affected-row count. The streamed and queryable reads use no-tracking
 * queries, while the key lookups use FindAsync.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace SharedCode.Data
{
    public class DataService<T> : IDataService<T>
        where T : class
    {
        /// <summary>
        /// Source of a separate context for each operation; no context is reused from one method
        /// call to the next.
        /// </summary>
        private readonly IDbContextFactory<DbContext> dbContextFactory;

        public DataService(IDbContextFactory<DbContext> dbContextFactory)
        {
            // A null factory fails here at construction instead of on the first data call.
            this.dbContextFactory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
        }

        public async Task<T> Create(T entity, System.Threading.CancellationToken cancellationToken = default)
        {
            using var context = this.dbContextFactory.CreateDbContext();

            // AddAsync only marks the entity as Added; nothing reaches the database until the save
            // below, which also copies store-generated values such as keys back onto the returned
            // entity.
            var entry = await context.Set<T>().AddAsync(entity, cancellationToken).ConfigureAwait(false);
            await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

            return entry.Entity;
        }

        public async Task<bool> Delete<TKey>(TKey key, System.Threading.CancellationToken cancellationToken = default)
        {
            using var context = this.dbContextFactory.CreateDbContext();

            // FindAsync takes the key inside an object array, so TKey has to match the entity's
            // single primary key; a missing row yields null.
            T? dbEntity = await context.Set<T>().FindAsync(new object[] { key }, cancellationToken).ConfigureAwait(false);

            if (dbEntity is not null)
            {
                context.Set<T>().Remove(dbEntity);
                var result = await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

                // True when the save affected at least one row, for example 1 for the single
                // removed entity.
                return (result > 0);
            }
            else
            {
                return false;
            }
        }

        public async Task<bool> Delete(T entity, System.Threading.CancellationToken cancellationToken = default)
        {
            using var context = this.dbContextFactory.CreateDbContext();

            // Attaching with state Deleted sends the delete without loading the row first, so the
            // passed entity must carry its key values.
            context.Set<T>().Attach(entity).State = EntityState.Deleted;
            var result = await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

            return (result > 0);
        }

        public async Task<T?> Get<TKey>(TKey key, System.Threading.CancellationToken cancellationToken = default)
        {
            using var context = this.dbContextFactory.CreateDbContext();
            return await context.Set<T>().FindAsync(new object[] { key }, cancellationToken).ConfigureAwait(false);
        }

        public async IAsyncEnumerable<T> Get(Expression<Func<T, bool>>? expression = default)
        {
            // Because this context is inside an async iterator, it stays open until the caller
            // finishes or abandons the enumeration, and it is disposed then.
            using var context = this.dbContextFactory.CreateDbContext();

            if (expression is null)
            {
                // No-tracking reads mean the yielded entities are not tracked by any context.
                await foreach (var entity in context.Set<T>().AsNoTracking().AsAsyncEnumerable())
                {
                    yield return entity;
                }
            }
            else
            {
                await foreach (var entity in context.Set<T>().Where(expression).AsNoTracking().AsAsyncEnumerable())
                {
                    yield return entity;
                }
            }
        }

        public IQueryable<T> Query(Expression<Func<T, bool>>? expression = default)
        {
            // Without a using block, the returned query stays bound to this context, so the caller
            // can still compose and run it after this method returns.
            var context = this.dbContextFactory.CreateDbContext();

            if (expression is null)
            {
                return context.Set<T>().AsNoTracking();
            }
            else
            {
                return context.Set<T>().Where(expression).AsNoTracking();
            }
        }

        public async Task<T> Update(T entity, System.Threading.CancellationToken cancellationToken = default)
        {
            using var context = this.dbContextFactory.CreateDbContext();

            // Cannot call context.Update, because it marks every item in the object graph as updated, so we
            // attach only the root item and mark it as EntityState.Modified.
            var entry = context.Set<T>().Attach(entity);
            // Marking only the root Modified makes all of its scalar properties part of the
            // update, while related entities keep the state that Attach gave them.
            entry.State = EntityState.Modified;
            var result = await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

            // When no row was affected, the argument is returned as it was passed in.
            return (result > 0) ? entry.Entity : entity;
        }
    }
}
