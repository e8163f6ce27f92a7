/*
 * Repository contracts for the metadata entities. On top of ABP's generic repository they add
 * lookups by code or namespace, publishing, and version bookkeeping for designs.
 */
using IxvoLio.Abp.LowCode.Entities;
using Volo.Abp.Domain.Repositories;

namespace IxvoLio.Abp.LowCode.Repositories;

public interface IGroupRepository : IRepository<Group, Guid>
{
}

public interface IPackageRepository : IRepository<Package, Guid>
{
    Task<bool> ExistAsync(string nameSpace, CancellationToken cancellationToken = default);
}

public interface ITableRepository : IRepository<Table, Guid>
{
    Task<IQueryable<Table>> GetNoTrackingQueryableAsync();
    Task<bool> ExistAsync(Guid packageId, string code, CancellationToken cancellationToken = default);
    /// <summary>
    /// Two overloads give the name of the table BuildTableAsync creates, from the id or from a
    /// loaded Table.
    /// </summary>
    Task<string> GetBuildTableNameAsync(Guid tableId, CancellationToken cancellationToken = default);
    Task<string> GetBuildTableNameAsync(Table table, CancellationToken cancellationToken = default);
    Task<List<Field>> GetAllFieldsAsync(Guid tableId, CancellationToken cancellationToken = default);
    Task<Table> PublishAsync(Guid id, CancellationToken cancellationToken = default);
    Task<Table> FindAsync(string packageNameSpace, string code, CancellationToken cancellationToken = default);
}

public interface IFieldRepository : IRepository<Field, Guid>
{
    Task<bool> ExistAsync(Guid tableId, string code, CancellationToken cancellationToken = default);
    Task<int> PublishByTableAsync(Guid tableId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The example counts this list after PublishAsync to report the enabled fields.
    /// </summary>
    Task<List<Field>> GetListAsync(Guid tableId, CancellationToken cancellationToken = default);
}

public interface IDesignRepository : IRepository<Design, Guid>
{
    Task<bool> ExistAsync(Guid tableId, string code, CancellationToken cancellationToken = default);
    Task DeleteAsync(Guid tableId, string code, int version, bool autoSave = false, CancellationToken cancellationToken = default);
    /// <summary>
    /// GetLastVersionAsync and UpdateIsLatestFalseAsync work with Design.Version and IsLatest for
    /// one table and code.
    /// </summary>
    Task<int> GetLastVersionAsync(Guid tableId, string code, CancellationToken cancellationToken = default);
    Task<int> UpdateIsLatestFalseAsync(Guid tableId, string code, CancellationToken cancellationToken = default);
}
