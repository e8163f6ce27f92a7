namespace IxvoLio.Abp.LowCode.Enums;

// Conjunction, Operation and OrderType cast to RepoDb's enumerations: each member has the value of its RepoDb namesake.
public enum Conjunction { None = -1, And, Or }

public enum Operation { None = -1, Equal, NotEqual, LessThan, GreaterThan, LessThanOrEqual, GreaterThanOrEqual, Like, NotLike, Between, NotBetween, In, NotIn }

public enum OrderType { None = -1, Ascending, Descending }

/// <summary>数据规则类型：必填、校验、默认值</summary>
public enum DataRuleType { Required, Check, Default }

/// <summary>重复数据：覆盖、忽略</summary>
public enum ImportRepeat { Cover, Ignore }

public enum DataMergeStatus { Add, Edit, Ignore, Error }
