/*
 * Repository for Design records, each identified by a table id and a code and stored in several
 * numbered versions. Every query filters on that table id and code pair, and some narrow further
 * by version, the Published flag or the IsLatest flag.
 */
namespace IxvoLio.Abp.LowCode.Repositories;

using IxvoLio.Abp.LowCode.Entities;
using IxvoLio.Abp.LowCode.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;

public class DesignRepository : EfCoreRepository<LowCodeDbContext, Design, Guid>, IDesignRepository
{
    public DesignRepository(IDbContextProvider<LowCodeDbContext> dbContextProvider)
        : base(dbContextProvider)
    {
    }
    public async Task<bool> ExistAsync(Guid tableId, string code, CancellationToken cancellationToken = default)
    {
        var dbSet = await GetDbSetAsync().ConfigureAwait(false);
        // True when at least one row matches, whatever its version or published state.
        return await dbSet.Where(p => p.TableId.Equals(tableId) && p.Code.Equals(code)).CountAsync(
            GetCancellationToken(cancellationToken)).ConfigureAwait(false) > 0;
    }
    public Task DeleteAsync(Guid tableId, string code, int version, bool autoSave = false, CancellationToken cancellationToken = default)
    {
        // Matches only the row with this exact version.
        return DeleteAsync(p => p.TableId.Equals(tableId) && p.Code.Equals(code) && p.Version.Equals(version), autoSave,
            cancellationToken);
    }
    /// <summary>
    /// 获取最后版本
    /// </summary>
    public async Task<int> GetLastVersionAsync(Guid tableId, string code, CancellationToken cancellationToken = default)
    {
        var queryable = await GetQueryableAsync().ConfigureAwait(false);
        // Drafts are ignored: with published versions 1 and 3 and a draft 4, this returns 3. It
        // returns 0 when nothing is published.
        return (await queryable.Where(p => p.TableId.Equals(tableId) && p.Code.Equals(code) && p.Published)
            .OrderByDescending(p => p.Version).FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false))?.Version ?? 0;
    }
    /// <summary>
    /// 将之前的记录设置为非最新版本
    /// </summary>
    public async Task<int> UpdateIsLatestFalseAsync(Guid tableId, string code, CancellationToken cancellationToken = default)
    {
        var dbSet = await GetDbSetAsync().ConfigureAwait(false);
        // Runs one UPDATE statement in the database, bypassing change tracking, and returns the
        // number of rows changed.
        return await dbSet.Where(p => p.TableId.Equals(tableId) && p.Code.Equals(code) && p.IsLatest)
            .ExecuteUpdateAsync(s => s.SetProperty(p => p.IsLatest, false), cancellationToken).ConfigureAwait(false);
    }
}
