/*
 * Gives EF Core access to Apply entities, with every query here built from GetQueryableAsync so
 * each Apply carries its ApplyTableGroups. QueryPropertyAsync and ApplyAsync narrow that query and
 * probe the database with AnyAsync before adding an include.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using RepoDb;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;
using IxvoLio.Abp.LowCode.Entities;
using IxvoLio.Abp.LowCode.EntityFrameworkCore;

namespace IxvoLio.Abp.LowCode.Repositories
{
    public class ApplyRepository : EfCoreRepository<LowCodeDbContext, Apply, Guid>, IApplyRepository
    {
        public ApplyRepository(IDbContextProvider<LowCodeDbContext> dbContextProvider)
            : base(dbContextProvider)
        {
    
        }
        public async override Task<IQueryable<Apply>> GetQueryableAsync()
        {
            return (await base.GetQueryableAsync()).Include(m => m.ApplyTableGroups);
        }
        public async Task<IQueryable<Apply>> QueryPropertyAsync<P>(Expression<Func<Apply, P>> navigationPropertyPath, Expression<Func<Apply, bool>>? exp = null)
        {
            IQueryable<Apply> query = await GetQueryableAsync();

            // WhereIf applies exp only when it is non-null, so a null exp keeps all Apply rows.
            query = query.WhereIf(exp != default, exp!);

            // This is an immediate database call. The include is added only when something
            // matches; the caller still executes the returned query.
            if (await query.AnyAsync())
            {
                query = query.Include(navigationPropertyPath);
            }

            return query;
        }

        public async Task<Apply?> ApplyAsync(Guid id)
        {
            IQueryable<Apply> query = await GetQueryableAsync();

            query = query.Where(m => m.Id == id);

            // An unknown id costs one round trip and returns null; a known id costs a second round
            // trip to load the entity.
            if (await query.AnyAsync())
            {
                return await query.Include(m => m.ApplyTableGroups).FirstOrDefaultAsync();
            }

            return null;
        }
    }
}
