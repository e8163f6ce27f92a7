/*
 * Gives EF Core access to Field rows scoped by TableId. It checks whether a code is taken,
 * bulk-publishes pending rows and lists rows whose Flag is 1, so rows published by
 * PublishByTableAsync then appear in GetListAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;
using IxvoLio.Abp.LowCode.Entities;
using IxvoLio.Abp.LowCode.EntityFrameworkCore;
using IxvoLio.Abp.LowCode.Core;

namespace IxvoLio.Abp.LowCode.Repositories
{
    public class FieldRepository : EfCoreRepository<LowCodeDbContext, Field,Guid>, IFieldRepository
    {
        public FieldRepository(IDbContextProvider<LowCodeDbContext> dbContextProvider) : base(dbContextProvider)
        {
        }

        public async Task<bool> ExistAsync(Guid tableId, string code, CancellationToken cancellationToken = default)
        {
            // Codes are compared after ToUpper, so "abc" and "ABC" collide. A match among
            // LowCodeConsts.ExtendFields counts as taken for every table and skips the database
            // query.
            if (LowCodeConsts.ExtendFields.Count(f=>f.Code.ToUpper() == code.ToUpper()) > 0)
            {
                return true;
            }
            // Otherwise the code is taken only if a row under this tableId already uses it.
            return await (await GetDbSetAsync().ConfigureAwait(false)).CountAsync(p => p.TableId.Equals(tableId) && p.Code.ToUpper().Equals(code.ToUpper()), cancellationToken)
                .ConfigureAwait(false) > 0;
        }

        public async Task<int> PublishByTableAsync(Guid tableId, CancellationToken cancellationToken = default)
        {
            // Runs as a single database UPDATE without loading or tracking entities. Rows with
            // Flag 3 become Flag 1 with Published true, and the result is the number of rows
            // changed.
            return await (await GetDbSetAsync()).Where(p => p.TableId.Equals(tableId) && p.Flag == 3).ExecuteUpdateAsync(s => s.SetProperty(p => p.Flag , 1).SetProperty(p => p.Published, true)).ConfigureAwait(false);
        }

        public async Task<List<Field>> GetListAsync(Guid tableId, CancellationToken cancellationToken = default)
        {
            return await (await GetDbSetAsync().ConfigureAwait(false)).Where(x => x.TableId.Equals(tableId) && x.Flag == 1).ToListAsync(cancellationToken)
                .ConfigureAwait(false);
        }
    }
}
