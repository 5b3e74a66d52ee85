using PririDex.Common.Infrastructure;
using PririDex.Infrastructure.LocalStorage.Serialization;
using PririDex.Infrastructure.LocalStorage.StorageOptions;

using Microsoft.Data.Sqlite;
using PririDex.Common.Models.Identity;

namespace PririDex.Infrastructure.LocalStorage
{
	/// <summary>
	/// Provides an SQLite-backed local storage service that implements the local storage contract.
	/// </summary>
	public class SqlIteLocalStorageService : ISyncLocalStorageService
	{
		private readonly IJsonSerializer _serializer;

		private SqLiteDatabase _seltavanDb;

		private readonly LocalStorageOptions _options;

		/// <summary>
		/// Initializes a new instance of the <see cref="SqlIteLocalStorageService"/> class.
		/// </summary>
		/// <param name="database">The SQLite database connection wrapper.</param>
		/// <param name="serializer">The JSON serializer used to persist stored values.</param>
		/// <param name="options">Configuration options controlling database path and serialization behavior.</param>
		public SqlIteLocalStorageService(SqLiteDatabase database, IJsonSerializer serializer, LocalStorageOptions options)
		{
			_serializer = serializer;
			_seltavanDb = database;
			_options = options;

			// Every raise of ChangeDatabase replaces the database that later calls on this
			// instance open.
			ConfigurationHelper.ChangeDatabase += ConfigurationHelper_ChangeDatabase;
		}

		private Task ConfigurationHelper_ChangeDatabase(object? sender, string e)
		{
			// With no root directory configured, the switch is ignored and the current database
			// stays in use.
			if (!String.IsNullOrWhiteSpace(_options.DatabasePath))
			{
				// The profile name is inserted before the extension; for example "abc" gives
				// "SQLiteDB_abc.db".
				string dbName = Path.GetFileNameWithoutExtension(DbConstants.DatabaseFilename) + "_" + e;
				dbName += Path.GetExtension(DbConstants.DatabaseFilename);

				// Only connections opened after this point use the new file; open connections and
				// batches keep the previous one.
				_seltavanDb = new SqLiteDatabase(_options.DatabasePath, dbName);
			}

			return Task.CompletedTask;
		}


		/// <summary>
		/// Removes all stored local storage items.
		/// </summary>
		/// <returns></returns>
		public async Task ClearAsync()
		{
			// Removes every row, but only in the file for the current profile.
			await using SqliteConnection conn = _seltavanDb.OpenConnection();

			await using var cmd = conn.CreateCommand();

			cmd.CommandText = "DELETE FROM KeyStoreItem";

			await cmd.ExecuteNonQueryAsync();
		}

		public void Clear()
		{
		}

		/// <summary>
		/// Retrieves an item from the SQLite database by key. Returns the default value for <typeparamref name="T"/> when the key
		/// is not found or reading or deserialization fails.
		/// </summary>
		/// <typeparam name="T">The expected type of the stored value.</typeparam>
		/// <param name="key">The unique key identifying the item.</param>
		/// <returns>The deserialized value if found; otherwise the default value of <typeparamref name="T"/>.</returns>
		public async Task<T> GetItemAsync<T>(string key)
		{
			try
			{
				string? dataString;
				await using (SqliteConnection conn = _seltavanDb.OpenConnection())
				{
					await using var cmd = conn.CreateCommand();
					// If several rows share a key name, only one is read, and the query does not
					// fix which one.
					cmd.CommandText = "SELECT Data FROM KeyStoreItem WHERE KeyName = $key LIMIT 1";
					cmd.Parameters.AddWithValue("$key", key);

					object? result = await cmd.ExecuteScalarAsync();
					// A missing key and a SQL NULL both return default(T): null for reference
					// types, zero for value types.
					if (result is null || result is DBNull)
					{
						return default(T);
					}

					// The cast expects text; any other stored type throws here and the catch below
					// returns default.
					dataString = (string)result;
				}

				// Strings skip the serializer, matching SetItemAsync, so stored strings are raw
				// text and not JSON.
				if (typeof(T) == typeof(string))
				{
					return (T)(object)dataString;
				}

				return _serializer.Deserialize<T>(dataString);
			}
			catch
			{
				// Any failure (connection, query, cast or JSON) is swallowed, so callers cannot
				// tell a missing key from unreadable data.
				return default(T);
			}
		}

		/// <summary>
		/// Not supported for SQLite storage. Throws <see cref="NotImplementedException"/>.
		/// </summary>
		/// <param name="index">The zero-based index of the key.</param>
		/// <exception cref="NotImplementedException">Always thrown; indexed key lookup is not available in this implementation.</exception>
		public string Key(int index)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Not supported for SQLite storage. Throws <see cref="NotImplementedException"/>.
		/// </summary>
		/// <param name="key">The key to check.</param>
		/// <returns>Nothing - always throws.</returns>
		/// <exception cref="NotImplementedException">Always thrown; key existence check is not available in this implementation.</exception>
		public Task<bool> ContainsKeyAsync(string key)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Not supported for SQLite storage. Throws <see cref="NotImplementedException"/>.
		/// </summary>
		/// <exception cref="NotImplementedException">Always thrown; item count is not available in this implementation.</exception>
		public int Length()
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Retrieves all distinct IDs stored in the KeyStoreItem table.
		/// </summary>
		/// <returns>An enumerable of all distinct IDs in the database, excluding null IDs.</returns>
		public async Task<IEnumerable<long>> Keys()
		{
			List<long> lst = [];
			await using SqliteConnection conn = _seltavanDb.OpenConnection();

			await using var cmd = conn.CreateCommand();
			// Returns row Ids, not key names, and rows without an Id are skipped.
			cmd.CommandText = "SELECT DISTINCT Id FROM KeyStoreItem WHERE Id IS NOT NULL";

			await using var reader = await cmd.ExecuteReaderAsync();
			while (await reader.ReadAsync())
			{
				lst.Add(reader.GetInt64(0));
			}

			return lst;
		}

		/// <summary>
		/// Removes a single item by its ID.
		/// </summary>
		/// <param name="key">The ID of the item to remove.</param>
		public async Task RemoveItem(long key)
		{
			await using SqliteConnection conn = _seltavanDb.OpenConnection();

			await using var cmd = conn.CreateCommand();
			cmd.CommandText = "DELETE FROM KeyStoreItem WHERE Id = $id";
			cmd.Parameters.AddWithValue("$id", key);

			await cmd.ExecuteNonQueryAsync();
		}

		/// <summary>
		/// Removes multiple items by their IDs in a single transaction.
		/// </summary>
		/// <param name="keys">The IDs of the items to remove.</param>
		public async Task RemoveItems(IEnumerable<long> keys)
		{
			await using SqliteConnection conn = _seltavanDb.OpenConnection();
			// All deletes commit together. If one throws, the uncommitted transaction is disposed
			// and the earlier deletes are rolled back.
			await using SqliteTransaction tx = conn.BeginTransaction();

			await using var cmd = conn.CreateCommand();
			cmd.Transaction = tx;
			cmd.CommandText = "DELETE FROM KeyStoreItem WHERE Id = $id";

			// One command is reused for every Id, and only the parameter value changes. An empty
			// list commits an empty transaction.
			var idParam = cmd.CreateParameter();
			idParam.ParameterName = "$id";
			cmd.Parameters.Add(idParam);

			foreach (var id in keys)
			{
				idParam.Value = id;
				await cmd.ExecuteNonQueryAsync();
			}

			await tx.CommitAsync();
		}

		/// <summary>
		/// Serializes <paramref name="data"/> to JSON and stores it in the SQLite database under the specified <paramref name="key"/>.
		/// Strings are stored as they are.
		/// </summary>
		/// <typeparam name="T">The type of the data to store.</typeparam>
		/// <param name="key">The unique key identifying the item.</param>
		/// <param name="data">The data to store; serialized to JSON.</param>
		public async Task SetItemAsync<T>(string key, T data)
		{
			// Null data is ignored, so it never clears or overwrites an existing key.
			if (data is null) return;

			// The check uses the static type, so a string passed as object is JSON-serialized with
			// quotes.
			string dataString = typeof(T) == typeof(string)
				? (data?.ToString() ?? string.Empty)
				: _serializer.Serialize(data);

			await using SqliteConnection conn = _seltavanDb.OpenConnection();

			// The first row found for the key is updated. If there is none, a row is inserted with
			// no Id supplied.
			long? existingId = null;
			await using (var find = conn.CreateCommand())
			{
				find.CommandText = "SELECT Id FROM KeyStoreItem WHERE KeyName = $key LIMIT 1";
				find.Parameters.AddWithValue("$key", key);
				var found = await find.ExecuteScalarAsync();
				if (found is not null && found is not DBNull)
					existingId = (long)found;
			}

			await using (var cmd = conn.CreateCommand())
			{
				if (existingId.HasValue)
				{
					cmd.CommandText = "UPDATE KeyStoreItem SET Data = $data WHERE Id = $id";
					cmd.Parameters.AddWithValue("$data", dataString);
					cmd.Parameters.AddWithValue("$id", existingId.Value);
				}
				else
				{
					cmd.CommandText = "INSERT INTO KeyStoreItem (KeyName, Data) VALUES ($key, $data)";
					cmd.Parameters.AddWithValue("$key", key);
					cmd.Parameters.AddWithValue("$data", dataString);
				}

				await cmd.ExecuteNonQueryAsync();
			}
		}

		/// <summary>
		/// Removes the stored item by removing the first row where KeyName matches <paramref name="keyName"/>.
		/// </summary>
		/// <param name="keyName">The key name (KeyName column) identifying what to remove.</param>
		public async Task RemoveItem(string keyName)
		{
			await using SqliteConnection conn = _seltavanDb.OpenConnection();

			await using var cmd = conn.CreateCommand();
			// Deletes at most one row for this key name, even if several rows share it.
			cmd.CommandText = "DELETE FROM KeyStoreItem\r\n\t\t\t\t  WHERE Id = (SELECT Id FROM KeyStoreItem WHERE KeyName = $key LIMIT 1)";
			cmd.Parameters.AddWithValue("$key", keyName);

			await cmd.ExecuteNonQueryAsync();
		}

		/// <summary>
		/// Begins a batch of local storage operations on a newly opened connection.
		/// </summary>
		public Task<ILocalStorageBatch> BeginBatchAsync()
		{
			// The batch takes ownership of the connection. It is disposed here only if the batch
			// cannot be built.
			SqliteConnection conn = _seltavanDb.OpenConnection();
			try
			{
				ILocalStorageBatch batch = new SqliteLocalStorageBatch(conn, _serializer);
				return Task.FromResult(batch);
			}
			catch
			{
				conn.Dispose();
				throw;
			}
		}
	}
}
