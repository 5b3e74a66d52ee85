using PririDex.Server.WebApi.Communication;

namespace PririDex.Server.Tests;

/// <summary>
/// The tests' database (PostgreSQL through ODBC; PRIRIX_TEST_ODBC overrides the connection string) and the
/// server's project folder with its shipped schema.
/// </summary>
internal static class TestDatabase
{
    internal static readonly string Odbc = Environment.GetEnvironmentVariable("PRIRIX_TEST_ODBC")
        ?? "Driver={PostgreSQL Unicode};Server=127.0.0.1;Port=5432;Database=pririx;Uid=pririx;Pwd=pririx;";

    internal static readonly string ServerFolder = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../004_PririDexServerWebApi"));

    /// <summary>
    /// Creates the PostgreSQL schema <paramref name="schema"/> holding 004's Database/schema.sql and returns the
    /// connection string that works in it.
    /// </summary>
    internal static async Task<string> CreateShippedSchemaAsync(string schema)
    {
        await ConnectionManager.ExecuteCommandAsync(Odbc, "CREATE SCHEMA " + schema);
        string connection = Odbc + "ConnSettings=SET search_path TO " + schema + ";";
        await ConnectionManager.ExecuteCommandAsync(connection, File.ReadAllText(Path.Combine(ServerFolder, "Database", "schema.sql")));
        return connection;
    }
}
