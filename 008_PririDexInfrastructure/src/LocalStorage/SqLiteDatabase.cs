/*
 * Opens connections to one SQLite file and makes sure its KeyStoreItem table and KeyName index
 * exist before the first connection is returned. Each OpenConnection call builds a new, already
 * open connection, which the caller owns and must dispose.
 */
using Microsoft.Data.Sqlite;

using System;
using System.IO;
using System.Threading;

namespace PririDex.Infrastructure.LocalStorage
{
    public class SqLiteDatabase
    {
        private readonly string _connectionString;
        /// <summary>
        /// Stays 0 until the schema statement succeeds, then becomes 1. Volatile reads and writes
        /// let the check outside the lock see that change.
        /// </summary>
        private int _schemaEnsured;
        private readonly object _schemaLock = new object();

        public SqLiteDatabase(string path) : this(path, String.Empty)
        {
        }

        public SqLiteDatabase(string path, string fileName)
        {
            // A null or whitespace file name falls back to DbConstants.DatabaseFilename.
            if (String.IsNullOrWhiteSpace(fileName)) fileName = DbConstants.DatabaseFilename;

            // With an empty path, no directory is created and Path.Combine yields only the file
            // name.
            if (!String.IsNullOrEmpty(path))
            {
                Directory.CreateDirectory(path);
            }

            this._connectionString = new SqliteConnectionStringBuilder
            {
                DataSource = Path.Combine(path, fileName),
                Mode = SqliteOpenMode.ReadWriteCreate,
            }.ToString();

        }

        public SqliteConnection OpenConnection()
        {
            var conn = new SqliteConnection(this._connectionString);
            conn.Open();
            EnsureSchemaOnce(conn);
            return (conn);
        }

        private void EnsureSchemaOnce(SqliteConnection conn)
        {
            // Schema creation completes once per instance, even across threads; a failed attempt is
            // repeated on the next connection opened.
            if (Volatile.Read(ref this._schemaEnsured) != 0) return;
            lock (this._schemaLock)
            {
            // Checked again inside the lock because another thread may have created the schema
            // while this one waited.
            if (this._schemaEnsured != 0) return;
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @$"CREATE TABLE IF NOT EXISTS KeyStoreItem (
					Id      INTEGER PRIMARY KEY AUTOINCREMENT,
					KeyName TEXT NOT NULL,
					Data    TEXT NOT NULL DEFAULT ''
				);
				CREATE INDEX IF NOT EXISTS IX_KeyStoreItem_KeyName ON KeyStoreItem(KeyName);";
            cmd.ExecuteNonQuery();
            Volatile.Write(ref this._schemaEnsured, 1);
            }
        }
    }
}
