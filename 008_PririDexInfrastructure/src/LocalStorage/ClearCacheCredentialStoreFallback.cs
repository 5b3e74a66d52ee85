using Microsoft.Data.Sqlite;
using System;
using System.IO;
using System.Threading;

namespace PririDex.Infrastructure.LocalStorage;

/// <summary>
/// Idempotent fallback wipe for the SQL credential keys. Opens the SQLite file and clears the
/// three credential keys (jwtToken, lastPassword, jwtTokenLoggedOut) via a direct SQL DELETE.
/// </summary>
/// <remarks>
/// Idempotent: safe to call repeatedly. Retries the DELETE 4 times with 250 ms incremental
/// back-off (250, 500, 750, 1000 ms) to ride out transient sharing / lock errors.
/// </remarks>
public static class ClearCacheCredentialStoreFallback
{
	private const int RetryCount = 4;

	/// <summary>
	/// Attempts to delete the three credential keys from the SQL file at
	/// <paramref name="databasePath"/>. Returns false with a populated
	/// <paramref name="errorMessage"/> on failure.
	/// </summary>
	public static bool TryClear(string databasePath, out string? errorMessage)
	{
		ArgumentNullException.ThrowIfNull(databasePath);
		errorMessage = null;

		// Missing file is the fastest success path - nothing to clear, no open cost.
		if (!File.Exists(databasePath))
		{
			return true;
		}

		// Runs up to five attempts; only the last one falls through to the general catch and
		// returns false.
		for (int attempt = 0; attempt <= RetryCount; attempt++)
		{
			try
			{
				var connectionString = new SqliteConnectionStringBuilder
				{
					DataSource = databasePath,
					Mode = SqliteOpenMode.ReadWrite,
					Cache = SqliteCacheMode.Private,
				}.ToString();

				using var connection = new SqliteConnection(connectionString);
				connection.Open();

				// DELETE every matching row across all three keys in a single statement.
				// Idempotent because DELETE on a non-existent row is a no-op.
				using var command = connection.CreateCommand();
				command.CommandText = @"DELETE FROM KeyStoreItem WHERE KeyName IN ($jwtToken, $lastPassword, $jwtTokenLoggedOut)";
				// Key names are case-sensitive and must match exactly what the storage services
				// write.
				command.Parameters.AddWithValue("$jwtToken", "JwtToken");
				command.Parameters.AddWithValue("$lastPassword", "lastPassword");
				command.Parameters.AddWithValue("$jwtTokenLoggedOut", "JwtTokenLoggedOut");
				command.ExecuteNonQuery();

				errorMessage = null;
				return true;
			}
			catch (SqliteException ex) when (attempt < RetryCount)
			{
				// Transient lock / busy / sharing errors - back off and retry.
				errorMessage = ex.Message;
				// Back-off grows linearly: 250, 500, 750 and 1000 ms before attempts two to five.
				Thread.Sleep(250 * (attempt + 1));
			}
			catch (IOException ex) when (attempt < RetryCount)
			{
				errorMessage = ex.Message;
				Thread.Sleep(250 * (attempt + 1));
			}
			catch (UnauthorizedAccessException ex) when (attempt < RetryCount)
			{
				errorMessage = ex.Message;
				Thread.Sleep(250 * (attempt + 1));
			}
			catch (Exception ex)
			{
				// Any other failure, or the last attempt failing: report it and give up.
				errorMessage = ex.Message;
				return false;
			}
		}
		// Only reached if the loop exits without returning, which the catch filters otherwise
		// prevent.
		errorMessage ??= "Credential fallback failed after retries.";
		return false;
	}
}
