/*
 * Holds the data-rule parameter pattern and the system columns every built table gets. The pattern
 * matches ${CODE} where CODE is made of word characters. ExtendFields builds fresh Field instances
 * on each read, so callers may change them without affecting others.
 */
using IxvoLio.Abp.LowCode.Entities;

namespace IxvoLio.Abp.LowCode.Core;

public static class LowCodeConsts
{
    /// <summary>数据规则中的参数 ${CODE}</summary>
    public const string DataRuleParameterPattern = @"\$\{\w+\}";

    /// <summary>每张构建的表都有的扩展字段（每次读取都是新的列表）</summary>
    public static List<Field> ExtendFields => new()
    {
        Extend(ExtendField.Id, "主键", FieldTypes.Guid, isPrimary: true),
        Extend(ExtendField.ParentId, "父级Id", FieldTypes.Guid),
        Extend(ExtendField.Adapter, "来源", FieldTypes.String, 50),
        Extend(ExtendField.AdapterFkId, "来源Id", FieldTypes.String, 50),
        Extend(ExtendField.Owner, "所有者", FieldTypes.String, 100),
        Extend(ExtendField.CreationTime, "创建时间", FieldTypes.DateTime),
        Extend(ExtendField.CreatorId, "创建人Id", FieldTypes.Guid),
        Extend(ExtendField.LastModificationTime, "修改时间", FieldTypes.DateTime),
        Extend(ExtendField.LastModifierId, "修改人Id", FieldTypes.Guid),
        Extend(ExtendField.IsDeleted, "是否删除", FieldTypes.Boolean, defaultValue: "0"),
        Extend(ExtendField.DeleterId, "删除人Id", FieldTypes.Guid),
        Extend(ExtendField.DeletionTime, "删除时间", FieldTypes.DateTime),
    };

    /// <summary>
    /// Member names become the Code of each extend field through ToString, so renaming a member
    /// renames its column.
    /// </summary>
    public enum ExtendField
    {
        Id, ParentId, Adapter, AdapterFkId, Owner, CreationTime, CreatorId, LastModificationTime, LastModifierId, IsDeleted, DeleterId, DeletionTime
    }

    /// <summary>
    /// Size stays 0 unless given. IsSystem, Flag 1 and Published true mark these fields as enabled
    /// and published from the start, and only Id passes isPrimary.
    /// </summary>
    private static Field Extend(ExtendField code, string name, string fieldType, int size = 0, bool isPrimary = false, string defaultValue = null)
    {
        return new Field
        {
            Code = code.ToString(), Name = name, FieldType = fieldType, Size = size, IsPrimary = isPrimary,
            DefaultValue = defaultValue, IsSystem = true, Flag = 1, Published = true
        };
    }
}
