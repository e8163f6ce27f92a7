/*
 * Orders a table's fields depth-first, so each field with a default-value rule comes after the
 * fields its ${CODE} references name.
 */
using System.Text.RegularExpressions;
using IxvoLio.Abp.LowCode.Entities;
using IxvoLio.Abp.LowCode.Enums;
using Volo.Abp.DependencyInjection;

namespace IxvoLio.Abp.LowCode.Core;

public class TableManager : ITransientDependency
{
    /// <summary>
    /// 按计算顺序排列字段：默认值规则引用了 ${OTHER} 的字段排在 OTHER 之后
    /// </summary>
    public List<Field> SortFieldsByCalculate(List<Field> fields)
    {
        var sorted = new List<Field>();
        var visited = new HashSet<Field>();

        void Visit(Field field)
        {
            // Marking a field before recursing stops cycles and duplicates: if A refers to B and B
            // refers to A, the order is B then A, with no error.
            if (!visited.Add(field)) return;
            // m.Value[2..^1] strips "${" and "}", so "${PRICE}" gives PRICE; matching is
            // case-insensitive, and codes that name no field in the list are ignored.
            var codes = field.DataRules
                .Where(r => r.DataRuleType == DataRuleType.Default && !r.Expression.IsNullOrWhiteSpace())
                .SelectMany(r => Regex.Matches(r.Expression, LowCodeConsts.DataRuleParameterPattern).Select(m => m.Value[2..^1]))
                .ToList();
            foreach (var other in fields.Where(f => codes.Contains(f.Code, StringComparer.OrdinalIgnoreCase)))
            {
                Visit(other);
            }
            sorted.Add(field);
        }

        fields.ForEach(Visit);
        return sorted;
    }
}
