/*
 * Describes a query on a built table's records. Query nests FilterGroup conditions, each
 * FilterField naming a column by code or by FieldId, and Orders sort by such columns. Conjunction,
 * Operation and OrderType default to None. DataMergeResult reports the outcome of one merge.
 */
using IxvoLio.Abp.LowCode.Enums;

namespace IxvoLio.Abp.LowCode;

/// <summary>查询条件：Query 为条件，Fields 为要取的列，Orders 为排序</summary>
public class Filter
{
    public FilterGroup Query { get; set; }
    public IEnumerable<string> Fields { get; set; }
    public List<FieldOrder> Orders { get; set; } = new();
}

public class FilterGroup
{
    public List<FilterField> Fields { get; set; } = new();
    /// <summary>
    /// Groups nest, so conditions can be combined to any depth.
    /// </summary>
    public List<FilterGroup> Groups { get; set; } = new();
    public Conjunction Conjunction { get; set; } = Conjunction.None;
    public bool IsNot { get; set; }
}

/// <summary>一个条件：字段由 Name（编码）或 FieldId 给出</summary>
public class FilterField
{
    public string Name { get; set; }
    public Guid? FieldId { get; set; }
    public Operation Operation { get; set; } = Operation.None;
    public object Value { get; set; }
}

public class FieldOrder
{
    public string Name { get; set; }
    public Guid? FieldId { get; set; }
    public OrderType Order { get; set; } = OrderType.None;
}

public class DataMergeResult
{
    public DataMergeStatus Status { get; set; }
    public object Data { get; set; }
    public string Message { get; set; }
}
