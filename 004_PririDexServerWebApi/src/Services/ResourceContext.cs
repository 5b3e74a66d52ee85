/*
 * Opens SQLite connections to resources.db inside a given directory and makes sure the single
 * ResourceData key/value table exists. Both creators hand the connection to the caller, who must
 * dispose it. CreateDatabase returns it unopened. The bounded variant returns it already open with
 * its time limits applied.
 */
using System.IO;
using Dapper;
using Microsoft.Data.Sqlite;

namespace PririDex.Server.WebApi.Services;

public class ResourceContext
{
    private SqliteConnection CreateDatabaseConnection(string databasePath)
    {
        var source = Path.Combine(databasePath, "resources.db");
        return new SqliteConnection($"Data Source={source}");
    }

    /// <summary>
    /// Create the database and table if they don't exist.
    /// </summary>
    public SqliteConnection CreateDatabase(string databasePath)
    {
        var con = CreateDatabaseConnection(databasePath);
        // Dapper opens the closed connection for this statement and closes it again, so the caller
        // gets a closed connection whose table is guaranteed.
        con.Execute(@"CREATE TABLE IF NOT EXISTS
                    ResourceData
                    (
                        KeyName     TEXT NOT NULL PRIMARY KEY,
                        KeyValue    TEXT
                    )");

        return con;
    }

    internal SqliteConnection CreateBoundedDatabase(string databasePath, int timeoutSeconds)
    {
        if (timeoutSeconds <= 0)
            throw new ArgumentOutOfRangeException(nameof(timeoutSeconds));
        // DefaultTimeout sets how long SQLite waits on a locked database before failing.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(databasePath, "resources.db"),
            DefaultTimeout = timeoutSeconds,
        }.ConnectionString);
        try
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandTimeout = timeoutSeconds;
            command.CommandText = @"CREATE TABLE IF NOT EXISTS
                    ResourceData
                    (
                        KeyName     TEXT NOT NULL PRIMARY KEY,
                        KeyValue    TEXT
                    )";
            command.ExecuteNonQuery();
            return connection;
        }
        catch
        {
            // On any failure the connection is disposed here, so the caller owns it only on
            // success.
            connection.Dispose();
            throw;
        }
    }
}
