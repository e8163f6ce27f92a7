/*
 * Registers LowCodeDbContext with ABP's EF Core integration, loading the domain and ABP EF Core
 * modules first so repositories can resolve against this context.
 */
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.Modularity;

namespace IxvoLio.Abp.LowCode.EntityFrameworkCore;

[DependsOn(
    typeof(LowCodeDomainModule),
    typeof(AbpEntityFrameworkCoreModule)
    )]
public class LowCodeEntityFrameworkCoreModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddAbpDbContext<LowCodeDbContext>(options =>
        {
            // Passing true creates default repositories for every entity, not only aggregate
            // roots.
            options.AddDefaultRepositories(true);
        });
    }
}
