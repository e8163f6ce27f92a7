/*
 * An empty domain-layer ABP module, plus settable static defaults for the table prefix and schema.
 */
using Volo.Abp.Modularity;

namespace IxvoLio.Abp.LowCode;

public class LowCodeDomainModule : AbpModule
{
}

public static class LowCodeDbProperties
{
    public static string DbTablePrefix { get; set; } = "LowCode";

    public static string DbSchema { get; set; } = null;
}
