/*
 * Metadata for one form table: it belongs to a package through PackageId, and its Fields and
 * DataRules start as empty lists.
 */
using Volo.Abp.Domain.Entities.Auditing;

namespace IxvoLio.Abp.LowCode.Entities;

/// <summary>指标（表单的表）</summary>
public class Table : FullAuditedAggregateRoot<Guid>
{
    public string Code { get; set; }
    public string Name { get; set; }
    public int Category { get; set; }
    public int Flag { get; set; }
    public int SortIndex { get; set; }
    public string Remark { get; set; }
    public bool Published { get; set; }
    public bool Single { get; set; }
    public bool IsSystem { get; set; }
    public string ProviderKey { get; set; }
    public string ProviderName { get; set; }
    /// <summary>
    /// Not nullable, unlike Package.GroupId, so every table needs a package.
    /// </summary>
    public Guid PackageId { get; set; }
    public List<Field> Fields { get; set; } = new();
    public List<DataRule> DataRules { get; set; } = new();
}
