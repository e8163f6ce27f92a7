/*
 * Contract for the records of a built form table. Each call names the table by its metadata id and
 * passes records as dictionaries keyed by column code.
 */
using System.Data;
using IxvoLio.Abp.LowCode.Enums;

namespace IxvoLio.Abp.LowCode.Repositories;

/// <summary>表单数据：每张表的记录存放在按元数据构建的表 {NameSpace}_{Code} 中</summary>
public interface IDataModelRepository
{
    Task BuildTableAsync(Guid tableId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the new record's key as object; the example turns it into the string id that
    /// UpdateAsync, GetAsync and DeleteAsync take.
    /// </summary>
    Task<object> InsertAsync(Guid tableId, Dictionary<string, object> data, CancellationToken cancellationToken = default);
    /// <summary>
    /// The example casts the result to List&lt;object&gt;, one key per record.
    /// </summary>
    Task<object> InsertManyAsync(Guid tableId, ICollection<Dictionary<string, object>> list, CancellationToken cancellationToken = default);
    Task<int> UpdateAsync(Guid tableId, string id, Dictionary<string, object> data, CancellationToken cancellationToken = default);
    Task<object> UpdateManyAsync(Guid tableId, ICollection<Dictionary<string, object>> list, CancellationToken cancellationToken = default);
    /// <summary>
    /// repeat chooses between ImportRepeat.Cover and Ignore for data that repeats an existing
    /// record; the example matches the record by its ID key.
    /// </summary>
    Task<DataMergeResult> MergeAsync(Guid tableId, Dictionary<string, object> data, ImportRepeat repeat = ImportRepeat.Cover, CancellationToken cancellationToken = default);
    Task<List<DataMergeResult>> MergeManyAsync(Guid tableId, ICollection<Dictionary<string, object>> list, ImportRepeat repeat = ImportRepeat.Cover, CancellationToken cancellationToken = default);
    Task<int> DeleteAsync(Guid tableId, string id, CancellationToken cancellationToken = default);
    /// <summary>
    /// ParentId is one of the extend columns every built table gets.
    /// </summary>
    Task<int> DeleteByParentIdAsync(Guid tableId, string parentId, CancellationToken cancellationToken = default);
    Task<bool> VerifyUniqueAsync(Guid tableId, string fieldCode, object data, object excludeData, CancellationToken cancellationToken = default);
    Task<IDictionary<string, object>> GetAsync(Guid tableId, string id, IEnumerable<string> fields = null, CancellationToken cancellationToken = default);
    Task<IEnumerable<IDictionary<string, object>>> GetListAsync(Guid tableId, Filter filter = null, CancellationToken cancellationToken = default);
    Task<DataTable> GetDataTableAsync(Guid tableId, Filter filter = null, CancellationToken cancellationToken = default);
    Task<long> GetCountAsync(Guid tableId, Filter filter = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// The example's skipCount 2 and maxResultCount 2 ask for the third and fourth records.
    /// </summary>
    Task<IEnumerable<IDictionary<string, object>>> GetPagedListAsync(Guid tableId, Filter filter = null, int skipCount = 0, int maxResultCount = 10, CancellationToken cancellationToken = default);
    /// <summary>
    /// The returned table carries an ImportResultStatus value for each row, which the example
    /// reads.
    /// </summary>
    Task<DataTable> ImportAsync(Guid tableId, DataTable dt, string userNameColumn, ImportRepeat repeat = ImportRepeat.Cover, CancellationToken cancellationToken = default);
}
