// Stand-in for RepoDb (not served here): the IDbConnection operations the module calls, over plain ADO.NET,
// written for SQLite. Rows come back as ExpandoObject; "where" takes a QueryGroup, a QueryField or an anonymous object.
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Dynamic;
using RepoDb.Enumerations;

namespace RepoDb
{
    public interface IDbHelper
    {
        Task<IEnumerable<DbField>> GetFieldsAsync(IDbConnection connection, string tableName, IDbTransaction transaction = null, CancellationToken cancellationToken = default);
    }

    public static class DbConnectionExtension
    {
        private static readonly IDbHelper SqLiteDbHelper = new SqLiteHelper();

        /// <summary>
        /// This stub hands every connection the same SQLite helper whatever its type, unlike
        /// RepoDb, which looks the helper up by the connection's type in its mapping.
        /// </summary>
        public static IDbHelper GetDbHelper(this IDbConnection connection) => SqLiteDbHelper;

        /// <summary>Inserts one row and gives back its primary key value.</summary>
        public static async Task<object> InsertAsync(this IDbConnection connection, string tableName, object entity,
            IDbTransaction transaction = null, ITrace trace = null, CancellationToken cancellationToken = default)
        {
            var values = ToPairs(entity);
            using var command = CreateCommand(connection, transaction);
            var columns = values.Keys.Select(Quote);
            var parameters = values.Values.Select(v => AddParameter(command, v)).ToList();
            command.CommandText = $"INSERT INTO {Quote(tableName)} ({string.Join(", ", columns)}) VALUES ({string.Join(", ", parameters)});";
            await ExecuteAsync("Insert", command, trace, c => c.ExecuteNonQueryAsync(cancellationToken)).ConfigureAwait(false);

            var primary = (await SqLiteDbHelper.GetFieldsAsync(connection, tableName, transaction, cancellationToken).ConfigureAwait(false))
                .FirstOrDefault(f => f.IsPrimary);
            var key = primary == null ? null : values.Keys.FirstOrDefault(k => k.Equals(primary.Name, StringComparison.OrdinalIgnoreCase));
            if (key != null) return values[key];
            command.CommandText = "SELECT last_insert_rowid();";
            return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        }

        public static async Task<int> UpdateAsync(this IDbConnection connection, string tableName, object entity, object where = null,
            IDbTransaction transaction = null, ITrace trace = null, CancellationToken cancellationToken = default)
        {
            using var command = CreateCommand(connection, transaction);
            var sets = ToPairs(entity).Select(kv => $"{Quote(kv.Key)} = {AddParameter(command, kv.Value)}").ToList();
            command.CommandText = $"UPDATE {Quote(tableName)} SET {string.Join(", ", sets)}{WhereClause(where, command)};";
            return await ExecuteAsync("Update", command, trace, c => c.ExecuteNonQueryAsync(cancellationToken)).ConfigureAwait(false);
        }

        public static Task<IEnumerable<dynamic>> QueryAsync(this IDbConnection connection, string tableName, object where = null,
            IEnumerable<Field> fields = null, IEnumerable<OrderField> orderBy = null,
            IDbTransaction transaction = null, ITrace trace = null, CancellationToken cancellationToken = default)
        {
            return SelectAsync("Query", connection, tableName, where, fields, orderBy, null, transaction, trace, cancellationToken);
        }

        /// <summary>Gives the rows of one page (page numbers start at 0).</summary>
        public static Task<IEnumerable<dynamic>> BatchQueryAsync(this IDbConnection connection, string tableName, int page, int rowsPerBatch,
            IEnumerable<OrderField> orderBy, object where = null, IEnumerable<Field> fields = null,
            IDbTransaction transaction = null, ITrace trace = null, CancellationToken cancellationToken = default)
        {
            return SelectAsync("BatchQuery", connection, tableName, where, fields, orderBy, $" LIMIT {rowsPerBatch} OFFSET {page * rowsPerBatch}",
                transaction, trace, cancellationToken);
        }

        public static async Task<long> CountAsync(this IDbConnection connection, string tableName, object where = null,
            IDbTransaction transaction = null, ITrace trace = null, CancellationToken cancellationToken = default)
        {
            using var command = CreateCommand(connection, transaction);
            command.CommandText = $"SELECT COUNT(*) FROM {Quote(tableName)}{WhereClause(where, command)};";
            return Convert.ToInt64(await ExecuteAsync("Count", command, trace, c => c.ExecuteScalarAsync(cancellationToken)).ConfigureAwait(false));
        }

        private static async Task<IEnumerable<dynamic>> SelectAsync(string key, IDbConnection connection, string tableName, object where,
            IEnumerable<Field> fields, IEnumerable<OrderField> orderBy, string limit, IDbTransaction transaction, ITrace trace,
            CancellationToken cancellationToken)
        {
            using var command = CreateCommand(connection, transaction);
            var columns = fields?.Any() == true ? string.Join(", ", fields.Select(f => Quote(f.Name))) : "*";
            var orders = orderBy?.Any() == true
                ? " ORDER BY " + string.Join(", ", orderBy.Select(o => Quote(o.Name) + (o.Order == Order.Descending ? " DESC" : " ASC")))
                : string.Empty;
            command.CommandText = $"SELECT {columns} FROM {Quote(tableName)}{WhereClause(where, command)}{orders}{limit};";
            return await ExecuteAsync(key, command, trace, async c =>
            {
                var rows = new List<dynamic>();
                using var reader = await c.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    IDictionary<string, object> row = new ExpandoObject();
                    for (var i = 0; i < reader.FieldCount; i++)
                    {
                        row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    }
                    rows.Add(row);
                }
                return rows;
            }).ConfigureAwait(false);
        }

        private static async Task<T> ExecuteAsync<T>(string key, DbCommand command, ITrace trace, Func<DbCommand, Task<T>> execute)
        {
            trace?.BeforeExecution(new TraceLog(key, command.CommandText));
            var watch = Stopwatch.StartNew();
            var result = await execute(command).ConfigureAwait(false);
            trace?.AfterExecution(new TraceLog(key, command.CommandText, watch.Elapsed));
            return result;
        }

        private static DbCommand CreateCommand(IDbConnection connection, IDbTransaction transaction)
        {
            if (connection.State != ConnectionState.Open) connection.Open();
            var command = (DbCommand)connection.CreateCommand();
            command.Transaction = (DbTransaction)transaction;
            return command;
        }

        private static IDictionary<string, object> ToPairs(object entity)
        {
            return entity as IDictionary<string, object>
                ?? entity.GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(entity));
        }

        private static string WhereClause(object where, DbCommand command)
        {
            var group = where switch
            {
                null => null,
                QueryGroup queryGroup => queryGroup,
                QueryField queryField => new QueryGroup(queryField),
                _ => new QueryGroup(ToPairs(where).Select(kv => new QueryField(kv.Key, Operation.Equal, kv.Value)))
            };
            return group == null ? string.Empty : " WHERE " + Condition(group, command);
        }

        private static string Condition(QueryGroup group, DbCommand command)
        {
            var parts = group.QueryFields.Select(f => Condition(f, command))
                .Concat(group.QueryGroups.Select(g => Condition(g, command))).ToList();
            var text = parts.Count == 0
                ? "1 = 1"
                : "(" + string.Join(group.Conjunction == Conjunction.Or ? " OR " : " AND ", parts) + ")";
            return group.IsNot ? $"NOT {text}" : text;
        }

        private static string Condition(QueryField field, DbCommand command)
        {
            var column = Quote(field.Name);
            switch (field.Operation)
            {
                case Operation.In:
                case Operation.NotIn:
                    var list = ((IEnumerable)field.Value).Cast<object>().Select(v => AddParameter(command, v));
                    return $"{column} {(field.Operation == Operation.NotIn ? "NOT IN" : "IN")} ({string.Join(", ", list)})";
                case Operation.Between:
                case Operation.NotBetween:
                    var range = ((IEnumerable)field.Value).Cast<object>().ToArray();
                    return $"{column} {(field.Operation == Operation.NotBetween ? "NOT BETWEEN" : "BETWEEN")} {AddParameter(command, range[0])} AND {AddParameter(command, range[1])}";
            }
            if (field.Value == null && field.Operation is Operation.Equal or Operation.NotEqual)
            {
                return $"{column} IS {(field.Operation == Operation.NotEqual ? "NOT " : "")}NULL";
            }
            var operation = field.Operation switch
            {
                Operation.Equal => "=",
                Operation.NotEqual => "<>",
                Operation.LessThan => "<",
                Operation.GreaterThan => ">",
                Operation.LessThanOrEqual => "<=",
                Operation.GreaterThanOrEqual => ">=",
                Operation.Like => "LIKE",
                _ => "NOT LIKE"
            };
            return $"{column} {operation} {AddParameter(command, field.Value)}";
        }

        private static string AddParameter(DbCommand command, object value)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = $"@p{command.Parameters.Count}";
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
            return parameter.ParameterName;
        }

        internal static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

        private class SqLiteHelper : IDbHelper
        {
            public async Task<IEnumerable<DbField>> GetFieldsAsync(IDbConnection connection, string tableName,
                IDbTransaction transaction = null, CancellationToken cancellationToken = default)
            {
                using var command = CreateCommand(connection, transaction);
                command.CommandText = $"PRAGMA table_info({Quote(tableName)});";
                var fields = new List<DbField>();
                using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    var type = reader.GetString(reader.GetOrdinal("type")).ToUpperInvariant();
                    fields.Add(new DbField(reader.GetString(reader.GetOrdinal("name")), reader.GetInt64(reader.GetOrdinal("pk")) > 0, ToClrType(type)));
                }
                return fields;
            }

            private static Type ToClrType(string type)
            {
                if (type.Contains("BOOL")) return typeof(bool);
                if (type.Contains("INT")) return typeof(long);
                if (type.Contains("DATE") || type.Contains("TIME")) return typeof(DateTime);
                if (type.Contains("DEC") || type.Contains("NUM")) return typeof(decimal);
                if (type.Contains("REAL") || type.Contains("FLOA") || type.Contains("DOUB")) return typeof(double);
                return type.Contains("BLOB") ? typeof(byte[]) : typeof(string);
            }
        }
    }
}
