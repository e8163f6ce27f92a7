// Stand-in for ABP (Volo.Abp.EntityFrameworkCore, not served here): DbContext registration, the provider and modelling helpers.
using System.Reflection;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Volo.Abp.Data;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.Modularity;

namespace Volo.Abp.EntityFrameworkCore
{
    public class AbpEntityFrameworkCoreModule : AbpModule
    {
    }

    public interface IEfCoreDbContext
    {
    }

    public abstract class AbpDbContext<TDbContext> : DbContext, IEfCoreDbContext where TDbContext : DbContext
    {
        protected AbpDbContext(DbContextOptions<TDbContext> options) : base(options)
        {
        }
    }

    public interface IDbContextProvider<TDbContext> where TDbContext : IEfCoreDbContext
    {
        Task<TDbContext> GetDbContextAsync();
    }

    public class DbContextProvider<TDbContext> : IDbContextProvider<TDbContext> where TDbContext : IEfCoreDbContext
    {
        private readonly TDbContext _dbContext;

        public DbContextProvider(TDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        /// <summary>
        /// ABP takes the context from the current unit of work; this stub hands back the one
        /// injected from the service scope, with no unit of work.
        /// </summary>
        public Task<TDbContext> GetDbContextAsync() => Task.FromResult(_dbContext);
    }

    /// <summary>The host's choice of database provider, as in ABP: options.Configure(c => c.DbContextOptions.UseXxx(c.ConnectionString)).</summary>
    public class AbpDbContextOptions
    {
        internal Action<AbpDbContextConfigurationContext> Configurer { get; private set; }

        public void Configure(Action<AbpDbContextConfigurationContext> action) => Configurer = action;
    }

    public class AbpDbContextConfigurationContext
    {
        public string ConnectionString { get; }
        public DbContextOptionsBuilder DbContextOptions { get; }

        public AbpDbContextConfigurationContext(string connectionString, DbContextOptionsBuilder dbContextOptions)
        {
            ConnectionString = connectionString;
            DbContextOptions = dbContextOptions;
        }
    }

    public class AbpDbContextRegistrationOptions
    {
        internal bool RegisterDefaultRepositories { get; private set; }

        /// <summary>
        /// The argument is ignored, and every DbSet's entity gets a repository, which ABP does only
        /// with true; with false ABP covers aggregate roots only.
        /// </summary>
        public void AddDefaultRepositories(bool includeAllEntities = false) => RegisterDefaultRepositories = true;
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class AbpEfCoreServiceCollectionExtensions
    {
        /// <summary>
        /// Registers the DbContext (scoped) with the connection string named by its [ConnectionStringName]
        /// in the host's configuration, and, when asked, a default repository for each DbSet's entity.
        /// </summary>
        public static IServiceCollection AddAbpDbContext<TDbContext>(this IServiceCollection services,
            Action<AbpDbContextRegistrationOptions> optionsBuilder = null)
            where TDbContext : DbContext, IEfCoreDbContext
        {
            var name = typeof(TDbContext).GetInterfaces().Append(typeof(TDbContext))
                .Select(t => t.GetCustomAttribute<ConnectionStringNameAttribute>()?.Name).LastOrDefault(n => n != null) ?? "Default";
            services.AddDbContext<TDbContext>((serviceProvider, builder) =>
            {
                // ABP's resolver falls back to the Default connection string when the named one is
                // absent; here a missing entry passes null on.
                var connectionString = serviceProvider.GetRequiredService<IConfiguration>().GetConnectionString(name);
                serviceProvider.GetRequiredService<IOptions<AbpDbContextOptions>>().Value.Configurer?
                    .Invoke(new AbpDbContextConfigurationContext(connectionString, builder));
            });
            services.AddTransient<IDbContextProvider<TDbContext>, DbContextProvider<TDbContext>>();

            var options = new AbpDbContextRegistrationOptions();
            optionsBuilder?.Invoke(options);
            if (options.RegisterDefaultRepositories)
            {
                var entityTypes = typeof(TDbContext).GetProperties()
                    .Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>))
                    .Select(p => p.PropertyType.GenericTypeArguments[0]);
                foreach (var entityType in entityTypes)
                {
                    var keyType = entityType.GetProperty(nameof(Entity<object>.Id)).PropertyType;
                    services.TryAddTransient(typeof(IRepository<,>).MakeGenericType(entityType, keyType),
                        typeof(EfCoreRepository<,,>).MakeGenericType(typeof(TDbContext), entityType, keyType));
                }
            }
            return services;
        }
    }
}

namespace Volo.Abp.EntityFrameworkCore.Modeling
{
    public class AbpModelBuilderConfigurationOptions
    {
        public string TablePrefix { get; set; }
        public string Schema { get; set; }

        public AbpModelBuilderConfigurationOptions(string tablePrefix, string schema)
        {
            TablePrefix = tablePrefix;
            Schema = schema;
        }
    }

    public static class AbpEntityTypeBuilderExtensions
    {
        /// <summary>Maps what the ABP bases add: ExtraProperties is stored as JSON text.</summary>
        public static void ConfigureByConvention(this EntityTypeBuilder b)
        {
            // ABP's version also maps the concurrency stamp, audit and soft-delete properties;
            // this stub maps ExtraProperties only.
            if (typeof(IHasExtraProperties).IsAssignableFrom(b.Metadata.ClrType))
            {
                b.Property<ExtraPropertyDictionary>(nameof(IHasExtraProperties.ExtraProperties)).HasConversion(
                    d => JsonSerializer.Serialize(d, (JsonSerializerOptions)null),
                    s => JsonSerializer.Deserialize<ExtraPropertyDictionary>(s, (JsonSerializerOptions)null));
            }
        }
    }
}
