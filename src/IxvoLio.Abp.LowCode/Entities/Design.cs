/*
 * A form design linked to its table by TableId; versions of one code differ by Version, and
 * IsLatest marks the current one.
 */
using Volo.Abp.Domain.Entities.Auditing;

namespace IxvoLio.Abp.LowCode.Entities;

/// <summary>表单设计（按表和编码分版本）</summary>
public class Design : FullAuditedEntity<Guid>
{
    public string Code { get; set; }
    public string Name { get; set; }
    public int Flag { get; set; }
    public int SortIndex { get; set; }
    public string Remark { get; set; }
    public bool Published { get; set; }
    public int Version { get; set; }
    public bool IsLatest { get; set; }
    public Guid TableId { get; set; }
}
