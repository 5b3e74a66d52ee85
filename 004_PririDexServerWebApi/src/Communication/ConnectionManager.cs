using System.Collections;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using Oracle.ManagedDataAccess.Client;
using PririDex.Common.Database;
using PririDex.Common.Enum;

namespace PririDex.Server.WebApi.Communication
{
    /// <summary>
    /// Opens database connections for the configured connection string and runs SQL on them for
    /// the providers of <see cref="Provider"/>: SQL Server (Microsoft.Data.SqlClient), ODBC,
    /// OLE DB and Oracle (managed driver). The provider follows the connection string, so
    /// parameters, markers and identifier quoting match the database that is connected.
    /// </summary>
    public static partial class ConnectionManager
    {
        private const int DefaultCommandTimeoutSeconds = 30;

        /// <summary>Provider of the connection string last opened; SQL Server until then.</summary>
        private static volatile Provider s_provider = Provider.SQLSERVER;

        private static readonly Regex s_markerPattern = new(@"[@:][A-Za-z_0-9]+", RegexOptions.Compiled);

        #region Provider and naming rules

        /// <summary>The provider of the database the server is connected to.</summary>
        public static Provider GetProvider() => s_provider;

        /// <summary>
        /// Works out the provider from the connection string: ODBC strings name a Driver or DSN,
        /// OLE DB strings a Provider, Oracle strings a TNS descriptor or an EZConnect data source
        /// (host:port/service) without a catalog; everything else is SQL Server.
        /// </summary>
        public static Provider DetectProvider(string connectionString)
        {
            var builder = new DbConnectionStringBuilder();
            try { builder.ConnectionString = connectionString; }
            catch (ArgumentException) { return Provider.SQLSERVER; }

            if (builder.ContainsKey("Driver") || builder.ContainsKey("DSN") || builder.ContainsKey("FileDSN"))
                return Provider.ODBC;
            if (builder.ContainsKey("Provider"))
                return Provider.OLEDB;
            string dataSource = builder.TryGetValue("Data Source", out object? ds) ? Convert.ToString(ds) ?? "" : "";
            bool hasCatalog = builder.ContainsKey("Initial Catalog") || builder.ContainsKey("Database");
            if (!hasCatalog && (dataSource.Contains("(DESCRIPTION", StringComparison.OrdinalIgnoreCase) || dataSource.Contains('/')))
                return Provider.ORACLE;
            return Provider.SQLSERVER;
        }

        /// <summary>Name of the i-th positional parameter: "@P1" and so on, ":P1" for Oracle.</summary>
        public static string ParameterName(int index)
            => (s_provider == Provider.ORACLE ? ":P" : "@P") + index.ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Quotes a table, view or column name for the connected database: brackets on SQL Server,
        /// double quotes elsewhere; the closing quote inside the name is doubled.
        /// </summary>
        public static string QuoteIdentifier(string name)
        {
            name ??= string.Empty;
            return s_provider == Provider.SQLSERVER
                ? "[" + name.Replace("]", "]]", StringComparison.Ordinal) + "]"
                : "\"" + name.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
        }

        /// <summary>
        /// True when the name is one of the temporary views the server generates for the token's
        /// server session: "ZTMP_&lt;server token&gt;_" followed by letters, digits and underscores only,
        /// so it can be put into SQL as it stands.
        /// </summary>
        public static bool IsGeneratedViewName(string? viewName, string? serverToken)
        {
            if (string.IsNullOrWhiteSpace(viewName) || string.IsNullOrWhiteSpace(serverToken))
                return false;
            string prefix = ("ZTMP_" + serverToken + "_").ToUpperInvariant();
            if (!viewName.StartsWith(prefix, StringComparison.Ordinal) || viewName.Length == prefix.Length)
                return false;
            foreach (char c in viewName)
            {
                if (!(char.IsAsciiLetterOrDigit(c) || c == '_'))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// SQL Server connection strings that leave Encrypt unset get Encrypt=Optional, the
        /// behaviour of the older drivers (encrypted only when the server asks for it), so all
        /// connections of the server follow one rule. Other strings are returned unchanged.
        /// </summary>
        public static string ApplyEncryptPolicy(string connectionString)
        {
            if (string.IsNullOrWhiteSpace(connectionString) || DetectProvider(connectionString) != Provider.SQLSERVER)
                return connectionString;
            var builder = new SqlConnectionStringBuilder(connectionString);
            if (!connectionString.Contains("Encrypt", StringComparison.OrdinalIgnoreCase))
                builder.Encrypt = SqlConnectionEncryptOption.Optional;
            return builder.ConnectionString;
        }

        #endregion

        #region Connections, commands and parameters

        /// <summary>Database and server (data source) the connection string connects to.</summary>
        public static DbInfo GetDbInfo(string connectionString)
        {
            using IDbConnection connection = CreateConnection(connectionString);
            return new DbInfo { Database = connection.Database, DataSource = ((DbConnection)connection).DataSource };
        }

        /// <summary>Opens a connection for the connection string; its provider becomes the current one.</summary>
        public static IDbConnection CreateConnection(string connectionString)
        {
            Provider provider = DetectProvider(connectionString);
            DbConnection inner = provider switch
            {
                Provider.ODBC => new OdbcConnection(connectionString),
                Provider.OLEDB => new OleDbConnection(connectionString),
                Provider.ORACLE => new OracleConnection(connectionString),
                _ => new SqlConnection(ApplyEncryptPolicy(connectionString)),
            };
            s_provider = provider;
            var connection = new ManagedConnection(inner, provider);
            try
            {
                connection.Open();
            }
            catch
            {
                connection.Dispose();
                throw;
            }
            return connection;
        }

        /// <summary>A command on the connection, in its open transaction, with the given timeout.</summary>
        public static IDbCommand CreateCommand(IDbConnection connection, int commandTimeoutSeconds)
        {
            IDbCommand command = connection.CreateCommand();
            command.CommandTimeout = commandTimeoutSeconds;
            return command;
        }

        /// <summary>A command on the transaction's connection that takes part in the transaction.</summary>
        public static IDbCommand CreateCommand(this IDbTransaction transaction)
        {
            IDbCommand command = CreateCommand(transaction.Connection ?? throw new InvalidOperationException("The transaction has ended."), DefaultCommandTimeoutSeconds);
            command.Transaction = transaction;
            return command;
        }

        /// <summary>A command for the SQL text on the connection, with the provider's marker rules applied when parameters are added through it.</summary>
        public static IDbCommand CreateCommandObject(IDbConnection connection, Provider provider, string sql)
        {
            IDbCommand command = CreateCommand(connection, DefaultCommandTimeoutSeconds);
            command.CommandText = sql;
            if (command is OracleCommand oracleCommand)
                oracleCommand.BindByName = true;
            return command;
        }

        /// <summary>A parameter of the current provider, sized and bound to its source column.</summary>
        public static DbParameter CreateParameter(string name, DbType type, int size, ParameterDirection direction, string sourceColumn, object? value)
        {
            DbParameter parameter = NewParameter(s_provider);
            parameter.ParameterName = name;
            parameter.DbType = type;
            if (size > 0)
                parameter.Size = size;
            parameter.Direction = direction;
            parameter.SourceColumn = sourceColumn ?? string.Empty;
            parameter.Value = value ?? DBNull.Value;
            return parameter;
        }

        /// <summary>A parameter of the current provider whose type follows the value.</summary>
        public static DbParameter CreateParameter(string name, object? value)
        {
            DbParameter parameter = NewParameter(s_provider);
            parameter.ParameterName = name;
            parameter.Value = value ?? DBNull.Value;
            return parameter;
        }

        private static DbParameter NewParameter(Provider provider) => provider switch
        {
            Provider.ODBC => new OdbcParameter(),
            Provider.OLEDB => new OleDbParameter(),
            Provider.ORACLE => new OracleParameter(),
            _ => new SqlParameter(),
        };

        /// <summary>
        /// Puts the SQL and the parameters on the command the way the connected provider takes them.
        /// SQL Server binds by name. Oracle binds by name with ':' markers, so '@name' markers of
        /// given parameters become ':name'. ODBC and OLE DB bind by position with '?', so every
        /// marker naming a given parameter becomes '?' and a copy of the parameter is bound in
        /// the order of the markers (a parameter used twice is bound twice).
        /// </summary>
        internal static void Prepare(IDbCommand command, Provider provider, string sql, IEnumerable? parameters)
        {
            var byName = new Dictionary<string, IDataParameter>(StringComparer.OrdinalIgnoreCase);
            var ordered = new List<IDataParameter>();
            if (parameters != null)
            {
                foreach (object? item in parameters)
                {
                    if (item is IDataParameter p)
                    {
                        ordered.Add(p);
                        byName.TryAdd(Bare(p.ParameterName), p);
                    }
                }
            }

            if (provider is Provider.ODBC or Provider.OLEDB)
            {
                var bound = new List<IDataParameter>();
                command.CommandText = ReplaceMarkers(sql, byName, p => { bound.Add(p); return "?"; });
                foreach (IDataParameter p in bound)
                    command.Parameters.Add(Copy(command, p, "?"));
                return;
            }

            if (provider == Provider.ORACLE)
            {
                command.CommandText = ReplaceMarkers(sql, byName, p => ":" + Bare(p.ParameterName));
                if (command is OracleCommand oracleCommand)
                    oracleCommand.BindByName = true;
                foreach (IDataParameter p in byName.Values)
                    command.Parameters.Add(Copy(command, p, Bare(p.ParameterName)));
                return;
            }

            command.CommandText = sql;
            foreach (IDataParameter p in ordered)
                command.Parameters.Add(Copy(command, p, "@" + Bare(p.ParameterName)));
        }

        private static string Bare(string name) => name.TrimStart('@', ':', '?');

        /// <summary>Replaces the markers of known parameters outside string literals and quoted names.</summary>
        private static string ReplaceMarkers(string sql, Dictionary<string, IDataParameter> byName, Func<IDataParameter, string> replacement)
        {
            var result = new StringBuilder(sql.Length);
            int i = 0;
            while (i < sql.Length)
            {
                char c = sql[i];
                if (c is '\'' or '"' or '[')
                {
                    char close = c == '[' ? ']' : c;
                    int end = i + 1;
                    while (end < sql.Length)
                    {
                        if (sql[end] == close)
                        {
                            // A doubled quote inside the literal is an escaped quote.
                            if (end + 1 < sql.Length && sql[end + 1] == close) { end += 2; continue; }
                            break;
                        }
                        end++;
                    }
                    end = Math.Min(end, sql.Length - 1);
                    result.Append(sql, i, end - i + 1);
                    i = end + 1;
                    continue;
                }
                if (c is '@' or ':')
                {
                    Match match = s_markerPattern.Match(sql, i);
                    bool markerStart = match.Success && match.Index == i && (i == 0 || (sql[i - 1] != ':' && sql[i - 1] != '@'));
                    if (markerStart && byName.TryGetValue(match.Value.Substring(1), out IDataParameter? parameter))
                    {
                        result.Append(replacement(parameter));
                        i += match.Length;
                        continue;
                    }
                }
                result.Append(c);
                i++;
            }
            return result.ToString();
        }

        /// <summary>A parameter of the command's own provider carrying the given one's settings.</summary>
        private static IDataParameter Copy(IDbCommand command, IDataParameter source, string name)
        {
            IDbDataParameter target = command.CreateParameter();
            target.ParameterName = name;
            target.DbType = source.DbType;
            target.Direction = source.Direction;
            target.SourceColumn = source.SourceColumn;
            target.Value = source.Value ?? DBNull.Value;
            if (source is IDbDataParameter sized && sized.Size > 0)
                target.Size = sized.Size;
            return target;
        }

        #endregion

        #region Reading

        /// <summary>Reads all rows as Hashtables keyed by column name; a failure throws.</summary>
        public static ArrayList ReadCollection(IDbConnection connection, Provider provider, string sql, IEnumerable? parameters = null)
        {
            var columnNames = new ArrayList();
            var columnTypes = new ArrayList();
            return ReadRows(connection, provider, sql, parameters, columnNames, columnTypes);
        }

        /// <summary>
        /// Reads all rows as Hashtables keyed by column name and fills the column names and .NET
        /// types in reader order. A failure is reported through <paramref name="exception"/> with
        /// the rows read so far, instead of being thrown.
        /// </summary>
        public static ArrayList ReadCollection(IDbConnection connection, Provider provider, string sql, ArrayList parameters, ref ArrayList columnNames, ref ArrayList columnTypes, ref Exception? exception)
        {
            columnNames ??= new ArrayList();
            columnTypes ??= new ArrayList();
            var rows = new ArrayList();
            try
            {
                rows = ReadRows(connection, provider, sql, parameters, columnNames, columnTypes, rows);
            }
            catch (Exception error)
            {
                exception = error;
            }
            return rows;
        }

        private static ArrayList ReadRows(IDbConnection connection, Provider provider, string sql, IEnumerable? parameters, ArrayList columnNames, ArrayList columnTypes, ArrayList? rows = null)
        {
            rows ??= new ArrayList();
            using IDbCommand command = CreateCommand(connection, DefaultCommandTimeoutSeconds);
            Prepare(command, EffectiveProvider(connection, provider), sql, parameters);
            using IDataReader reader = command.ExecuteReader();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                columnNames.Add(reader.GetName(i));
                columnTypes.Add(reader.GetFieldType(i));
            }
            while (reader.Read())
            {
                var row = new Hashtable(reader.FieldCount, StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < reader.FieldCount; i++)
                    row[reader.GetName(i)] = reader.GetValue(i);
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>Reads the rows on a new connection; a failure is returned in <see cref="DataResult.Exception"/>.</summary>
        public static DataResult ReadDictionary(string? connectionString, string sql, List<IDataParameter>? parameters = null)
        {
            var result = new DataResult();
            try
            {
                using IDbConnection connection = CreateConnection(connectionString ?? string.Empty);
                using IDbCommand command = CreateCommand(connection, DefaultCommandTimeoutSeconds);
                Prepare(command, EffectiveProvider(connection, s_provider), sql, parameters);
                using IDataReader reader = command.ExecuteReader();
                FillResult(reader, result);
            }
            catch (Exception error)
            {
                result.Data = null;
                result.Exception = error;
            }
            return result;
        }

        /// <summary>Reads the rows on a new connection; a failure is returned in <see cref="DataResult.Exception"/>.</summary>
        public static async Task<DataResult> ReadDictionaryAsync(string? connectionString, string sql, List<IDataParameter>? parameters = null, int? commandTimeoutSeconds = null, CancellationToken cancellationToken = default)
        {
            var result = new DataResult();
            try
            {
                using IDbConnection connection = CreateConnection(connectionString ?? string.Empty);
                using var command = (DbCommand)CreateCommand(connection, commandTimeoutSeconds ?? DefaultCommandTimeoutSeconds);
                Prepare(command, EffectiveProvider(connection, s_provider), sql, parameters);
                await using DbDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                result.Columns = ReadColumns(reader);
                result.Data = new List<Dictionary<string, object>>();
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    result.Data.Add(ReadRow(reader));
            }
            catch (Exception error)
            {
                result.Data = null;
                result.Exception = error;
            }
            return result;
        }

        private static void FillResult(IDataReader reader, DataResult result)
        {
            result.Columns = ReadColumns(reader);
            result.Data = new List<Dictionary<string, object>>();
            while (reader.Read())
                result.Data.Add(ReadRow(reader));
        }

        private static List<Column> ReadColumns(IDataReader reader)
        {
            var columns = new List<Column>(reader.FieldCount);
            for (int i = 0; i < reader.FieldCount; i++)
                columns.Add(new Column { Name = reader.GetName(i), ColType = reader.GetFieldType(i) });
            return columns;
        }

        private static Dictionary<string, object> ReadRow(IDataReader reader)
        {
            var row = new Dictionary<string, object>(reader.FieldCount, StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < reader.FieldCount; i++)
                row[reader.GetName(i)] = reader.GetValue(i);
            return row;
        }

        /// <summary>
        /// Reads the rows as a JSON array of objects keyed by column name (NULL as null, binary as
        /// Base64) and fills the column names and types. A failure is set in
        /// <paramref name="exception"/> and thrown on.
        /// </summary>
        public static StringBuilder ReadJson(IDbConnection connection, Provider provider, string sql, ArrayList parameters, ref ArrayList columnNames, ref ArrayList columnTypes, ref Exception? exception)
        {
            columnNames ??= new ArrayList();
            columnTypes ??= new ArrayList();
            try
            {
                using IDbCommand command = CreateCommand(connection, DefaultCommandTimeoutSeconds);
                Prepare(command, EffectiveProvider(connection, provider), sql, parameters);
                using IDataReader reader = command.ExecuteReader();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    columnNames.Add(reader.GetName(i));
                    columnTypes.Add(reader.GetFieldType(i));
                }
                using var stream = new MemoryStream();
                using (var writer = new Utf8JsonWriter(stream))
                {
                    writer.WriteStartArray();
                    while (reader.Read())
                    {
                        writer.WriteStartObject();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            writer.WritePropertyName(reader.GetName(i));
                            object value = reader.GetValue(i);
                            if (value is DBNull)
                                writer.WriteNullValue();
                            else
                                JsonSerializer.Serialize(writer, value, value.GetType());
                        }
                        writer.WriteEndObject();
                    }
                    writer.WriteEndArray();
                }
                return new StringBuilder(Encoding.UTF8.GetString(stream.ToArray()));
            }
            catch (Exception error)
            {
                exception = error;
                throw;
            }
        }

        #endregion

        #region Executing

        /// <summary>
        /// Runs a statement on the connection and returns the rows affected. With
        /// <paramref name="useTransaction"/> it runs in a transaction of its own unless the
        /// connection already has one open; <paramref name="storedProcedure"/> runs the text as
        /// the name of a stored procedure.
        /// </summary>
        public static int ExecuteCommand(IDbConnection connection, Provider provider, string sql, bool useTransaction, bool storedProcedure, IEnumerable? parameters = null)
        {
            IDbTransaction? ownTransaction = null;
            if (useTransaction && connection is ManagedConnection { HasOpenTransaction: false })
                ownTransaction = connection.BeginTransaction();
            try
            {
                using IDbCommand command = CreateCommand(connection, DefaultCommandTimeoutSeconds);
                Prepare(command, EffectiveProvider(connection, provider), sql, parameters);
                if (storedProcedure)
                    command.CommandType = CommandType.StoredProcedure;
                int affected = command.ExecuteNonQuery();
                ownTransaction?.Commit();
                return affected;
            }
            catch
            {
                ownTransaction?.Rollback();
                throw;
            }
            finally
            {
                ownTransaction?.Dispose();
            }
        }

        /// <summary>Runs a statement on a new connection and returns the rows affected.</summary>
        public static async Task<int> ExecuteCommandAsync(string? connectionString, string sql, IEnumerable? parameters = null)
        {
            using IDbConnection connection = CreateConnection(connectionString ?? string.Empty);
            using var command = (DbCommand)CreateCommand(connection, DefaultCommandTimeoutSeconds);
            Prepare(command, EffectiveProvider(connection, s_provider), sql, parameters);
            return await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Creates or replaces the view with the given SELECT: CREATE OR ALTER VIEW on SQL Server,
        /// CREATE OR REPLACE VIEW elsewhere.
        /// </summary>
        public static async Task CreateViewAsync(string? connectionString, string viewName, string selectSql)
        {
            using IDbConnection connection = CreateConnection(connectionString ?? string.Empty);
            Provider provider = EffectiveProvider(connection, s_provider);
            string verb = provider == Provider.SQLSERVER ? "CREATE OR ALTER VIEW " : "CREATE OR REPLACE VIEW ";
            using var command = (DbCommand)CreateCommand(connection, DefaultCommandTimeoutSeconds);
            command.CommandText = verb + QuoteIdentifier(viewName) + " AS " + selectSql;
            await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        #endregion

        /// <summary>
        /// The provider of the connection object itself; callers sometimes name SQL Server for any
        /// connection, and the connection's own driver decides how SQL and parameters are bound.
        /// </summary>
        private static Provider EffectiveProvider(IDbConnection connection, Provider named) => connection switch
        {
            ManagedConnection managed => managed.Provider,
            OdbcConnection => Provider.ODBC,
            OleDbConnection => Provider.OLEDB,
            OracleConnection => Provider.ORACLE,
            SqlConnection => Provider.SQLSERVER,
            _ => named,
        };

        /// <summary>
        /// The connection handed out by <see cref="CreateConnection"/>: the provider's connection,
        /// remembering the transaction begun on it so that every command created on the connection
        /// takes part in it, as the providers require.
        /// </summary>
        private sealed class ManagedConnection : DbConnection
        {
            private readonly DbConnection _inner;
            private DbTransaction? _transaction;

            public ManagedConnection(DbConnection inner, Provider provider)
            {
                _inner = inner;
                Provider = provider;
            }

            public Provider Provider { get; }

            public bool HasOpenTransaction => _transaction?.Connection != null;

            [System.Diagnostics.CodeAnalysis.AllowNull]
            public override string ConnectionString
            {
                get => _inner.ConnectionString;
                set => _inner.ConnectionString = value;
            }

            public override string Database => _inner.Database;
            public override string DataSource => _inner.DataSource;
            public override string ServerVersion => _inner.ServerVersion;
            public override ConnectionState State => _inner.State;
            public override int ConnectionTimeout => _inner.ConnectionTimeout;

            public override void ChangeDatabase(string databaseName) => _inner.ChangeDatabase(databaseName);
            public override void Open() => _inner.Open();
            public override Task OpenAsync(CancellationToken cancellationToken) => _inner.OpenAsync(cancellationToken);
            public override void Close() => _inner.Close();

            protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
            {
                _transaction = _inner.BeginTransaction(isolationLevel);
                return _transaction;
            }

            protected override DbCommand CreateDbCommand()
            {
                DbCommand command = _inner.CreateCommand();
                if (HasOpenTransaction)
                    command.Transaction = _transaction;
                return command;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                    _inner.Dispose();
                base.Dispose(disposing);
            }
        }
    }
}
