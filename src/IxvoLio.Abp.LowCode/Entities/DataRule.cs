/*
 * One rule in a field's, table's or group's DataRules list; its type says required, check or
 * default.
 */
using IxvoLio.Abp.LowCode.Enums;

namespace IxvoLio.Abp.LowCode.Entities;

/// <summary>数据规则：表达式中的 ${CODE} 指字段的值</summary>
public class DataRule
{
    public DataRuleType DataRuleType { get; set; }
    public string Expression { get; set; }
    public int SortIndex { get; set; }
    public string ErrorTips { get; set; }
}
