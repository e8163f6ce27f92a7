/*
 * Gives EF Core access to ApplyField entities through the unmodified base query, so no navigation
 * properties are eager-loaded here.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using RepoDb;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;
using IxvoLio.Abp.LowCode.Entities;
using IxvoLio.Abp.LowCode.EntityFrameworkCore;

namespace IxvoLio.Abp.LowCode.Repositories
{
    public class ApplyFieldRepository : EfCoreRepository<LowCodeDbContext, ApplyField, Guid>, IApplyFieldRepository
    {
        public ApplyFieldRepository(IDbContextProvider<LowCodeDbContext> dbContextProvider)
            : base(dbContextProvider)
        {
    
        }
        /// <summary>
        /// Returns an unexecuted query, filtered only when exp is non-null; a null exp yields every
        /// ApplyField.
        /// </summary>
        public async Task<IQueryable<ApplyField>> QueryAsync<P>(Expression<Func<ApplyField, bool>>? exp = null)
        {
            return (await GetQueryableAsync()).WhereIf(exp != default, exp!);
        }
    }
}
