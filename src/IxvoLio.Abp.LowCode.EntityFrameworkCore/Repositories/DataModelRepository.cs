/*
 * Stores and reads rows of user-defined low-code tables through RepoDb, on the connection and
 * transaction of the ABP EF Core context. Each public operation first loads the Table metadata
 * with its published, non-virtual fields, resolves the physical table name, and reads the live
 * column list from the database. Writes pass through FormatAndVerifyInputDataAsync, which converts
 * values to column types, enforces rule expressions and fills default values; audit columns are
 * stamped after that. Deletion is soft: it sets ISDELETED, and every read, count and non-delete
 * update filters on that flag. BuildTableAsync turns unpublished field definitions into columns
 * and hands them to the table helper.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Guids;
using Volo.Abp.Users;
using RepoDb;
using IxvoLio.Abp.LowCode.Enums;
using IxvoLio.Abp.LowCode.Entities;
using IxvoLio.Abp.LowCode.Extensions;
using IxvoLio.Abp.LowCode.Traces;
using IxvoLio.Abp.LowCode.Resolvers;
using IxvoLio.Abp.Domain.Repositories;
using IxvoLio.Abp.LowCode.EntityFrameworkCore;
using IxvoLio.Abp.RepoDb;
using IxvoLio.Abp.LowCode.Core;
using DbField = RepoDb.DbField;
using Field = IxvoLio.Abp.LowCode.Entities.Field;
using Operation = RepoDb.Enumerations.Operation;
using Order = RepoDb.Enumerations.Order;

namespace IxvoLio.Abp.LowCode.Repositories;

/// <summary>
/// Repository for the data rows of dynamic tables. Metadata comes from ITableRepository, and row
/// data goes through RepoDb extension methods on the context's IDbConnection, so all calls share
/// the ambient unit-of-work transaction.
/// </summary>
public class DataModelRepository : RepoDbRepository<LowCodeDbContext>, IDataModelRepository
{
    /// <summary>
    /// Source of field type providers, matched by Id against Field.FieldType. A provider supplies
    /// the column DbType when building tables and parses raw values during import.
    /// </summary>
    private readonly IFieldTypeProviderManager _fieldTypeProviderManager;
    /// <summary>
    /// Trace object passed to every RepoDb insert, update, query and count issued here.
    /// </summary>
    private readonly IDataModelTrace _dataModelTrace;
    /// <summary>
    /// Builds the physical table from a list of column definitions.
    /// </summary>
    private readonly IxvoLio.Abp.RepoDb.IDbTableHelper _dbTableHelper;
    /// <summary>
    /// Used only to order fields before default-value rules are evaluated.
    /// </summary>
    private readonly TableManager _tableManager;
    /// <summary>
    /// Loads Table metadata with its fields and maps a table (or table id) to its physical table
    /// name.
    /// </summary>
    private readonly ITableRepository _tableRepository;
    /// <summary>
    /// Evaluates rule expressions against the converted input values: as a bool for validation
    /// rules, or as the field's column type for default rules.
    /// </summary>
    private readonly IDynamicEval _dynamicEval;
    /// <summary>
    /// Turns a FilterGroup into a RepoDb QueryGroup. The result is combined with the ISDELETED
    /// condition.
    /// </summary>
    private readonly IFilterGroupToQueryGroupResolver _filterGroupResolver;
    /// <summary>
    /// Turns each filter order into a RepoDb OrderField. Null results are dropped.
    /// </summary>
    private readonly IFilterOrderToOrderFieldResolver _filterOrderResolver;
    /// <summary>
    /// Generates new row IDs and the per-import batch id.
    /// </summary>
    private readonly IGuidGenerator _generator;
    /// <summary>
    /// Supplies the user id for CREATORID, LASTMODIFIERID and DELETERID. When nobody is signed in,
    /// those columns are left out.
    /// </summary>
    private readonly ICurrentUser _currentUser;

    public DataModelRepository(IDbContextProvider<LowCodeDbContext> dbContextProvider,
        IFieldTypeProviderManager fieldTypeProviderManager,
        IDataModelTrace dataModelTrace,
        IxvoLio.Abp.RepoDb.IDbTableHelper dbTableHelper,
        TableManager tableManager,
        ITableRepository tableRepository,
        IDynamicEval dynamicEval,
        IFilterGroupToQueryGroupResolver filterGroupResolver,
        IFilterOrderToOrderFieldResolver filterOrderResolver,
        IGuidGenerator generator,
        ICurrentUser currentUser
        ) : base(dbContextProvider)
    {
        _fieldTypeProviderManager = fieldTypeProviderManager;
        _dataModelTrace = dataModelTrace;
        _dbTableHelper = dbTableHelper;
        _tableManager = tableManager;
        _tableRepository = tableRepository;
        _dynamicEval = dynamicEval;
        _filterGroupResolver = filterGroupResolver;
        _filterOrderResolver = filterOrderResolver;
        _generator = generator;
        _currentUser = currentUser;
    }

    /// <summary>
    /// 构建数据库表
    /// </summary>
    /// <param name="tableId"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task BuildTableAsync(Guid tableId, CancellationToken cancellationToken = default)
    {
        // The query includes only fields that are not yet published and not virtual, so only
        // pending definitions become columns. If tableId matches nothing, table is null and the
        // table.Fields access below throws.
        var table = await (await _tableRepository.GetQueryableAsync().ConfigureAwait(false)).Where(t => t.Id == tableId)
            .Include(t => t.Fields.Where(f => !f.Published && !f.Virtually))
            .FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);

        var fields = new List<Field>();
        // Extend (system) fields are listed first, so every build includes them alongside the
        // pending user fields.
        fields.AddRange(LowCodeConsts.ExtendFields);
        fields.AddRange(table.Fields);
        var dbFields = new List<IxvoLio.Abp.RepoDb.DbField>();
        foreach (var field in fields)
        {
            // A field whose FieldType has no registered provider gets no column and is silently
            // skipped.
            var fieldTypeProvider = _fieldTypeProviderManager.Providers.FirstOrDefault(x => x.Id == field.FieldType);
            if (fieldTypeProvider != null)
            {
                dbFields.Add(new IxvoLio.Abp.RepoDb.DbField(
                                    field.Code,
                                    true,
                                    fieldTypeProvider.DbType,
                                    field.Size,
                                    field.Scale,
                                    field.IsPrimary,
                                    field.IsIdentity,
                                    field.DefaultValue,
                                    0,
                                    null,
                                    null,
                                    false,
                                    field.IsUnique,
                                    field.IsIndex,
                                    null
                                    ));
            }
        }

        var tableName = await _tableRepository.GetBuildTableNameAsync(table, cancellationToken).ConfigureAwait(false);
        // If no field resolved to a provider, nothing is sent to the database and the caches are
        // left alone.
        if (dbFields.Count > 0)
        {
            var dbConnection = await GetDbConnectionAsync().ConfigureAwait(false);
            var dbTransaction = await GetDbTransactionAsync().ConfigureAwait(false);
            await _dbTableHelper.BuildAsync(dbConnection, tableName, dbFields, dbTransaction, cancellationToken).ConfigureAwait(false);
            // RepoDb caches column metadata per table. Flushing both caches makes the next
            // GetFieldsAsync or query see the columns that were just built.
            DbFieldCache.Flush();
            FieldCache.Flush();
        }
    }

    /// <summary>
    /// 新增数据
    /// </summary>
    /// <param name="tableId"></param>
    /// <param name="data"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task<object> InsertAsync(Guid tableId, Dictionary<string, object> data, CancellationToken cancellationToken = default)
    {
        // Inserts one row. The result is whatever RepoDb's InsertAsync returns for the new row.
        var dbConnection = await GetDbConnectionAsync().ConfigureAwait(false);
        var dbTransaction = await GetDbTransactionAsync().ConfigureAwait(false);
        var table = await (await _tableRepository.GetQueryableAsync().ConfigureAwait(false)).Where(t => t.Id == tableId)
            .Include(t => t.Fields.Where(f => f.Published && !f.Virtually))
            .FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
        var tableName = await _tableRepository.GetBuildTableNameAsync(table, cancellationToken).ConfigureAwait(false);

        // These are the live columns of the physical table. They drive type conversion in
        // FormatAndVerifyInputDataAsync and decide which values take part in rule evaluation.
        var dbFields = await dbConnection.GetDbHelper().GetFieldsAsync(dbConnection, tableName, dbTransaction, cancellationToken).ConfigureAwait(false);

        // With no oldData, rule expressions see only the values supplied in data. A rule failure
        // throws UserFriendlyException and nothing is inserted.
        var dic = await FormatAndVerifyInputDataAsync(table.Fields, dbFields, data).ConfigureAwait(false);
        // ID and CREATIONTIME are filled only when the caller did not supply them. CREATIONTIME
        // uses local server time, not UTC.
        if (!dic.ContainsKey("ID")) { dic.Add("ID", _generator.Create()); }
        if (!dic.ContainsKey("CREATIONTIME")) { dic.Add("CREATIONTIME", DateTime.Now); }

        if (!dic.ContainsKey("CREATORID") && _currentUser.Id != null)
        {
            dic.Add("CREATORID", _currentUser.Id.Value);
        }

        return await dbConnection.InsertAsync(tableName, dic, transaction: dbTransaction, trace: _dataModelTrace, cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// 批量接口
    /// </summary>
    /// <param name="tableId"></param>
    /// <param name="list"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task<object> InsertManyAsync(Guid tableId, ICollection<Dictionary<string, object>> list, CancellationToken cancellationToken = default)
    {
        var dbConnection = await GetDbConnectionAsync().ConfigureAwait(false);
        var dbTransaction = await GetDbTransactionAsync().ConfigureAwait(false);
        var table = await (await _tableRepository.GetQueryableAsync().ConfigureAwait(false)).Where(t => t.Id == tableId)
            .Include(t => t.Fields.Where(f => f.Published && !f.Virtually))
            .FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
        var tableName = await _tableRepository.GetBuildTableNameAsync(table, cancellationToken).ConfigureAwait(false);

        var dbFields = await dbConnection.GetDbHelper().GetFieldsAsync(dbConnection, tableName, dbTransaction, cancellationToken).ConfigureAwait(false);
        var results = new List<object>();
        // Rows are processed in order, with no per-row error handling. An exception on any row
        // stops the loop and propagates, and earlier inserts stay pending in the shared
        // transaction.
        foreach (var data in list)
        {
            var dic = await FormatAndVerifyInputDataAsync(table.Fields, dbFields, data).ConfigureAwait(false);
            if (!dic.ContainsKey("ID")) { dic.Add("ID", _generator.Create()); }
            if (!dic.ContainsKey("CREATIONTIME")) { dic.Add("CREATIONTIME", DateTime.Now); }

            if (!dic.ContainsKey("CREATORID") && _currentUser.Id != null)
            {
                dic.Add("CREATORID", _currentUser.Id.Value);
            }

            //次数必须逐条插入，不能批量提交，主要是为了拿ID
            results.Add(await dbConnection.InsertAsync(tableName, dic, transaction: dbTransaction, trace: _dataModelTrace, cancellationToken: cancellationToken).ConfigureAwait(false));
        }
        return results;
    }

    /// <summary>
    /// 修改数据
    /// </summary>
    /// <param name="tableId"></param>
    /// <param name="id"></param>
    /// <param name="data"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task<int> UpdateAsync(Guid tableId, string id, Dictionary<string, object> data, CancellationToken cancellationToken = default)
    {
        var dbConnection = await GetDbConnectionAsync().ConfigureAwait(false);
        var dbTransaction = await GetDbTransactionAsync().ConfigureAwait(false);
        var table = await (await _tableRepository.GetQueryableAsync().ConfigureAwait(false)).Where(t => t.Id == tableId)
            .Include(t => t.Fields.Where(f => f.Published && !f.Virtually))
            .FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
        var tableName = await _tableRepository.GetBuildTableNameAsync(table, cancellationToken).ConfigureAwait(false);
        // The current row is read before formatting, so rule expressions see stored values for
        // columns the caller did not send. If no live row has this id, oldData is null and only
        // the input is seen.
        var oldData = await GetAsync(tableId, id, null, cancellationToken).ConfigureAwait(false);
        var dbFields = await dbConnection.GetDbHelper().GetFieldsAsync(dbConnection, tableName, dbTransaction, cancellationToken).ConfigureAwait(false);
        // dic holds only the columns present in data, plus default-rule columns. Stored values are
        // used for validation but are not written back, so the update touches just those columns
        // and the audit stamps.
        var dic = await FormatAndVerifyInputDataAsync(table.Fields, dbFields, data, oldData).ConfigureAwait(false);
        if (!dic.ContainsKey("LASTMODIFICATIONTIME")) { dic.Add("LASTMODIFICATIONTIME", DateTime.Now); }

        if (!dic.ContainsKey("LASTMODIFIERID") && _currentUser.Id != null)
        {
            dic.Add("LASTMODIFIERID", _currentUser.Id.Value);
        }

        // The row is matched by id and ISDELETED = 0, so a soft-deleted row is never modified. The
        // result is the affected-row count, which is 0 when no live row matches.
        return await dbConnection.UpdateAsync(tableName, dic, where: new { id, ISDELETED = 0 }, transaction: dbTransaction, trace: _dataModelTrace, cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// 批量修改
    /// </summary>
    /// <param name="tableId"></param>
    /// <param name="list"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task<object> UpdateManyAsync(Guid tableId, ICollection<Dictionary<string, object>> list, CancellationToken cancellationToken = default)
    {
        var dbConnection = await GetDbConnectionAsync().ConfigureAwait(false);
        var dbTransaction = await GetDbTransactionAsync().ConfigureAwait(false);
        var table = await (await _tableRepository.GetQueryableAsync().ConfigureAwait(false)).Where(t => t.Id == tableId)
            .Include(t => t.Fields.Where(f => f.Published && !f.Virtually))
            .FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
        var tableName = await _tableRepository.GetBuildTableNameAsync(table, cancellationToken).ConfigureAwait(false);
        var dbFields = await dbConnection.GetDbHelper().GetFieldsAsync(dbConnection, tableName, dbTransaction, cancellationToken).ConfigureAwait(false);

        var results = new List<object>();
        foreach (var data in list)
        {
            // Items without an "ID" key are skipped without error and are not reported in the
            // results.
            if (data.ContainsKey("ID"))
            {
                // A null ID value becomes a null id. The lookup and update then match no row, and
                // the id is not added to the results.
                var id = data["ID"]?.ToString();
                var oldData = await GetAsync(tableId, id, null, cancellationToken).ConfigureAwait(false);
                var dic = await FormatAndVerifyInputDataAsync(table.Fields, dbFields, data, oldData).ConfigureAwait(false);
                if (!dic.ContainsKey("LASTMODIFICATIONTIME")) { dic.Add("LASTMODIFICATIONTIME", DateTime.Now); }

                if (!dic.ContainsKey("LASTMODIFIERID") && _currentUser.Id != null)
                {
                    dic.Add("LASTMODIFIERID", _currentUser.Id.Value);
                }

                //次数可以一次性Commit，是因为，修改要传入ID，拿ID不用传出来
                if (await dbConnection.UpdateAsync(tableName, dic, where: new { id, ISDELETED = 0 }, transaction: dbTransaction, trace: _dataModelTrace, cancellationToken: cancellationToken).ConfigureAwait(false) > 0)
                {
                    // Only IDs whose update touched at least one row are returned, so the caller
                    // can compare counts to spot misses.
                    results.Add(id);
                }
            }
        }

        return results;
    }


    /// <summary>
    /// 新增修改
    /// </summary>
    /// <param name="tableId"></param>
    /// <param name="data"></param>
    /// <param name="repeat"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task<DataMergeResult> MergeAsync(Guid tableId, Dictionary<string, object> data, ImportRepeat repeat = ImportRepeat.Cover, CancellationToken cancellationToken = default)
    {
        // Loads metadata and live columns once, then delegates to the private MergeAsync. Errors
        // during formatting or writing come back as DataMergeResult with Error status instead of
        // being thrown.
        var dbConnection = await GetDbConnectionAsync().ConfigureAwait(false);
        var dbTransaction = await GetDbTransactionAsync().ConfigureAwait(false);

        var table = await (await _tableRepository.GetQueryableAsync().ConfigureAwait(false)).Where(t => t.Id == tableId)
            .Include(t => t.Fields.Where(f => f.Published && !f.Virtually))
            .FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);

        var tableName = await _tableRepository.GetBuildTableNameAsync(table, cancellationToken).ConfigureAwait(false);
        var dbFields = await dbConnection.GetDbHelper().GetFieldsAsync(dbConnection, tableName, dbTransaction, cancellationToken).ConfigureAwait(false);

        return await MergeAsync(table, tableName, dbFields, data, repeat, dbConnection, dbTransaction, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// 批量新增修改
    /// </summary>
    /// <param name="list"></param>
    /// <param name="repeat"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task<List<DataMergeResult>> MergeManyAsync(Guid tableId, ICollection<Dictionary<string, object>> list, ImportRepeat repeat = ImportRepeat.Cover, CancellationToken cancellationToken = default)
    {
        var dbConnection = await GetDbConnectionAsync().ConfigureAwait(false);
        var dbTransaction = await GetDbTransactionAsync().ConfigureAwait(false);

        var table = await (await _tableRepository.GetQueryableAsync().ConfigureAwait(false)).Where(t => t.Id == tableId)
            .Include(t => t.Fields.Where(f => f.Published && !f.Virtually))
            .FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);

        var tableName = await _tableRepository.GetBuildTableNameAsync(table, cancellationToken).ConfigureAwait(false);
        // Metadata and the column list are fetched once and shared by every item. Each item is
        // merged independently, so one failed item does not stop the others.
        var dbFields = await dbConnection.GetDbHelper().GetFieldsAsync(dbConnection, tableName, dbTransaction, cancellationToken).ConfigureAwait(false);

        var results = new List<DataMergeResult>();
        foreach (var data in list)
        {
            results.Add(await MergeAsync(table, tableName, dbFields, data, repeat, dbConnection, dbTransaction, cancellationToken).ConfigureAwait(false));
        }

        return results;
    }

    /// <summary>
    /// 删除数据
    /// </summary>
    /// <param name="id"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task<int> DeleteAsync(Guid tableId, string id, CancellationToken cancellationToken = default)
    {
        // Soft-deletes the row whose ID equals id. The return value is the number of rows updated.
        return await DeleteAsync(tableId, new QueryField("ID", Operation.Equal, id), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// 删除数据
    /// </summary>
    /// <param name="id"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task<int> DeleteByParentIdAsync(Guid tableId, string parentId, CancellationToken cancellationToken = default)
    {
        // Soft-deletes every row whose PARENTID equals parentId, so one call can mark several rows
        // deleted.
        return await DeleteAsync(tableId, new QueryField("PARENTID", Operation.Equal, parentId), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns true when no live row holds data in the given field. excludeData adds a NotEqual
    /// condition on the same field. For data "A" with excludeData "A", that condition rules out the
    /// only value being searched for, so the count is 0 and the result is true; an unchanged value
    /// always passes.
    /// </summary>
    public async Task<bool> VerifyUniqueAsync(Guid tableId, string fieldCode, object data, object excludeData, CancellationToken cancellationToken = default)
    {
        var dbConnection = await GetDbConnectionAsync().ConfigureAwait(false);
        var dbTransaction = await GetDbTransactionAsync().ConfigureAwait(false);
        var table = await (await _tableRepository.GetQueryableAsync().ConfigureAwait(false)).Where(t => t.Id == tableId)
            .Include(t => t.Fields.Where(f => f.Published && !f.Virtually))
            .FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
        var tableName = await _tableRepository.GetBuildTableNameAsync(table, cancellationToken).ConfigureAwait(false);
        // The field code is matched case-insensitively against published, non-virtual fields. An
        // unknown code throws UserFriendlyException rather than returning a result.
        var field = table.Fields.FirstOrDefault(x => x.Code.ToUpper().Equals(fieldCode.ToUpper()));
        if (field == null) { throw new UserFriendlyException($"field [{fieldCode}] is null"); }
        var f = new Filter
        {
            Query = new FilterGroup
            {
                Fields = new List<FilterField>
                {
                    new FilterField { Name = field.Code, Operation = IxvoLio.Abp.LowCode.Enums.Operation.Equal, Value = data }
                }
            }
        };

        // The exclusion is skipped when excludeData is null or its string form is blank.
        if (excludeData != null && !excludeData.ToString().IsNullOrWhiteSpace())
        {
            f.Query.Fields.Add(new FilterField { Name = field.Code, Operation = IxvoLio.Abp.LowCode.Enums.Operation.NotEqual, Value = excludeData });
        }

        // The soft-delete condition goes first; the resolved filter is appended to the same list
        // and wrapped in one QueryGroup.
        var querys = new List<QueryGroup> { new(new QueryField("ISDELETED", Operation.Equal, 0)) };
        if (f != null && f.Query != null)
        {
            var query = await _filterGroupResolver.Resolve(f.Query).ConfigureAwait(false);
            if (query != null)
            {
                querys.Add(query);
            }
        }

        return await dbConnection.CountAsync(tableName, where: new QueryGroup(querys), trace: _dataModelTrace, transaction: dbTransaction, cancellationToken: cancellationToken).ConfigureAwait(false) == 0;
    }

    /// <summary>
    /// 获取对象
    /// </summary>
    /// <param name="tableId"></param>
    /// <param name="id"></param>
    /// <param name="fields"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task<IDictionary<string, object>> GetAsync(Guid tableId, string id, IEnumerable<string> fields = null, CancellationToken cancellationToken = default)
    {
        // Looks up one row by ID, optionally limiting the returned columns to fields. Returns null
        // when no live row matches.
        var f = new Filter
        {
            Query = new FilterGroup
            {
                Fields = new List<FilterField>
                {
                    new FilterField { Name = "ID", Operation = IxvoLio.Abp.LowCode.Enums.Operation.Equal, Value = id }
                }
            },
            Fields = fields
        };
        // page is false, so the 0 and 10 arguments are ignored and every matching row is read;
        // only the first is returned.
        var list = await GetDataListAsync(tableId, f, false, 0, 10, cancellationToken).ConfigureAwait(false);

        return list != null && list.Any() ? list.FirstOrDefault() : null;
    }

    /// <summary>
    /// 获取列表数据
    /// </summary>
    /// <param name="tableId"></param>
    /// <param name="filter"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task<IEnumerable<IDictionary<string, object>>> GetListAsync(Guid tableId, Filter filter = null, CancellationToken cancellationToken = default)
    {
        // Not paged: every live row matching filter is returned, ordered by the filter's orders or
        // by CREATIONTIME.
        return (await GetDataListAsync(tableId, filter, false, 0, 10, cancellationToken).ConfigureAwait(false)).ToListDictionary();
    }

    /// <summary>
    /// 获取列表数据
    /// </summary>
    /// <param name="tableId"></param>
    /// <param name="filter"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task<DataTable> GetDataTableAsync(Guid tableId, Filter filter = null, CancellationToken cancellationToken = default)
    {
        // The physical table name becomes the DataTable's name. The rows come from the same
        // unpaged query GetListAsync uses.
        string tableName = await _tableRepository.GetBuildTableNameAsync(tableId, cancellationToken).ConfigureAwait(false);
        return (await GetDataListAsync(tableId, filter, false, 0, 10, cancellationToken).ConfigureAwait(false)).ToDataTable(tableName);
    }

    /// <summary>
    /// 获取列表行数
    /// </summary>
    /// <param name="tableId"></param>
    /// <param name="filter"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task<long> GetCountAsync(Guid tableId, Filter filter = null, CancellationToken cancellationToken = default)
    {
        // Counts live rows matching the optional filter, using the same condition building as
        // GetDataListAsync.
        string tableName = await _tableRepository.GetBuildTableNameAsync(tableId, cancellationToken).ConfigureAwait(false);

        var querys = new List<QueryGroup> { new(new QueryField("ISDELETED", Operation.Equal, 0)) };
        if (filter != null && filter.Query != null)
        {
            var query = await _filterGroupResolver.Resolve(filter.Query).ConfigureAwait(false);
            if (query != null)
            {
                querys.Add(query);
            }
        }

        var dbConnection = await GetDbConnectionAsync().ConfigureAwait(false);
        var dbTransaction = await GetDbTransactionAsync().ConfigureAwait(false);

        return await dbConnection.CountAsync(tableName, where: new QueryGroup(querys), trace: _dataModelTrace, transaction: dbTransaction, cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// 获取分页数据
    /// </summary>
    /// <param name="tableId"></param>
    /// <param name="filter"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task<IEnumerable<IDictionary<string, object>>> GetPagedListAsync(Guid tableId, Filter filter = null, int skipCount = 0, int maxResultCount = 10, CancellationToken cancellationToken = default)
    {
        // Paging is delegated to GetDataListAsync, which converts skipCount into a page number.
        return (await GetDataListAsync(tableId, filter, true, skipCount, maxResultCount, cancellationToken).ConfigureAwait(false)).ToListDictionary();
    }

    /// <summary>
    /// 数据导入
    /// </summary>
    /// <param name="table"></param>
    /// <param name="dt"></param>
    /// <param name="repeat"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task<DataTable> ImportAsync(Guid tableId, DataTable dt, string userNameColumn, ImportRepeat repeat = ImportRepeat.Cover, CancellationToken cancellationToken = default)
    {
        // Imports each DataTable row as a merge, writing each row's outcome into three added
        // columns of the same DataTable, which is returned. Because the columns are added to the
        // caller's instance, passing a table that already has them makes Columns.Add throw.
        var dbConnection = await GetDbConnectionAsync().ConfigureAwait(false);
        var dbTransaction = await GetDbTransactionAsync().ConfigureAwait(false);

        var table = await (await _tableRepository.GetQueryableAsync().ConfigureAwait(false)).Where(t => t.Id == tableId)
               .Include(t => t.Fields.Where(f => f.Published && !f.Virtually))
               .FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);

        var tableName = await _tableRepository.GetBuildTableNameAsync(table, cancellationToken).ConfigureAwait(false);
        var dbFields = await dbConnection.GetDbHelper().GetFieldsAsync(dbConnection, tableName, dbTransaction, cancellationToken).ConfigureAwait(false);

        dt.Columns.Add("ImportResultStatus");
        dt.Columns.Add("ImportResultData");
        dt.Columns.Add("ImportResultMessage");

        // One batch id per call. Every imported row carries it in ADAPTERFKID with ADAPTER set to
        // "Import", so a whole import can be found later.
        var batchId = _generator.Create();

        foreach (DataRow row in dt.Rows)
        {
            var data = new Dictionary<string, object>
            {
                { "ADAPTER", "Import" },
                { "ADAPTERFKID", batchId.ToString() }
            };

            // When a user-name column is given, its cell goes to OWNER unparsed. That column must
            // exist in dt, or the indexer throws.
            if (!userNameColumn.IsNullOrWhiteSpace())
            {
                data.Add("OWNER", row[userNameColumn]);
            }

            // The added result columns are also visited here. They are matched only if a field
            // happens to share their names.
            foreach (DataColumn column in dt.Columns)
            {
                // Columns are matched to fields by display Name, case-insensitively, not by Code.
                // Values are then stored under the field's Code.
                var field = table.Fields.FirstOrDefault(x => x.Name.ToUpper().Equals(column.ColumnName.ToUpper()));
                if (field != null)
                {
                    var fieldTypeProvider = _fieldTypeProviderManager.Providers.FirstOrDefault(x => x.Id.Equals(field.FieldType));

                    var value = row[column];
                    if (fieldTypeProvider != null)
                    {
                        // When the field names a provider, its ProviderName/ProviderKey pair is
                        // passed so the parser can resolve the cell value, for example a display
                        // text to a stored key.
                        var dict = new Dictionary<string, string>();
                        if (!field.ProviderName.IsNullOrWhiteSpace())
                        {
                            dict.Add(field.ProviderName, field.ProviderKey);
                        }

                        var v = await fieldTypeProvider.ParserAsync(value, dict).ConfigureAwait(false);

                        // TryAdd keeps the first value for a code. A field whose code is ADAPTER,
                        // ADAPTERFKID or OWNER cannot override the values preset above.
                        data.TryAdd(field.Code, v);
                    }
                    else
                    {
                        data.TryAdd(field.Code, value);
                    }
                }
            }

            // Rows usually carry no "ID" key unless a field's code is ID, so most rows take the
            // add path. A merge failure is recorded on the row and the loop continues.
            var dataMergeResult = await MergeAsync(table, tableName, dbFields, data, repeat, dbConnection, dbTransaction, cancellationToken).ConfigureAwait(false);
            row["ImportResultStatus"] = dataMergeResult.Status;
            row["ImportResultData"] = dataMergeResult.Data;
            row["ImportResultMessage"] = dataMergeResult.Message;
        }

        return dt;
    }

    #region private method

    /// <summary>
    /// Shared merge step: the row is updated if data carries an ID that matches a live row, and
    /// inserted otherwise. Repeat Ignore leaves an existing row untouched and reports it as Ignore.
    /// </summary>
    private async Task<DataMergeResult> MergeAsync(Table table, string tableName, IEnumerable<DbField> dbFields, Dictionary<string, object> data, ImportRepeat repeat = ImportRepeat.Cover, IDbConnection dbConnection = null, IDbTransaction dbTransaction = null, CancellationToken cancellationToken = default)
    {
        var add = true;
        var id = string.Empty;
        IDictionary<string, object> old = null;
        if (data.TryGetValue("ID", out var v))
        {
            id = v?.ToString();
            // This lookup runs outside the try block, so a database error here propagates to the
            // caller instead of becoming an Error result.
            old = await GetAsync(table.Id, id, null, cancellationToken).ConfigureAwait(false);
            if (old != null) //修改
            {
                add = false;

                if (repeat == ImportRepeat.Ignore) //忽略
                {
                    return new DataMergeResult { Status = DataMergeStatus.Ignore, Data = id };
                }
            }
        }

        // Everything from formatting to the write is caught. Validation failures
        // (UserFriendlyException) and conversion or database errors become an Error result
        // carrying the exception message and the input id.
        try
        {
            var dic = await FormatAndVerifyInputDataAsync(table.Fields, dbFields, data, old).ConfigureAwait(false);

            if (add)
            {
                // TryAdd keeps an ID the input already had. An ID that matched no live row is
                // therefore inserted as given, and a generated one is used only when none was
                // supplied.
                dic.TryAdd("ID", _generator.Create());
                dic.TryAdd("CREATIONTIME", DateTime.Now);

                if (_currentUser.Id != null)
                {
                    dic.TryAdd("CREATORID", _currentUser.Id.Value);
                }

                object addId = await dbConnection.InsertAsync(tableName, dic, transaction: dbTransaction, trace: _dataModelTrace, cancellationToken: cancellationToken).ConfigureAwait(false);
                return new DataMergeResult { Status = DataMergeStatus.Add, Data = addId };
            }
            else
            {
                dic.TryAdd("LASTMODIFICATIONTIME", DateTime.Now);

                if (_currentUser.Id != null)
                {
                    dic.TryAdd("LASTMODIFIERID", _currentUser.Id.Value);
                }

                // The update is keyed by the input id and ISDELETED = 0. Zero affected rows is
                // reported as Error with the message "修改失败".
                var cnt = await dbConnection.UpdateAsync(tableName, dic, where: new { id, ISDELETED = 0 }, transaction: dbTransaction, trace: _dataModelTrace, cancellationToken: cancellationToken).ConfigureAwait(false);
                return new DataMergeResult { Status = cnt > 0 ? DataMergeStatus.Edit : DataMergeStatus.Error, Data = id, Message = cnt > 0 ? string.Empty : "修改失败" };
            }
        }
        catch (Exception ex)
        {
            return new DataMergeResult { Status = DataMergeStatus.Error, Data = id, Message = ex.Message };
        }
    }

    /// <summary>
    /// 删除数据
    /// </summary>
    /// <param name="id"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    private async Task<int> DeleteAsync(Guid tableId, QueryField query, CancellationToken cancellationToken = default)
    {
        // Soft delete: the matching rows get ISDELETED = 1, DELETIONTIME and, when someone is
        // signed in, DELETERID. The physical rows remain.
        string tableName = await _tableRepository.GetBuildTableNameAsync(tableId, cancellationToken).ConfigureAwait(false);

        var data = new Dictionary<string, object>
        {
            { "ISDELETED", 1 },
            { "DELETIONTIME", DateTime.Now }
        };
        if (_currentUser.Id != null)
        {
            data.Add("DELETERID", _currentUser.Id.Value);
        }

        var dbConnection = await GetDbConnectionAsync().ConfigureAwait(false);
        var dbTransaction = await GetDbTransactionAsync().ConfigureAwait(false);

        // query alone selects the rows, with no ISDELETED condition, so already-deleted rows match
        // again and their DELETIONTIME and DELETERID are overwritten.
        return await dbConnection.UpdateAsync(tableName, data, query, transaction: dbTransaction, trace: _dataModelTrace, cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Common read path for GetAsync, the list methods and the DataTable export. It resolves the
    /// table name, adds the soft-delete condition and the optional filter, chooses columns and
    /// order, then runs a paged or unpaged RepoDb query.
    /// </summary>
    private async Task<IEnumerable<dynamic>> GetDataListAsync(Guid tableId, Filter filter = null, bool page = false, int skipCount = 0, int maxResultCount = 10, CancellationToken cancellationToken = default)
    {
        string tableName = await _tableRepository.GetBuildTableNameAsync(tableId, cancellationToken).ConfigureAwait(false);

        // The flag is compared with false here, while counts, updates and the uniqueness check
        // compare it with 0.
        var querys = new List<QueryGroup> { new(new QueryField("ISDELETED", Operation.Equal, false)) };
        if (filter != null && filter.Query != null)
        {
            var query = await _filterGroupResolver.Resolve(filter.Query).ConfigureAwait(false);
            if (query != null)
            {
                querys.Add(query);
            }
        }

        var dbConnection = await GetDbConnectionAsync().ConfigureAwait(false);
        var dbTransaction = await GetDbTransactionAsync().ConfigureAwait(false);

        IEnumerable<global::RepoDb.Field> fields = filter?.Fields?.Select(f => new global::RepoDb.Field(f));

        // When the filter names no columns, every column currently in the physical table is
        // selected.
        if (fields == null || !fields.Any()) //默认没传要获取的行列，则获取全部
        {
            var dbFields = await dbConnection.GetDbHelper().GetFieldsAsync(dbConnection, tableName, dbTransaction, cancellationToken).ConfigureAwait(false);
            fields = dbFields.Select(x => new global::RepoDb.Field(x.Name));
        }

        var orderFields = new List<OrderField>();
        // Without filter orders, rows are returned by CREATIONTIME ascending.
        if (filter == null || filter.Orders.IsNullOrEmpty()) //默认排序，按照创建时间
        {
            orderFields.Add(new OrderField("CREATIONTIME", Order.Ascending));
        }
        else //排序，根据查询条件来
        {
            foreach (var f in filter.Orders)
            {
                var orderField = await _filterOrderResolver.Resolve(f).ConfigureAwait(false);
                if (orderField != null)
                {
                    orderFields.Add(orderField);
                }
            }
        }

        if (page)
        {
            // Integer division turns an offset into a page index: skipCount 20 with maxResultCount
            // 10 gives page 2, the rows from offset 20. A skip that is not a multiple rounds down:
            // skipCount 25 also gives page 2, starting at offset 20. maxResultCount 0 throws
            // DivideByZeroException.
            var pageNumber = skipCount / maxResultCount;

            return await dbConnection.BatchQueryAsync(tableName, pageNumber, maxResultCount, orderBy: orderFields, where: new QueryGroup(querys), fields: fields, transaction: dbTransaction, trace: _dataModelTrace, cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        else
        {
            return await dbConnection.QueryAsync(tableName, where: new QueryGroup(querys), fields: fields, orderBy: orderFields, transaction: dbTransaction, trace: _dataModelTrace, cancellationToken: cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Produces the column-to-value map that is written, in three passes. The first converts
    /// supplied values to column types. The second runs rule expressions that may require a field.
    /// The third evaluates default-value rules. oldData, when given, contributes stored values to
    /// evaluation but never to the output map.
    /// </summary>
    private async Task<Dictionary<string, object>> FormatAndVerifyInputDataAsync(List<Field> fields, IEnumerable<DbField> dbFields, IDictionary<string, object> data, IDictionary<string, object> oldData = null)
    {
        var names = fields.Select(p => p.Code).ToList();
        // The names of the ExtendField enum are accepted as input keys besides the table's own
        // field codes. If a code also appears among these names, the second dic.Add for it throws.
        var extendFields = Enum.GetNames(typeof(IxvoLio.Abp.LowCode.Core.LowCodeConsts.ExtendField));

        names.AddRange(extendFields);

        //行列处理
        var fieldNames = names.Select(x => x.ToUpper());

        // The output map ignores case. Keys are the uppercased names from the list above.
        var dic = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        // Holds a typed value for every name that has a physical column, whether it came from the
        // input or from oldData. Rule expressions are evaluated only against these values.
        var dicDynamicInputs = new Dictionary<string, DynamicData>();
        foreach (var fieldName in fieldNames)
        {
            object v = null;
            // The stored value is taken first, so a value in data for the same name replaces it. A
            // name missing from data keeps its old value for evaluation only.
            if (oldData != null)
            {
                foreach (var kv in oldData)
                {
                    if (fieldName.ToUpper().Equals(kv.Key.ToUpper()))
                    {
                        v = kv.Value;
                        break;
                    }
                }
            }

            foreach (var kv in data)
            {
                if (fieldName.ToUpper().Equals(kv.Key.ToUpper()))
                {
                    v = kv.Value;

                    var dbField = dbFields.FirstOrDefault(x => x.Name.ToUpper().Equals(fieldName.ToUpper()));
                    if (dbField != null)
                    {
                        // An empty or whitespace string for a non-string column becomes null. A
                        // Guid column is parsed from text, and any other value goes through
                        // Convert.ChangeType with the invariant culture. For example, "42" for an
                        // int column becomes 42, and "" stays "" for a string column. A value that
                        // cannot convert throws.
                        var val = v == null || (v is string s && s.IsNullOrWhiteSpace() && dbField.Type != typeof(string)) ? null
                            : dbField.Type == typeof(Guid) ? Guid.Parse(v.ToString()) : Convert.ChangeType(v, dbField.Type, CultureInfo.InvariantCulture);
                        dic.Add(fieldName, val);
                    }
                    else
                    {
                        // Input names without a physical column are still written: blank text
                        // becomes null and anything else passes through unconverted.
                        dic.Add(fieldName, v == null || v.ToString().IsNullOrWhiteSpace() ? null : v);
                    }
                    break;
                }
            }

            foreach (var dbField in dbFields)
            {
                if (dbField.Name.ToUpper().Equals(fieldName.ToUpper()))
                {
                    // Same conversion as above, applied to the merged value. Rules therefore see
                    // typed values even for columns taken only from oldData.
                    var val = v == null || (v is string s && s.IsNullOrWhiteSpace() && dbField.Type != typeof(string)) ? null
                        : dbField.Type == typeof(Guid) ? Guid.Parse(v.ToString()) : Convert.ChangeType(v, dbField.Type, CultureInfo.InvariantCulture);

                    dicDynamicInputs.Add(fieldName, new DynamicData(fieldName, dbField.Type, val));
                    break;
                }
            }
        }

        //验证必填
        foreach (var field in fields)
        {
            object v = null;
            var fieldName = field.Code.ToUpper();
            if (dicDynamicInputs.TryGetValue(fieldName, out var dynamicVal))
            {
                v = dynamicVal.Value;
            }

            // Validation uses the rules whose type compares at or below Check and that have an
            // expression, run in SortIndex order. Each expression states when the field must have
            // a value.
            var rules = field.DataRules.Where(x => x.DataRuleType <= DataRuleType.Check && !x.Expression.IsNullOrWhiteSpace()).OrderBy(x => x.SortIndex);

            foreach (var rule in rules)
            {
                var exp = rule.Expression;
                //获取到参数{STR}的结果
                var ms = Regex.Matches(exp, IxvoLio.Abp.LowCode.Core.LowCodeConsts.DataRuleParameterPattern);
                //对字段进行预处理
                foreach (var m in ms.Cast<Match>())
                {
                    // Each placeholder match has "${" and "}" removed and is uppercased, so
                    // "${age} > 18" becomes "AGE > 18". The result lines up with the uppercase
                    // names of the dynamic inputs.
                    var part = m.Value.Replace("${", "").Replace("}", "").ToUpper();
                    exp = exp.Replace(m.Value, part);
                }

                // When the condition holds and the field's merged value is null or blank, a
                // UserFriendlyException stops the operation. The rule's ErrorTips is used, or a
                // message built from the rule type.
                if (await _dynamicEval.Eval<bool>(exp, dicDynamicInputs.Values).ConfigureAwait(false))
                {
                    if (v == null || v.ToString().IsNullOrWhiteSpace())
                    {
                        var errorTips = rule.ErrorTips;
                        if (errorTips.IsNullOrWhiteSpace())
                        {
                            if (rule.DataRuleType == DataRuleType.Required)
                            {
                                errorTips = $"[{field.Name}]必填";
                            }
                            else if (rule.DataRuleType == DataRuleType.Check)
                            {
                                errorTips = $"[{field.Name}]校验不通过";
                            }
                            else
                            {
                                errorTips = $"[{field.Name}]信息有误";
                            }
                        }
                        throw new UserFriendlyException(errorTips);
                    }
                }
            }
            v = null;
        }

        // Default rules are evaluated field by field in the order SortFieldsByCalculate returns.
        var newFields = _tableManager.SortFieldsByCalculate(fields);
        foreach (var field in newFields)
        {
            var fieldName = field.Code.ToUpper();
            //默认值
            var rules = field.DataRules.Where(x => x.DataRuleType == DataRuleType.Default && !x.Expression.IsNullOrWhiteSpace()).OrderBy(x => x.SortIndex);
            if (rules.Any())
            {
                // A field with a default rule always ends up in the output, as null when it was
                // not supplied, so the written row includes that column.
                dic.TryAdd(fieldName, null);
            }

            // Defaults are computed only for fields backed by a physical column. Just the first
            // rule by SortIndex is used, and its result replaces any value the caller supplied.
            if (dicDynamicInputs.TryGetValue(fieldName, out var dynamicVal))
            {
                foreach (var rule in rules)
                {
                    var exp = rule.Expression;
                    //获取到参数{STR}的结果
                    var ms = Regex.Matches(exp, IxvoLio.Abp.LowCode.Core.LowCodeConsts.DataRuleParameterPattern);
                    //对字段进行预处理
                    foreach (var m in ms.Cast<Match>())
                    {
                        var part = m.Value.Replace("${", "").Replace("}", "").ToUpper();
                        exp = exp.Replace(m.Value, part);
                    }
                    // The result is requested as the column's type. dicDynamicInputs is not
                    // updated, so later default expressions still see the converted input values,
                    // not defaults computed earlier.
                    var val = await _dynamicEval.Eval(exp, dynamicVal.Type, dicDynamicInputs.Values).ConfigureAwait(false);

                    dic[fieldName] = val;

                    break;
                }
            }
        }

        return dic;
    }

    #endregion
}
