// Stand-in for ABP (Volo.Abp.Ddd.Domain and Volo.Abp.EntityFrameworkCore, not served here): repositories over EF Core.
// It has no unit of work: every write is saved at once.
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.EntityFrameworkCore;

namespace Volo.Abp.Domain.Repositories
{
    public interface IRepository<TEntity, TKey> where TEntity : Entity<TKey>
    {
        Task<IQueryable<TEntity>> GetQueryableAsync();
        Task<IQueryable<TEntity>> WithDetailsAsync();
        Task<TEntity> GetAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default);
        Task<TEntity> FindAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default);
        Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = false, CancellationToken cancellationToken = default);
        Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default);
        Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default);
        Task DeleteAsync(Expression<Func<TEntity, bool>> predicate, bool autoSave = false, CancellationToken cancellationToken = default);
    }
}

namespace Volo.Abp.Domain.Repositories.EntityFrameworkCore
{
    public class EfCoreRepository<TDbContext, TEntity, TKey> : IRepository<TEntity, TKey>, ITransientDependency
        where TDbContext : DbContext, IEfCoreDbContext
        where TEntity : Entity<TKey>
    {
        private readonly IDbContextProvider<TDbContext> _dbContextProvider;

        public EfCoreRepository(IDbContextProvider<TDbContext> dbContextProvider)
        {
            _dbContextProvider = dbContextProvider;
        }

        protected Task<TDbContext> GetDbContextAsync() => _dbContextProvider.GetDbContextAsync();

        protected async Task<DbSet<TEntity>> GetDbSetAsync() => (await GetDbContextAsync().ConfigureAwait(false)).Set<TEntity>();

        /// <summary>
        /// ABP falls back to the ambient token, such as the request's, when none is given; this
        /// stub returns the argument as is, so default means no cancellation.
        /// </summary>
        protected CancellationToken GetCancellationToken(CancellationToken preferredValue = default) => preferredValue;

        public virtual async Task<IQueryable<TEntity>> GetQueryableAsync() => await GetDbSetAsync().ConfigureAwait(false);

        /// <summary>
        /// ABP applies the entity's configured default includes; this stub adds none, so
        /// includeDetails loads no navigation properties.
        /// </summary>
        public virtual Task<IQueryable<TEntity>> WithDetailsAsync() => GetQueryableAsync();

        public async Task<TEntity> GetAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default)
        {
            // ABP throws EntityNotFoundException here; this stub throws InvalidOperationException,
            // so handlers that look for the ABP type won't catch it.
            return await FindAsync(id, includeDetails, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException($"There is no {typeof(TEntity).Name} with id {id}");
        }

        public async Task<TEntity> FindAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default)
        {
            var query = includeDetails ? await WithDetailsAsync().ConfigureAwait(false) : await GetQueryableAsync().ConfigureAwait(false);
            var entity = Expression.Parameter(typeof(TEntity), "e");
            Expression<Func<TKey>> value = () => id;
            var idIs = Expression.Lambda<Func<TEntity, bool>>(Expression.Equal(Expression.Property(entity, nameof(Entity<TKey>.Id)), value.Body), entity);
            return await query.FirstOrDefaultAsync(idIs, cancellationToken).ConfigureAwait(false);
        }

        public async Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = false, CancellationToken cancellationToken = default)
        {
            var query = includeDetails ? await WithDetailsAsync().ConfigureAwait(false) : await GetQueryableAsync().ConfigureAwait(false);
            return await query.Where(predicate).ToListAsync(cancellationToken).ConfigureAwait(false);
        }

        public async Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            var dbContext = await GetDbContextAsync().ConfigureAwait(false);
            dbContext.Add(entity);
            await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return entity;
        }

        public async Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            var dbContext = await GetDbContextAsync().ConfigureAwait(false);
            dbContext.Update(entity);
            await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return entity;
        }

        public async Task DeleteAsync(Expression<Func<TEntity, bool>> predicate, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            var dbContext = await GetDbContextAsync().ConfigureAwait(false);
            dbContext.RemoveRange(await dbContext.Set<TEntity>().Where(predicate).ToListAsync(cancellationToken).ConfigureAwait(false));
            await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
