/*
 * Builds a dependency-injection container from the example module, with the LowCodeService
 * connection string pointing at a temporary SQLite file, and creates the EF Core schema at start.
 * Get opens a new scope per call and keeps it until Dispose. Dispose then disposes every scope,
 * then the provider, and finally deletes the file. CreateTableAsync and NewField give the tests
 * metadata to build on.
 */
using IxvoLio.Abp.LowCode.Core;
using IxvoLio.Abp.LowCode.Entities;
using IxvoLio.Abp.LowCode.EntityFrameworkCore;
using IxvoLio.Abp.LowCode.Example;
using IxvoLio.Abp.LowCode.Repositories;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace IxvoLio.Abp.LowCode.Tests;

/// <summary>Starts the module as the example host does, on a new SQLite file; each Get runs in a scope of its own, like a request.</summary>
public sealed class LowCodeHost : IDisposable
{
    private readonly string _file = Path.Combine(Path.GetTempPath(), $"lowcode-{Guid.NewGuid():N}.db");
    private readonly List<IServiceScope> _scopes = new();
    public ServiceProvider Provider { get; }

    public LowCodeHost()
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
        {
            ["ConnectionStrings:LowCodeService"] = $"Data Source={_file};Pooling=False"
        }).Build();
        var services = new ServiceCollection().AddSingleton<IConfiguration>(configuration);
        services.AddApplication<ExampleModule>();
        Provider = services.BuildServiceProvider();
        // Creates the metadata tables (LowCode_Group and the rest, as MetadataTests checks) before
        // any test runs.
        Get<LowCodeDbContext>().Database.EnsureCreated();
    }

    public T Get<T>()
    {
        var scope = Provider.CreateScope();
        // The scope is kept, not disposed, so the returned service stays usable after Get returns.
        _scopes.Add(scope);
        return scope.ServiceProvider.GetRequiredService<T>();
    }

    /// <summary>A new package (NameSpace ns) and a table (code) holding the given fields, pending (Flag 3).</summary>
    public async Task<Table> CreateTableAsync(string ns, string code, params Field[] fields)
    {
        var package = await Get<IPackageRepository>().InsertAsync(new Package { Name = ns, NameSpace = ns, Flag = 1 });
        var table = await Get<ITableRepository>().InsertAsync(new Table { Code = code, Name = code, Flag = 1, PackageId = package.Id });
        foreach (var field in fields)
        {
            field.TableId = table.Id;
            // Fields left at Flag 0 become 3 (pending); a flag set by the caller, such as 1 or 2,
            // is kept.
            field.Flag = field.Flag == 0 ? 3 : field.Flag;
            await Get<IFieldRepository>().InsertAsync(field);
        }
        return table;
    }

    public static Field NewField(string code, string name, string fieldType, params DataRule[] rules) =>
        new() { Code = code, Name = name, FieldType = fieldType, Size = 100, DataRules = rules.ToList() };

    public void Dispose()
    {
        // Scopes go before the provider that created them; the file goes last, once nothing uses
        // it.
        _scopes.ForEach(s => s.Dispose());
        Provider.Dispose();
        File.Delete(_file);
    }
}
