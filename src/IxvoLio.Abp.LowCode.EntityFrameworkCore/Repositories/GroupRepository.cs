/*
 * Gives Group entities the generic EF Core repository operations over LowCodeDbContext and adds no
 * members of its own.
 */
using System;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;
using IxvoLio.Abp.LowCode.Entities;
using IxvoLio.Abp.LowCode.EntityFrameworkCore;

namespace IxvoLio.Abp.LowCode.Repositories
{
    public class GroupRepository : EfCoreRepository<LowCodeDbContext, Group,Guid>, IGroupRepository
    {
        public GroupRepository(IDbContextProvider<LowCodeDbContext> dbContextProvider) : base(dbContextProvider)
        {
        }
    }
}
