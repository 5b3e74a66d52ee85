/*
 * Exercises ConnectionManager's static API against PostgreSQL through ODBC. It covers provider
 * detection from connection-string shape, the naming and quoting helpers after an ODBC connection
 * opens, named-parameter binding, transaction participation, and errors reported instead of
 * thrown. Tables get random names and are dropped in finally blocks on the same connection.
 * GetProvider is read right after CreateConnection and is expected to report ODBC, so the helper
 * results checked next are those for that provider.
 */
using System.Collections;
using System.Data;
using PririDex.Common.Enum;
using PririDex.Server.WebApi.Communication;
using static PririDex.Server.Tests.TestDatabase;

namespace PririDex.Server.Tests;

/// <summary>
/// ConnectionManager against the local PostgreSQL through the ODBC provider (.ci/run starts it;
/// PRIRIX_TEST_ODBC overrides the connection string).
/// </summary>
public class ConnectionManagerTests
{
    /// <summary>
    /// Driver= and DSN= mean ODBC, and Provider= means OLE DB. User Id with a host:port/service
    /// Data Source means Oracle, while Server= or Data Source with Initial Catalog means SQL
    /// Server.
    /// </summary>
    [Theory]
    [InlineData("Driver={PostgreSQL Unicode};Server=127.0.0.1;Database=x", Provider.ODBC)]
    [InlineData("DSN=pririx", Provider.ODBC)]
    [InlineData("Provider=SQLOLEDB;Data Source=srv;Initial Catalog=db", Provider.OLEDB)]
    [InlineData("User Id=u;Password=p;Data Source=dbhost:1521/ORCL", Provider.ORACLE)]
    [InlineData("Server=srv;Database=db;Integrated Security=true", Provider.SQLSERVER)]
    [InlineData("Data Source=srv\\inst;Initial Catalog=db;User ID=u;Password=p", Provider.SQLSERVER)]
    public void DetectProvider_FollowsConnectionString(string connectionString, Provider expected)
    {
        Assert.Equal(expected, ConnectionManager.DetectProvider(connectionString));
    }

    [Fact]
    public void OdbcConnection_SetsProviderNamingAndQuoting()
    {
        using IDbConnection connection = ConnectionManager.CreateConnection(Odbc);

        Assert.Equal(ConnectionState.Open, connection.State);
        Assert.Equal(Provider.ODBC, ConnectionManager.GetProvider());
        // ODBC parameter names are expected as @P plus the index. Quoting doubles each embedded
        // double quote and wraps the whole name, so GO "X" becomes "GO ""X""".
        Assert.Equal("@P3", ConnectionManager.ParameterName(3));
        Assert.Equal("\"GO \"\"X\"\"\"", ConnectionManager.QuoteIdentifier("GO \"X\""));
        // The two-argument CreateParameter is expected to yield an OdbcParameter once the provider
        // is ODBC.
        Assert.IsType<System.Data.Odbc.OdbcParameter>(ConnectionManager.CreateParameter("@1", 5));
    }

    [Fact]
    public async Task ExecuteAndRead_BindNamedParametersByPositionOnOdbc()
    {
        string table = "cm_test_" + Guid.NewGuid().ToString("N")[..8];
        using IDbConnection connection = ConnectionManager.CreateConnection(Odbc);
        Provider provider = ConnectionManager.GetProvider();
        ConnectionManager.ExecuteCommand(connection, provider, "CREATE TABLE " + ConnectionManager.QuoteIdentifier(table) + " (\"OBJECT_ID\" int, \"NAME\" varchar(40), \"NOTE\" varchar(40))", false, false);
        try
        {
            // Markers in another order than the parameters, one used twice, one inside a literal.
            string insert = "INSERT INTO \"" + table + "\" (\"NOTE\", \"OBJECT_ID\", \"NAME\") VALUES ('@2 stays', @1, @2 || '-' || @2)";
            var parameters = new ArrayList
            {
                ConnectionManager.CreateParameter("@1", DbType.Int32, 10, ParameterDirection.Input, "OBJECT_ID", 7),
                ConnectionManager.CreateParameter("@2", DbType.String, 3, ParameterDirection.Input, "NAME", "abc"),
            };
            // One row affected is expected. The read-back below shows @1 and @2 bound by name
            // despite their order and the double use of @2, while the literal keeps its text.
            Assert.Equal(1, ConnectionManager.ExecuteCommand(connection, Provider.SQLSERVER, insert, true, false, parameters));
            // The async overload works from the connection string and adds a second row whose NAME
            // and NOTE stay null.
            await ConnectionManager.ExecuteCommandAsync(Odbc, "INSERT INTO \"" + table + "\" (\"OBJECT_ID\") VALUES (@id)", new ArrayList { ConnectionManager.CreateParameter("@id", 8) });

            string select = "SELECT \"OBJECT_ID\", \"NAME\", \"NOTE\" FROM \"" + table + "\" WHERE \"OBJECT_ID\" >= " + ConnectionManager.ParameterName(1) + " ORDER BY \"OBJECT_ID\"";
            // With threshold 7, both rows (7 and 8) come back as Hashtables keyed by column name,
            // and the second row's NAME is DBNull rather than null.
            ArrayList rows = ConnectionManager.ReadCollection(connection, provider, select, new ArrayList { ConnectionManager.CreateParameter(ConnectionManager.ParameterName(1), 7) });
            Assert.Equal(2, rows.Count);
            var first = (Hashtable)rows[0]!;
            Assert.Equal(7, Convert.ToInt32(first["OBJECT_ID"]));
            Assert.Equal("abc-abc", first["NAME"]);
            Assert.Equal("@2 stays", first["NOTE"]);
            Assert.Equal(DBNull.Value, ((Hashtable)rows[1]!)["NAME"]);

            var result = await ConnectionManager.ReadDictionaryAsync(Odbc, select, [ConnectionManager.CreateParameter(ConnectionManager.ParameterName(1), 8)]);
            Assert.Null(result.Exception);
            // Column names are upper-cased before comparing, so the check does not depend on the
            // case the driver reports; threshold 8 leaves only the second row.
            Assert.Equal(["OBJECT_ID", "NAME", "NOTE"], result.Columns!.Select(c => c.Name.ToUpperInvariant()));
            Assert.Single(result.Data!);

            ArrayList names = new(), types = new();
            Exception? error = null;
            var json = ConnectionManager.ReadJson(connection, provider, select, new ArrayList { ConnectionManager.CreateParameter(ConnectionManager.ParameterName(1), 8) }, ref names, ref types, ref error);
            Assert.Null(error);
            // ReadJson writes DBNull as JSON null and fills the ref lists with column names and
            // .NET types, the int column mapping to typeof(int).
            Assert.Equal("[{\"OBJECT_ID\":8,\"NAME\":null,\"NOTE\":null}]", json.ToString());
            Assert.Equal(typeof(int), types[0]);
        }
        finally
        {
            ConnectionManager.ExecuteCommand(connection, provider, "DROP TABLE \"" + table + "\"", false, false);
        }
    }

    [Fact]
    public void CommandsTakePartInTheConnectionsTransaction()
    {
        string table = "cm_tx_" + Guid.NewGuid().ToString("N")[..8];
        using IDbConnection connection = ConnectionManager.CreateConnection(Odbc);
        ConnectionManager.ExecuteCommand(connection, Provider.ODBC, "CREATE TABLE \"" + table + "\" (\"ID\" int)", false, false);
        try
        {
            // The command comes from CreateCommand without being handed the transaction; the
            // rollback leaving the table empty shows it still joins the open transaction.
            using (IDbTransaction transaction = connection.BeginTransaction())
            {
                using IDbCommand command = ConnectionManager.CreateCommand(connection, 30);
                command.CommandText = "INSERT INTO \"" + table + "\" VALUES (1)";
                command.ExecuteNonQuery();
                transaction.Rollback();
            }
            Assert.Empty(ConnectionManager.ReadCollection(connection, Provider.ODBC, "SELECT * FROM \"" + table + "\""));
        }
        finally
        {
            ConnectionManager.ExecuteCommand(connection, Provider.ODBC, "DROP TABLE \"" + table + "\"", false, false);
        }
    }

    [Fact]
    public void FailedQueries_AreReportedNotThrown()
    {
        // A missing table yields the exception inside the result with Data null instead of
        // throwing. The ReadCollection overload with ref arguments reports it through error and
        // returns an empty list.
        var result = ConnectionManager.ReadDictionary(Odbc, "SELECT * FROM \"no_such_table_x\"");
        Assert.NotNull(result.Exception);
        Assert.Null(result.Data);

        using IDbConnection connection = ConnectionManager.CreateConnection(Odbc);
        ArrayList names = new(), types = new();
        Exception? error = null;
        var rows = ConnectionManager.ReadCollection(connection, Provider.ODBC, "SELECT * FROM \"no_such_table_x\"", new ArrayList(), ref names, ref types, ref error);
        Assert.NotNull(error);
        Assert.Empty(rows);
    }
}
