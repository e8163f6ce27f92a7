// Stand-in for RepoDb (not served here): the query objects, enumerations, trace and caches the module uses.
namespace RepoDb.Enumerations
{
    public enum Operation { Equal, NotEqual, LessThan, GreaterThan, LessThanOrEqual, GreaterThanOrEqual, Like, NotLike, Between, NotBetween, In, NotIn }

    public enum Conjunction { And, Or }

    public enum Order { Ascending, Descending }
}

namespace RepoDb
{
    using RepoDb.Enumerations;

    public class Field
    {
        public string Name { get; }

        public Field(string name)
        {
            Name = name;
        }
    }

    /// <summary>A column of a table as the database describes it.</summary>
    public class DbField
    {
        public string Name { get; }
        public bool IsPrimary { get; }
        public Type Type { get; }

        public DbField(string name, bool isPrimary, Type type)
        {
            Name = name;
            IsPrimary = isPrimary;
            Type = type;
        }
    }

    public class QueryField
    {
        public string Name { get; }
        public Operation Operation { get; }
        public object Value { get; }

        public QueryField(string fieldName, Operation operation, object value)
        {
            Name = fieldName;
            Operation = operation;
            Value = value;
        }
    }

    public class QueryGroup
    {
        public IEnumerable<QueryField> QueryFields { get; }
        public IEnumerable<QueryGroup> QueryGroups { get; }
        public Conjunction Conjunction { get; }
        public bool IsNot { get; }

        public QueryGroup(QueryField queryField) : this(new[] { queryField })
        {
        }

        public QueryGroup(IEnumerable<QueryGroup> queryGroups) : this(null, queryGroups)
        {
        }

        public QueryGroup(IEnumerable<QueryField> queryFields, IEnumerable<QueryGroup> queryGroups = null,
            Conjunction conjunction = Conjunction.And, bool isNot = false)
        {
            QueryFields = queryFields ?? [];
            QueryGroups = queryGroups ?? [];
            Conjunction = conjunction;
            IsNot = isNot;
        }
    }

    public class OrderField
    {
        public string Name { get; }
        public Order Order { get; }

        public OrderField(string name, Order order)
        {
            Name = name;
            Order = order;
        }
    }

    /// <summary>Told of every statement before and after it runs.</summary>
    public interface ITrace
    {
        void BeforeExecution(TraceLog log);
        void AfterExecution(TraceLog log);
    }

    public class TraceLog
    {
        public string Key { get; }
        public string Statement { get; }
        public TimeSpan? ExecutionTime { get; }

        public TraceLog(string key, string statement, TimeSpan? executionTime = null)
        {
            Key = key;
            Statement = statement;
            ExecutionTime = executionTime;
        }
    }

    /// <summary>This stand-in caches no table schema; Flush is there for the callers that clear it after a change.</summary>
    public static class DbFieldCache
    {
        public static void Flush()
        {
        }
    }

    /// <summary>This stand-in caches no field list; Flush is there for the callers that clear it after a change.</summary>
    public static class FieldCache
    {
        public static void Flush()
        {
        }
    }
}
