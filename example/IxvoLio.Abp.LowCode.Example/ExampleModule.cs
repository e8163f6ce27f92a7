/*
 * Host module for the example: it pulls in the low-code EF Core module and points its database
 * access at SQLite.
 */
using IxvoLio.Abp.LowCode.EntityFrameworkCore;
using IxvoLio.Abp.RepoDb;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.Modularity;

namespace IxvoLio.Abp.LowCode.Example;

/// <summary>The host's module: it depends on the low-code module and picks SQLite for it.</summary>
[DependsOn(typeof(LowCodeEntityFrameworkCoreModule))]
public class ExampleModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        // Applies to every ABP DbContext, each using the connection string ABP resolves for it.
        context.Services.Configure<AbpDbContextOptions>(options =>
            options.Configure(c => c.DbContextOptions.UseSqlite(c.ConnectionString)));
        context.Services.AddTransient<IDbTableHelper, SqliteDbTableHelper>();
    }
}
