/*
 * Declares the EF Core entity sets that a low-code database context must expose: groups, packages,
 * tables, fields and designs.
 */
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Data;
using Volo.Abp.EntityFrameworkCore;
using IxvoLio.Abp.LowCode.Entities;
using IxvoLio.Abp.LowCode.EntityFrameworkCore;

namespace IxvoLio.Abp.LowCode.EntityFrameworkCore;

/// <summary>
/// ABP picks the connection string for any context implementing this interface by the name
/// LowCodeService.
/// </summary>
[ConnectionStringName("LowCodeService")]
public interface ILowCodeDbContext : IEfCoreDbContext
{
    DbSet<Group> Groups { get; set; }
    DbSet<Package> Packages { get; set; }
    DbSet<Table> Tables { get; set; }
    DbSet<Entities.Field> Fields { get; set; }
    DbSet<Design> Designs { get; set; }
}
