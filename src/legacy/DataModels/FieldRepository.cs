/*
 * EF Core repository for Field entities: detail queries load each field's Verifies and Group, and
 * CodeExistAsync tells whether a field code is already taken within one table.
 */
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;
using IxvoLio.Abp.LowCode.EntityFrameworkCore;

namespace IxvoLio.Abp.LowCode.DataModels
{
    public class FieldRepository : EfCoreRepository<LowCodeDbContext, Field, Guid>, IFieldRepository
    {
        public FieldRepository(IDbContextProvider<LowCodeDbContext> dbContextProvider) : base(dbContextProvider)
        {

        }

        public override async Task<IQueryable<Field>> WithDetailsAsync()
        {
            // Used by the base repository whenever details are requested, so these navigations
            // arrive populated.
            return (await GetQueryableAsync().ConfigureAwait(false)).Include(p => p.Verifies).Include(p => p.Group);
        }

        public async Task<bool> CodeExistAsync(string code, Guid tableId, CancellationToken cancellationToken = default)
        {
            DbSet<Field> query = await GetDbSetAsync().ConfigureAwait(false);
            // Both sides are upper-cased, so "Name" and "NAME" count as the same code; fields of
            // other tables are not counted.
            int count = await query.CountAsync(p => p.Code.ToUpper().Equals(code.ToUpper()) && p.TableId.Equals(tableId), cancellationToken).ConfigureAwait(false);
            return count > 0; 
        }
    }
}
