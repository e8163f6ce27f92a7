/*
 * Defines the built-in field types. Each provider pairs a FieldTypes id with the DbType of its
 * column and parses imported values into the matching CLR type. FieldTypeProviderManager gathers
 * every provider the container supplies, and Field.FieldType names one by its Id.
 */
using System.Data;
using System.Globalization;
using Volo.Abp.DependencyInjection;

namespace IxvoLio.Abp.LowCode.Core;

/// <summary>Ids of the field types (Field.FieldType)</summary>
public static class FieldTypes
{
    public const string String = "string";
    public const string Int = "int";
    public const string Decimal = "decimal";
    public const string DateTime = "datetime";
    public const string Boolean = "bool";
    public const string Guid = "guid";
}

/// <summary>一种数据类型：列的类型，以及把导入的值解析为该类型</summary>
public interface IFieldTypeProvider
{
    string Id { get; }
    DbType DbType { get; }
    Task<object> ParserAsync(object value, Dictionary<string, string> parameters);
}

public interface IFieldTypeProviderManager
{
    IReadOnlyList<IFieldTypeProvider> Providers { get; }
}

public class FieldTypeProviderManager : IFieldTypeProviderManager, ITransientDependency
{
    public IReadOnlyList<IFieldTypeProvider> Providers { get; }

    /// <summary>
    /// The list is copied once at construction; finding a provider by Id is left to callers.
    /// </summary>
    public FieldTypeProviderManager(IEnumerable<IFieldTypeProvider> providers)
    {
        Providers = providers.ToList();
    }
}

public abstract class FieldTypeProvider : IFieldTypeProvider, ITransientDependency
{
    private readonly Type _type;
    public string Id { get; }
    public DbType DbType { get; }

    protected FieldTypeProvider(string id, DbType dbType, Type type)
    {
        Id = id;
        DbType = dbType;
        _type = type;
    }

    /// <summary>An empty value gives null; others are converted to the type (invariant culture).</summary>
    public Task<object> ParserAsync(object value, Dictionary<string, string> parameters)
    {
        // Null, DBNull and blank or whitespace text all parse to null, so empty cells never reach
        // the conversion.
        if (value == null || value == DBNull.Value || value.ToString().IsNullOrWhiteSpace()) return Task.FromResult<object>(null);
        return Task.FromResult(Parse(value));
    }

    /// <summary>
    /// Uses the invariant culture, so "7.25" gives 7.25m for decimal. Text that does not parse
    /// throws FormatException; for bool only "true"/"false" work, so "1" throws.
    /// </summary>
    protected virtual object Parse(object value) => Convert.ChangeType(value, _type, CultureInfo.InvariantCulture);
}

public class StringFieldTypeProvider() : FieldTypeProvider(FieldTypes.String, DbType.String, typeof(string));

public class IntFieldTypeProvider() : FieldTypeProvider(FieldTypes.Int, DbType.Int32, typeof(int));

public class DecimalFieldTypeProvider() : FieldTypeProvider(FieldTypes.Decimal, DbType.Decimal, typeof(decimal));

public class DateTimeFieldTypeProvider() : FieldTypeProvider(FieldTypes.DateTime, DbType.DateTime, typeof(DateTime));

public class BooleanFieldTypeProvider() : FieldTypeProvider(FieldTypes.Boolean, DbType.Boolean, typeof(bool));

/// <summary>A Guid is kept as its text, the form its column holds.</summary>
public class GuidFieldTypeProvider() : FieldTypeProvider(FieldTypes.Guid, DbType.Guid, typeof(Guid))
{
    /// <summary>
    /// Guid.Parse checks the text, then the D format is returned, e.g.
    /// "{0F8FAD5B-D9CB-469F-A165-70867728950E}" becomes "0f8fad5b-d9cb-469f-a165-70867728950e".
    /// </summary>
    protected override object Parse(object value) => Guid.Parse(value.ToString()!).ToString();
}
