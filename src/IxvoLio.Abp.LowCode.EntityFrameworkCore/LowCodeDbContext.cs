/*
 * EF Core context for the module's metadata: five sets (groups, packages, tables, fields, designs)
 * on the LowCodeService connection string. Model building runs ABP's base configuration first,
 * then the module's own ConfigureLowCode mapping.
 */
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Data;
using Volo.Abp.EntityFrameworkCore;
using IxvoLio.Abp.LowCode.Entities;

namespace IxvoLio.Abp.LowCode.EntityFrameworkCore;

[ConnectionStringName("LowCodeService")]
public class LowCodeDbContext : AbpDbContext<LowCodeDbContext>, ILowCodeDbContext
{
    public DbSet<Group> Groups { get; set; }
    public DbSet<Package> Packages { get; set; }
    public DbSet<Table> Tables { get; set; }
    public DbSet<Field> Fields { get; set; }
    public DbSet<Design> Designs { get; set; }

    public LowCodeDbContext(DbContextOptions<LowCodeDbContext> options) : base(options)
    {
    }

    protected override void OnModelCreating(ModelBuilder builder)
    {
        base.OnModelCreating(builder);
        builder.ConfigureLowCode();
    }
}
