/*
 * Stores and reads rows of tables whose columns are defined at runtime. Table metadata comes from
 * the table repository, and rows are handled as string-keyed dictionaries through RepoDb, on the
 * connection and transaction taken from the EF Core context. BuildTableAsync turns a table's field
 * definitions plus the extension columns into column definitions for the table helper. Inserts and
 * updates first pass caller data through FormatInputData, then fill audit columns the caller left
 * out. Deletion is soft: it sets IsDeleted, DeletionTime and DeleterId, and every read and update
 * here matches only rows not marked deleted, with caller filters and sort orders translated by the
 * two resolvers into RepoDb query groups and order fields.
 */
using RepoDb;
using RepoDb.Enumerations;
using System.Data;
using IxvoLio.Abp.Domain.Repositories;
using IxvoLio.Abp.LowCode.DataModels.Resolvers;
using IxvoLio.Abp.RepoDb;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.Guids;
using Volo.Abp.Users;
using Microsoft.Extensions.DependencyInjection;
using IxvoLio.Abp.LowCode.EntityFrameworkCore;

namespace IxvoLio.Abp.LowCode.DataModels
{
    public class DataModelRepository : RepoDbRepository<LowCodeDbContext>, IDataModelRepository
    {
        /// <summary>
        /// Creates the physical table from the column list assembled in BuildTableAsync.
        /// </summary>
        private readonly IDbTableHelper _dbTableHelper;

        private readonly ITableRepository _tableRepository;

        /// <summary>
        /// Maps a field's FieldType to the column type placed in each DbField.
        /// </summary>
        private readonly IFieldTypeToSqlDbTypeResolver _resolver;

        /// <summary>
        /// Turns a caller's filter query into a RepoDb QueryGroup, or null when it yields no
        /// condition.
        /// </summary>
        private readonly IFilterGroupToQueryGroupResolver _filterGroupResolver;

        private readonly IFilterOrderToOrderFieldResolver _filterOrderResolver;

        private readonly IGuidGenerator _generator;

        private readonly ICurrentUser _currentUser;

        public DataModelRepository(IDbContextProvider<LowCodeDbContext> dbContextProvider, IDbTableHelper dbTableHelper, ITableRepository tableRepository, IFieldTypeToSqlDbTypeResolver resolver, IFilterGroupToQueryGroupResolver filterGroupResolver, IFilterOrderToOrderFieldResolver filterOrderResolver, IGuidGenerator generator, ICurrentUser currentUser) : base(dbContextProvider)
        {
            _dbTableHelper = dbTableHelper;
            _tableRepository = tableRepository;
            _resolver = resolver;
            _filterGroupResolver = filterGroupResolver;
            _filterOrderResolver = filterOrderResolver;
            _generator = generator;
            _currentUser = currentUser;
        }

        public async Task BuildTableAsync(Guid tableId, CancellationToken cancellationToken = default)
        {
            IDbConnection dbConnection = await GetDbConnectionAsync().ConfigureAwait(false);
            IDbTransaction? dbTransaction = await GetDbTransactionAsync().ConfigureAwait(false);
            // The second argument asks for the table with its details, since table.Fields is read
            // below.
            var table = await _tableRepository.GetAsync(tableId, true, cancellationToken).ConfigureAwait(false);
            var fields = LowCodeConsts.ExtendFields;
            fields.AddRange(table.Fields);
            List<DbField> dbFields = new();
            foreach (var field in fields)
            {
                // Code, size, scale, primary and identity flags and default value are copied from
                // the field definition, and only the type goes through the resolver.
                dbFields.Add(new DbField(field.Code, true, await _resolver.Resolve(field.FieldType).ConfigureAwait(false), field.Size, field.Scale, field.IsPrimary, field.IsIdentity, field.DefaultValue, 0));
            }
            string tableName = await _tableRepository.GetBuildTableNameAsync(table, cancellationToken).ConfigureAwait(false);
            // With no fields at all the helper is not called and no table is touched.
            if (dbFields.Count > 0)
            {
                await _dbTableHelper.BuildAsync(dbConnection, tableName, dbFields, dbTransaction, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Keeps only the entries whose keys name one of the table's field codes or an ExtendField
        /// enum name, ignoring case, and drops everything else the caller sent.
        /// </summary>
        private Dictionary<string, object> FormatInputData(Dictionary<string, object> data, List<Field> fields)
        {
            List<string> names = fields.Select(p => p.Code).ToList();
            string[] others = Enum.GetNames(typeof(LowCodeConsts.ExtendField));
            names.AddRange(others);
            // Intersect yields each match once and keeps the spelling from names, not from the
            // caller's keys.
            var keys = names.Intersect(data.Keys, StringComparer.OrdinalIgnoreCase);
            var tempdata = new Dictionary<string, object>();
            foreach (var key in data.Keys)
            {
                foreach (var name in keys)
                {
                    // Re-matching rewrites each caller key to the spelling in names, so a key
                    // "title" for field code "Title" comes out as "Title"; two caller keys
                    // differing only in case map to the same name and Add throws
                    // ArgumentException.
                    if (name.ToUpper().Equals(key.ToUpper()))
                    {
                        tempdata.Add(name, data[key]);
                    }
                }
            }
            return tempdata;
        }

        public async Task<object> InsertAsync(Guid tableId, Dictionary<string, object> data, CancellationToken cancellationToken = default)
        {
            IDbConnection dbConnection = await GetDbConnectionAsync().ConfigureAwait(false);
            IDbTransaction? dbTransaction = await GetDbTransactionAsync().ConfigureAwait(false);
            var table = await _tableRepository.GetAsync(tableId, true, cancellationToken).ConfigureAwait(false);
            string tableName = await _tableRepository.GetBuildTableNameAsync(table, cancellationToken).ConfigureAwait(false);
            var ndata = FormatInputData(data, table.Fields);
            // ContainsKey here is case-sensitive, so a caller-supplied id counts only once
            // FormatInputData has rewritten its key to the spelling from the field list or
            // ExtendField names.
            if (!ndata.ContainsKey("Id"))
            {
                ndata.Add("Id", _generator.Create());
            }
            if (!ndata.ContainsKey("CreationTime"))
            {
                // Local server time, not UTC, like the other timestamps written here.
                ndata.Add("CreationTime", DateTime.Now);
            }
            // For an anonymous caller CreatorId stays unset.
            if (!ndata.ContainsKey("CreatorId") && _currentUser.Id.HasValue)
            {
                ndata.Add("CreatorId", _currentUser.Id.Value);
            }
            
            // The result is whatever RepoDb's insert returns for the new row.
            return await dbConnection.InsertAsync<Dictionary<string, object>>(tableName, ndata, null, null, null, dbTransaction, null, null, cancellationToken).ConfigureAwait(false);
        }

        public async Task<int> UpdateAsync(Guid tableId, string id, Dictionary<string, object> data, CancellationToken cancellationToken = default)
        {
            IDbConnection dbConnection = await GetDbConnectionAsync().ConfigureAwait(false);
            IDbTransaction? dbTransaction = await GetDbTransactionAsync().ConfigureAwait(false);
            var table = await _tableRepository.GetAsync(tableId, true, cancellationToken).ConfigureAwait(false);
            string tableName = await _tableRepository.GetBuildTableNameAsync(table, cancellationToken).ConfigureAwait(false);
            // Audit columns are only added when absent, so a caller can supply its own values for
            // them.
            var ndata = FormatInputData(data, table.Fields);

            if (!ndata.ContainsKey("LastModificationTime"))
            {
                ndata.Add("LastModificationTime", DateTime.Now);
            }
            if (!ndata.ContainsKey("LastModifierId") && _currentUser.Id.HasValue)
            {
                ndata.Add("LastModifierId", _currentUser.Id.Value);
            }
            // Only a row with this id that is not soft-deleted is updated; the result is the
            // affected row count, 0 when the row is missing or already deleted.
            return await dbConnection.UpdateAsync(tableName, ndata, new { Id = id, IsDeleted = 0 }, null, null, null, dbTransaction, null, null, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Soft-deletes the row and, first, the rows in each direct child table whose ParentId
        /// equals its id; the private overload does not recurse, so grandchildren are left as they
        /// are.
        /// </summary>
        public async Task<int> DeleteAsync(Guid tableId, string id, CancellationToken cancellationToken = default)
        {
            var children = await _tableRepository.GetChildrenAsync(tableId, cancellationToken).ConfigureAwait(false);
            foreach (Table child in children)
            {
                await DeleteAsync(child.Id, new QueryField("ParentId", Operation.Equal, id), cancellationToken).ConfigureAwait(false);
            }
            // The returned count covers this table only, not the child rows marked above.
            return await DeleteAsync(tableId, new QueryField("Id", Operation.Equal, id), cancellationToken).ConfigureAwait(false);
        }

        public async Task<int> DeleteByParentIdAsync(Guid tableId, string parentId, CancellationToken cancellationToken = default)
        {

            // Marks every row of this table whose ParentId equals parentId, without visiting child
            // tables.
            return await DeleteAsync(tableId, new QueryField("ParentId", Operation.Equal, parentId), cancellationToken).ConfigureAwait(false);

        }


        public async Task<object?> GetAsync(Guid tableId, string id, CancellationToken cancellationToken = default)
        {
            IDbConnection dbConnection = await GetDbConnectionAsync().ConfigureAwait(false);
            IDbTransaction? dbTransaction = await GetDbTransactionAsync().ConfigureAwait(false);
            // Only the table name is needed, so the overload taking the id is used and no fields
            // are loaded.
            string tableName = await _tableRepository.GetBuildTableNameAsync(tableId, cancellationToken).ConfigureAwait(false);
            var list = (await dbConnection.QueryAsync(tableName, new { Id = id, IsDeleted = 0 }, null, null, 0, null, null, 180, null, dbTransaction, null, null, null, cancellationToken).ConfigureAwait(false)).ToList();
            // Null when no live row has this id.
            return list.Count > 0 ? list.FirstOrDefault() : null;
        }

        public async Task<List<object>> GetListAsync(Guid tableId, Filter? filter = null, CancellationToken cancellationToken = default)
        {
            IDbConnection dbConnection = await GetDbConnectionAsync().ConfigureAwait(false);
            IDbTransaction? dbTransaction = await GetDbTransactionAsync().ConfigureAwait(false);
            string tableName = await _tableRepository.GetBuildTableNameAsync(tableId, cancellationToken).ConfigureAwait(false);
            // Excluding soft-deleted rows is always the first group, and a resolved filter is
            // added beside it so both are wrapped in one QueryGroup using RepoDb's default AND
            // conjunction.
            var querys = new List<QueryGroup> { new QueryGroup(new QueryField("IsDeleted", Operation.Equal, false)) };

            if (filter is not null && filter.Query is not null)
            {
                var query = await _filterGroupResolver.Resolve(filter.Query).ConfigureAwait(false);
                // A filter that resolves to null leaves only the IsDeleted condition, so every
                // live row is returned.
                if (query != null) querys.Add(query);
            }
            var list = await dbConnection.QueryAsync(tableName, new QueryGroup(querys), null, null, 0, null, null, 180, null, dbTransaction, null, null, null, cancellationToken).ConfigureAwait(false);
            return list.ToList();
        }

        public async Task<long> GetCountAsync(Guid tableId, Filter? filter = null, CancellationToken cancellationToken = default)
        {
            IDbConnection dbConnection = await GetDbConnectionAsync().ConfigureAwait(false);
            IDbTransaction? dbTransaction = await GetDbTransactionAsync().ConfigureAwait(false);
            string tableName = await _tableRepository.GetBuildTableNameAsync(tableId, cancellationToken).ConfigureAwait(false);
            var querys = new List<QueryGroup> { new QueryGroup(new QueryField("IsDeleted", Operation.Equal, 0)) };
            if (filter is not null && filter.Query is not null)
            {
                var query = await _filterGroupResolver.Resolve(filter.Query).ConfigureAwait(false);
                if (query != null) querys.Add(query);
            }
            // Uses the same condition building as the list methods, so a count matches the rows a
            // page query walks through.
            var result = await dbConnection.CountAsync(tableName, new QueryGroup(querys), null, null, dbTransaction, null, null, cancellationToken).ConfigureAwait(false);
            return result;
        }

        public async Task<List<object>> GetPagedListAsync(Guid tableId, Filter? filter = null, int skipCount = 0, int maxResultCount = 10, CancellationToken cancellationToken = default)
        {
            IDbConnection dbConnection = await GetDbConnectionAsync().ConfigureAwait(false);
            IDbTransaction? dbTransaction = await GetDbTransactionAsync().ConfigureAwait(false);
            string tableName = await _tableRepository.GetBuildTableNameAsync(tableId, cancellationToken).ConfigureAwait(false);
            var querys = new List<QueryGroup> { new QueryGroup(new QueryField("IsDeleted", Operation.Equal, 0)) };
            if (filter is not null && filter.Query is not null)
            {
                var query = await _filterGroupResolver.Resolve(filter.Query).ConfigureAwait(false);
                if (query != null) querys.Add(query);
            }

            var orders = new List<OrderField>();
            // Without caller orders, newest rows by CreationTime come first.
            if (filter is null || filter.Orders is null || filter.Orders.Count == 0)
            {
                orders.Add(new OrderField("CreationTime", Order.Descending));
            }
            else
            {
                foreach (var order in filter.Orders)
                {
                    var o = await _filterOrderResolver.Resolve(order).ConfigureAwait(false);
                    // Orders the resolver cannot map are skipped instead of failing the query.
                    if (o != null)
                    {
                        orders.Add(o);
                    }
                     
                }
            }
            // BatchQueryAsync takes a zero-based page index: skipCount 20 with maxResultCount 10
            // gives page 2, rows 21 to 30, and a skip that is not a multiple rounds down, 25 also
            // giving page 2; maxResultCount must not be zero.
            int page =  skipCount / maxResultCount;
            
            var list = await dbConnection.BatchQueryAsync(tableName, page, maxResultCount, orders, new QueryGroup(querys), null, null, null, dbTransaction, null, null, cancellationToken).ConfigureAwait(false);
            return list.ToList();
        }

        /// <summary>
        /// Soft delete used by both public delete methods: matching rows stay in the table and are
        /// only marked, which is why every read filters on IsDeleted.
        /// </summary>
        private async Task<int> DeleteAsync(Guid tableId, QueryField query, CancellationToken cancellationToken = default)
        {
            IDbConnection dbConnection = await GetDbConnectionAsync().ConfigureAwait(false);
            IDbTransaction? dbTransaction = await GetDbTransactionAsync().ConfigureAwait(false);
            string tableName = await _tableRepository.GetBuildTableNameAsync(tableId, cancellationToken).ConfigureAwait(false);

            var data = new Dictionary<string, object>
            {
                { "IsDeleted", 1 },
                { "DeletionTime", DateTime.Now }

            };


            // DeleterId is written only for an authenticated caller.
            if (_currentUser.Id.HasValue)
            {
                data.Add("DeleterId", _currentUser.Id.Value);
            }

            // Returns the number of rows marked by the query field.
            var result = await dbConnection.UpdateAsync<Dictionary<string, object>>(tableName, data, query, null, null, null, dbTransaction, null, null, cancellationToken).ConfigureAwait(false);
            return result;
        }
    }
}
