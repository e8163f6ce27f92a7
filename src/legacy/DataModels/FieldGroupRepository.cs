/*
 * Standard EF Core repository for FieldGroup entities keyed by Guid, adding nothing to the base
 * repository's behavior.
 */
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;
using IxvoLio.Abp.LowCode.EntityFrameworkCore;

namespace IxvoLio.Abp.LowCode.DataModels
{
    public class FieldGroupRepository : EfCoreRepository<LowCodeDbContext, FieldGroup, Guid>, IFieldGroupRepository
    {
        public FieldGroupRepository(IDbContextProvider<LowCodeDbContext> dbContextProvider) : base(dbContextProvider)
        {

        }
    }
}
