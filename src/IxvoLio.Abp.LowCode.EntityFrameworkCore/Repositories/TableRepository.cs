/*
 * Repository for low-code table definitions on EF Core that also uses the field and package
 * repositories. Built table names join the owning package's namespace and the table code. Field
 * lists put the shared extend fields ahead of the table's own fields. Publishing marks the table
 * and then its fields. Queries go through the ABP DbContext provider, either tracked with fields
 * included or untracked.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;
using IxvoLio.Abp.LowCode.Entities;
using IxvoLio.Abp.LowCode.EntityFrameworkCore;
using IxvoLio.Abp.LowCode.Core;

namespace IxvoLio.Abp.LowCode.Repositories
{
    public class TableRepository : EfCoreRepository<LowCodeDbContext, Table, Guid>, ITableRepository
    {
        private readonly IFieldRepository _fieldRepository;
        private readonly IPackageRepository _packageRepository;

        public TableRepository(IDbContextProvider<LowCodeDbContext> dbContextProvider, IFieldRepository fieldRepository, IPackageRepository packageRepository) : base(dbContextProvider)
        {
            _fieldRepository = fieldRepository;
            _packageRepository = packageRepository;
        }
        public override async Task<IQueryable<Table>> WithDetailsAsync()
        {
            // Loading details for this repository means eager-loading the table's Fields
            // collection, which the GetAsync(id, true) calls below rely on.
            return (await GetQueryableAsync().ConfigureAwait(false)).Include(p => p.Fields);
        }
        /// <summary>
        /// 获取无跟踪的配置
        /// </summary>
        /// <returns></returns>
        public async Task<IQueryable<Table>> GetNoTrackingQueryableAsync()
        {
            return (await GetDbSetAsync().ConfigureAwait(false)).AsNoTracking();
        }

        public async Task<bool> ExistAsync(Guid packageId, string code, CancellationToken cancellationToken = default)
        {
            // The match ignores case by upper-casing both sides and is limited to one package.
            // Code "Order" conflicts with an existing "ORDER" in the same package but not in
            // another package. Any count above zero means the code is taken.
            return (await (await GetDbSetAsync().ConfigureAwait(false)).CountAsync(p => p.Code.ToUpper().Equals(code.ToUpper()) && p.PackageId.Equals(packageId), cancellationToken).ConfigureAwait(false)) > 0;
        }
        /// <summary>
        /// 后去构建后的表名
        /// </summary>
        /// <param name="tableId">表Id </param>
        /// <returns></returns>
        public async Task<string> GetBuildTableNameAsync(Guid tableId, CancellationToken cancellationToken = default)
        {
            // GetAsync throws when no table has this id instead of returning null.
            Table table = await GetAsync(tableId, true, cancellationToken).ConfigureAwait(false);
            return await GetBuildTableNameAsync(table, cancellationToken).ConfigureAwait(false);
        }
        /// <summary>
        /// 后去构建后的表名
        /// </summary>
        /// <param name="table">表</param>
        /// <returns></returns>
        public async Task<string> GetBuildTableNameAsync(Table table, CancellationToken cancellationToken = default)
        {
            var package = await _packageRepository.FindAsync(table.PackageId, true, cancellationToken).ConfigureAwait(false);
            // For namespace "Crm" and code "Order" the result is "Crm_Order"; the code keeps its
            // stored casing.
            return $"{package.NameSpace}_{table.Code}";
        }

        public async Task<List<Field>> GetAllFieldsAsync(Guid tableId, CancellationToken cancellationToken = default)
        {
            List<Field> fields = new List<Field>();
            // The shared extend fields are copied into a new list ahead of the table's own fields,
            // so callers can add to the result without changing the shared list.
            fields.AddRange(LowCodeConsts.ExtendFields);
            // The table's fields are loaded without details.
            var tableFields = await _fieldRepository.GetListAsync(p => p.TableId.Equals(tableId),false,cancellationToken).ConfigureAwait(false);
            fields.AddRange(tableFields);
            return fields;
        }

        public async Task<Table> PublishAsync(Guid id, CancellationToken cancellationToken = default)
        {
            Table t = await GetAsync(id, true, cancellationToken).ConfigureAwait(false);
            t.Published = true;
            // With autoSave set to false the table change is not saved here; it is left to the
            // surrounding unit of work, together with the field publishing that follows.
            await UpdateAsync(t,false,cancellationToken).ConfigureAwait(false);
            await _fieldRepository.PublishByTableAsync(id, cancellationToken).ConfigureAwait(false);
            return t;
        }

        public async Task<Table> FindAsync(string packageNameSpace,string code, CancellationToken cancellationToken = default)
        {
            var dbContext = await GetDbContextAsync().ConfigureAwait(false);
            // Filters tables by code and packages by namespace, joins them on package id, and
            // returns the first match. It returns null when no package with that namespace has a
            // table with this code. Unlike ExistAsync, this comparison is plain equality.
            return await (from table in dbContext.Tables.Where(x => x.Code == code)
                          join package in dbContext.Packages.Where(x => x.NameSpace == packageNameSpace) on table.PackageId equals package.Id
                          select table)
                    .FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
