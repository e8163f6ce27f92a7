// Stand-in for the maker's ABP-RepoDb glue (IxvoLio.Abp.Domain.Repositories, not served here):
// a RepoDb repository works on the DbContext's own connection and transaction.
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EntityFrameworkCore;

namespace IxvoLio.Abp.Domain.Repositories;

public abstract class RepoDbRepository<TDbContext> : ITransientDependency where TDbContext : DbContext, IEfCoreDbContext
{
    private readonly IDbContextProvider<TDbContext> _dbContextProvider;

    protected RepoDbRepository(IDbContextProvider<TDbContext> dbContextProvider)
    {
        _dbContextProvider = dbContextProvider;
    }

    protected async Task<IDbConnection> GetDbConnectionAsync()
    {
        var database = (await _dbContextProvider.GetDbContextAsync().ConfigureAwait(false)).Database;
        await database.OpenConnectionAsync().ConfigureAwait(false);
        return database.GetDbConnection();
    }

    protected async Task<IDbTransaction> GetDbTransactionAsync()
    {
        return (await _dbContextProvider.GetDbContextAsync().ConfigureAwait(false)).Database.CurrentTransaction?.GetDbTransaction();
    }
}
