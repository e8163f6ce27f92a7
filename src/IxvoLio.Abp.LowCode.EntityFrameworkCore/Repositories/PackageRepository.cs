/*
 * Repository for Package entities that makes every query built from GetQueryableAsync eagerly load
 * each package's Tables, and checks whether a namespace is already taken by counting matching rows
 * without regard to letter case.
 */
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;
using IxvoLio.Abp.LowCode.Entities;
using IxvoLio.Abp.LowCode.EntityFrameworkCore;
using IxvoLio.Abp.LowCode.Repositories;

namespace IxvoLio.Abp.LowCode.Repositories
{
    public class PackageRepository : EfCoreRepository<LowCodeDbContext, Package, System.Guid>, IPackageRepository
    {
        public PackageRepository(IDbContextProvider<LowCodeDbContext> dbContextProvider) : base(dbContextProvider)
        {

        }

        public async override Task<IQueryable<Package>> GetQueryableAsync()
        {
            var packages = await base.GetQueryableAsync().ConfigureAwait(false);

            // Include means callers that build on this queryable get Tables filled in without
            // loading them separately.
            return packages.Include(m => m.Tables);
        }

        public async Task<bool> ExistAsync(string nameSpace, CancellationToken cancellationToken = default)
        {
            // This reads the DbSet directly, so Tables are not loaded here; "Demo" and "DEMO"
            // count as the same namespace.
            return await (await GetDbSetAsync().ConfigureAwait(false)).CountAsync(x => x.NameSpace.ToUpper().Equals(nameSpace.ToUpper()), cancellationToken).ConfigureAwait(false) > 0;
        }
    }
}
