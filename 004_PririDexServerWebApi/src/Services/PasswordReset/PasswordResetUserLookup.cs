using System.Data;
using Microsoft.Extensions.Configuration;
using PririDex.Common.Database;
using PririDex.Server.WebApi.Communication;

namespace PririDex.Server.WebApi.Services.PasswordReset;

/// <summary>
/// Finds the login owner of an email address in USERS and expires the stored password, on the
/// server database (SeltavanConfiguration:ConnectionString).
/// </summary>
public sealed class PasswordResetUserLookup : IPasswordResetUserLookup
{
	private readonly IConfiguration _configuration;

	public PasswordResetUserLookup(IConfiguration configuration)
	{
		_configuration = configuration;
	}

	private string ConnectionString => _configuration.GetValue<string>("SeltavanConfiguration:ConnectionString") ?? string.Empty;

	/// <summary>
	/// No row is None, several rows are Duplicate, a locked owner is Ineligible; the stored
	/// address is compared trimmed and in lower case, as the normalized one is.
	/// </summary>
	public async Task<PasswordResetLookupResult> FindByEmailAsync(string normalizedEmail, CancellationToken cancellationToken)
	{
		string sql = "SELECT \"OBJECT_ID\", \"LOGIN\", \"USER_EMAIL\", \"USER_LOCKED\" FROM \"USERS\" " +
					 "WHERE lower(LTRIM(RTRIM(\"USER_EMAIL\"))) = @email";
		var parameters = new List<IDataParameter> { ConnectionManager.CreateParameter("@email", normalizedEmail) };
		DataResult result = await ConnectionManager.ReadDictionaryAsync(ConnectionString, sql, parameters, cancellationToken: cancellationToken);
		if (result.Exception != null) { throw result.Exception; }

		List<Dictionary<string, object>> rows = result.Data ?? new List<Dictionary<string, object>>();
		if (rows.Count == 0) { return new PasswordResetLookupResult(PasswordResetLookupKind.None); }
		if (rows.Count > 1) { return new PasswordResetLookupResult(PasswordResetLookupKind.Duplicate); }

		Dictionary<string, object> row = rows[0];
		bool locked = row["USER_LOCKED"] is not DBNull && Convert.ToInt32(row["USER_LOCKED"]) != 0;
		string login = Convert.ToString(row["LOGIN"]) ?? string.Empty;
		if (locked || string.IsNullOrWhiteSpace(login)) { return new PasswordResetLookupResult(PasswordResetLookupKind.Ineligible); }

		var user = new PasswordResetUserRecord(Convert.ToInt32(row["OBJECT_ID"]), login, Convert.ToString(row["USER_EMAIL"]) ?? string.Empty);
		return new PasswordResetLookupResult(PasswordResetLookupKind.Eligible, user);
	}

	/// <summary>
	/// USERS has no expiry column anywhere in this code; the stored password (USER_PASSWORD) is
	/// cleared, so only the new one set in the reset session counts.
	/// </summary>
	public Task<int> ExpirePasswordAsync(int objectId, CancellationToken cancellationToken)
	{
		string sql = "UPDATE \"USERS\" SET \"USER_PASSWORD\" = NULL WHERE \"OBJECT_ID\" = @id";
		var parameters = new List<IDataParameter> { ConnectionManager.CreateParameter("@id", DbType.Int32, 10, ParameterDirection.Input, "OBJECT_ID", objectId) };
		return ConnectionManager.ExecuteCommandAsync(ConnectionString, sql, parameters);
	}
}
