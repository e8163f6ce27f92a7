/*
 * An application holding tables: tables link to it by PackageId, and it may sit in a group through
 * the nullable GroupId. IPackageRepository.ExistAsync looks packages up by NameSpace.
 */
using Volo.Abp.Domain.Entities.Auditing;

namespace IxvoLio.Abp.LowCode.Entities;

/// <summary>应用</summary>
public class Package : FullAuditedAggregateRoot<Guid>
{
    public string Name { get; set; }
    public int Category { get; set; }
    public int Flag { get; set; }
    public int SortIndex { get; set; }
    public string Remark { get; set; }
    public string NameSpace { get; set; }
    public bool Published { get; set; }
    public Guid? GroupId { get; set; }
    public List<Table> Tables { get; set; } = new();
}
