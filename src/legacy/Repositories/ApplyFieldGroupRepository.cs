/*
 * Gives EF Core access to ApplyFieldGroup entities, with every query here starting from
 * GetQueryableAsync so groups carry their ApplyFields. Both query methods narrow that query and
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
    public class ApplyFieldGroupRepository : EfCoreRepository<LowCodeDbContext, ApplyFieldGroup, Guid>, IApplyFieldGroupRepository
    {
        public ApplyFieldGroupRepository(IDbContextProvider<LowCodeDbContext> dbContextProvider)
            : base(dbContextProvider)
        {
    
        }
        public async override Task<IQueryable<ApplyFieldGroup>> GetQueryableAsync()
        {
            return (await base.GetQueryableAsync()).Include(m => m.ApplyFields);
        }
        public async Task<IQueryable<ApplyFieldGroup>> QueryPropertyAsync<P>(Expression<Func<ApplyFieldGroup, P>> navigationPropertyPath, Expression<Func<ApplyFieldGroup, bool>>? exp = null)
        {
            IQueryable<ApplyFieldGroup> query = await GetQueryableAsync();

            // WhereIf applies exp only when it is non-null; a null exp leaves every group in the
            // query.
            query = query.WhereIf(exp != default, exp!);

            // AnyAsync runs immediately. The include is added only when a row matches, and the
            // returned query stays unexecuted.
            if (await query.AnyAsync())
            {
                query = query.Include(navigationPropertyPath);
            }

            return query;
        }

        public async Task<ApplyFieldGroup?> ApplyFieldGroupAsync(Guid id)
        {
            IQueryable<ApplyFieldGroup> query = await GetQueryableAsync();

            query = query.Where(m => m.Id == id);

            // This makes two round trips, the existence check and then the load; an unknown id
            // returns null instead of throwing.
            if (await query.AnyAsync())
            {
                return await query.Include(m => m.ApplyFields).FirstOrDefaultAsync();
            }

            return null;
        }
    }
}
