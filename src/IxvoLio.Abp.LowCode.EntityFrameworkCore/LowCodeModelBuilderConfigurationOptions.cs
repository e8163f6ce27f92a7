/*
 * Holds table-prefix and schema settings used when building the LowCode EF Core model.
 */
using Volo.Abp.EntityFrameworkCore.Modeling;
using IxvoLio.Abp.LowCode;

namespace IxvoLio.Abp.LowCode.EntityFrameworkCore;

public class LowCodeModelBuilderConfigurationOptions : AbpModelBuilderConfigurationOptions
{
    /// <summary>
    /// Both arguments are optional and go unchanged to the ABP base options.
    /// </summary>
    public LowCodeModelBuilderConfigurationOptions(
        string tablePrefix = "", string schema = null)
        : base(tablePrefix, schema)
    {
    }
}
