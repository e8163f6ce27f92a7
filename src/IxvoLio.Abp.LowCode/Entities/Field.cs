/*
 * Metadata for one column of a built table, linked to its table by TableId; FieldType picks the
 * IFieldTypeProvider that gives its DbType and parses imported values.
 */
using Volo.Abp.Domain.Entities.Auditing;

namespace IxvoLio.Abp.LowCode.Entities;

/// <summary>字段；Flag 1 启用，3 待发布</summary>
public class Field : FullAuditedAggregateRoot<Guid>
{
    public string Code { get; set; }
    public string Name { get; set; }
    public int Flag { get; set; }
    public int SortIndex { get; set; }
    public string Remark { get; set; }
    public bool Published { get; set; }
    public int Size { get; set; }
    public int Scale { get; set; }
    public string DefaultValue { get; set; }
    /// <summary>Id of the field's IFieldTypeProvider</summary>
    public string FieldType { get; set; }
    public string Format { get; set; }
    /// <summary>
    /// True for the extend columns LowCodeConsts adds.
    /// </summary>
    public bool IsSystem { get; set; }
    public bool IsPrimary { get; set; }
    public bool IsIdentity { get; set; }
    public bool Virtually { get; set; }
    public bool IsUnique { get; set; }
    public bool IsIndex { get; set; }
    public string ProviderKey { get; set; }
    public string ProviderName { get; set; }
    public Guid TableId { get; set; }
    /// <summary>
    /// Starts as an empty list, which TableManager.SortFieldsByCalculate enumerates without a null
    /// check.
    /// </summary>
    public List<DataRule> DataRules { get; set; } = new();
}
