/*
 * A group entity that packages reference by GroupId; the nullable ParentId lets a group point to
 * another group.
 */
using Volo.Abp.Domain.Entities.Auditing;

namespace IxvoLio.Abp.LowCode.Entities;

/// <summary>分组</summary>
public class Group : FullAuditedAggregateRoot<Guid>
{
    public string Code { get; set; }
    public string Name { get; set; }
    public int Flag { get; set; }
    public int SortIndex { get; set; }
    public string Tips { get; set; }
    public string Remark { get; set; }
    public Guid? ParentId { get; set; }
    public List<DataRule> DataRules { get; set; } = new();
}
