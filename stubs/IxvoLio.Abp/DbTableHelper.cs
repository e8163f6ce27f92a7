// Stand-in for the maker's ABP-RepoDb glue (IxvoLio.Abp.RepoDb, not served here): builds a table from a list of
// fields. SqliteDbTableHelper is the SQLite one; a host that picks SQLite registers it.
using System.Data;
using System.Globalization;
using RepoDb;
using static RepoDb.DbConnectionExtension;

namespace IxvoLio.Abp.RepoDb;

/// <summary>A column to build.</summary>
public class DbField
{
    public string Name { get; }
    public bool IsNullable { get; }
    public DbType DbType { get; }
    public bool IsPrimary { get; }
    public string DefaultValue { get; }
    public bool IsUnique { get; }
    public bool IsIndex { get; }

    public DbField(string name, bool isNullable, DbType dbType, int? size, int? scale, bool isPrimary, bool isIdentity,
        string defaultValue, byte? precision, string databaseType, string provider, bool isComputed, bool isUnique,
        bool isIndex, string description)
    {
        Name = name;
        IsNullable = isNullable;
        DbType = dbType;
        IsPrimary = isPrimary;
        DefaultValue = defaultValue;
        IsUnique = isUnique;
        IsIndex = isIndex;
    }
}

public interface IDbTableHelper
{
    /// <summary>Creates the table, or adds the columns it lacks; then its unique and plain indexes.</summary>
    Task BuildAsync(IDbConnection connection, string tableName, IEnumerable<DbField> fields, IDbTransaction transaction = null,
        CancellationToken cancellationToken = default);
}

public class SqliteDbTableHelper : IDbTableHelper
{
    public async Task BuildAsync(IDbConnection connection, string tableName, IEnumerable<DbField> fields, IDbTransaction transaction = null,
        CancellationToken cancellationToken = default)
    {
        var existing = (await connection.GetDbHelper().GetFieldsAsync(connection, tableName, transaction, cancellationToken).ConfigureAwait(false))
            .Select(f => f.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var statements = new List<string>();
        if (existing.Count == 0)
        {
            statements.Add($"CREATE TABLE {Quote(tableName)} ({string.Join(", ", fields.Select(f => Column(f, true)))})");
        }
        else
        {
            statements.AddRange(fields.Where(f => !existing.Contains(f.Name)).Select(f => $"ALTER TABLE {Quote(tableName)} ADD COLUMN {Column(f, false)}"));
        }
        statements.AddRange(fields.Where(f => f.IsUnique || f.IsIndex).Select(f =>
            $"CREATE {(f.IsUnique ? "UNIQUE " : "")}INDEX IF NOT EXISTS {Quote($"IX_{tableName}_{f.Name}")} ON {Quote(tableName)} ({Quote(f.Name)})"));

        foreach (var statement in statements)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = statement;
            command.ExecuteNonQuery();
        }
    }

    private static string Column(DbField field, bool canBePrimary)
    {
        var column = $"{Quote(field.Name)} {ToSqlType(field.DbType)}";
        if (field.DbType == DbType.Guid) column += " COLLATE NOCASE";
        if (field.IsPrimary && canBePrimary) column += " PRIMARY KEY";
        if (!field.IsNullable) column += " NOT NULL";
        if (field.DefaultValue != null)
        {
            column += decimal.TryParse(field.DefaultValue, NumberStyles.Number, CultureInfo.InvariantCulture, out _)
                ? $" DEFAULT {field.DefaultValue}"
                : $" DEFAULT '{field.DefaultValue.Replace("'", "''")}'";
        }
        return column;
    }

    private static string ToSqlType(DbType dbType) => dbType switch
    {
        DbType.Boolean => "BOOLEAN",
        DbType.Byte or DbType.SByte or DbType.Int16 or DbType.Int32 or DbType.Int64
            or DbType.UInt16 or DbType.UInt32 or DbType.UInt64 => "INTEGER",
        DbType.Decimal or DbType.Currency or DbType.VarNumeric => "DECIMAL",
        DbType.Double or DbType.Single => "REAL",
        DbType.Date or DbType.DateTime or DbType.DateTime2 or DbType.DateTimeOffset or DbType.Time => "DATETIME",
        DbType.Binary => "BLOB",
        _ => "TEXT"
    };
}
