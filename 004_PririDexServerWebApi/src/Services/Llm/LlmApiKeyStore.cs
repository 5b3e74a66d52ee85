/*
 * Reads and writes LLM API key rows in SQL Server by their token hash, and defines the caller and
 * session context records. Each method opens its own connection, runs one parameterized command
 * and disposes both before returning. Date columns are read back labelled as UTC. Lookups return
 * keys whatever their revoked or expiry state, so callers must apply those rules themselves.
 */
using Microsoft.Data.SqlClient;
using PririDex.Common.Requests.Llm;
using System.Data;
using System.Security.Cryptography;

namespace PririDex.Server.WebApi.Services.Llm
{
    public sealed class LlmApiKeyStore(ILlmDatabaseConnectionFactory connectionFactory) : ILlmApiKeyStore
    {
        internal const string ListByUserSql = """
SELECT OBJECT_ID, LABEL, CREATED, EXPIRES, REVOKED, LAST_USED
FROM dbo.GO_LLM_API_KEY
WHERE USR_OBJECT_ID = @userId
ORDER BY CREATED DESC, OBJECT_ID DESC;
""";

        /// <summary>
        /// A row changes only when the caller owns the key or is in any group with IS_AWADMIN = 1;
        /// otherwise, or for an unknown id, zero rows are affected.
        /// </summary>
        internal const string RevokeSql = """
UPDATE dbo.GO_LLM_API_KEY
SET REVOKED = 1
WHERE OBJECT_ID = @keyId
	AND
	(
		USR_OBJECT_ID = @callerUserId
		OR EXISTS
		(
			SELECT 1
			FROM USER_GROUP L
			JOIN AUTH_GROUPS G ON G.OBJECT_ID = L.GRP_OBJECT_ID
			WHERE L.USR_OBJECT_ID = @callerUserId
				AND G.IS_AWADMIN = 1
		)
	);
""";

        public async Task<int> InsertAsync(
            int userId,
            string label,
            string tokenHash,
            DateTime createdUtc,
            DateTime expiresUtc,
            CancellationToken cancellationToken)
        {
            await using var connection = connectionFactory.CreateConnection();
            await connection.OpenAsync(cancellationToken);
            await using var command = new SqlCommand("""
INSERT INTO dbo.GO_LLM_API_KEY
	(USR_OBJECT_ID, LABEL, TOKEN_HASH, CREATED, EXPIRES, REVOKED)
OUTPUT INSERTED.OBJECT_ID
VALUES
	(@userId, @label, @tokenHash, @created, @expires, 0);
""", connection);
            command.Parameters.Add(new SqlParameter("@userId", SqlDbType.Int) { Value = userId });
            command.Parameters.Add(new SqlParameter("@label", SqlDbType.NVarChar, 200) { Value = label });
            command.Parameters.Add(new SqlParameter("@tokenHash", SqlDbType.Char, 64) { Value = tokenHash });
            command.Parameters.Add(new SqlParameter("@created", SqlDbType.DateTime2) { Value = createdUtc });
            command.Parameters.Add(new SqlParameter("@expires", SqlDbType.DateTime2) { Value = expiresUtc });

            // OUTPUT INSERTED.OBJECT_ID returns the new identity value as the scalar. A duplicate
            // token hash breaks the unique constraint, and the resulting SqlException propagates.
            var result = await command.ExecuteScalarAsync(cancellationToken);
            return Convert.ToInt32(result, System.Globalization.CultureInfo.InvariantCulture);
        }

        public async Task<LlmApiKeyRecord?> FindByHashAsync(string tokenHash, CancellationToken cancellationToken)
        {
            await using var connection = connectionFactory.CreateConnection();
            await connection.OpenAsync(cancellationToken);
            await using var command = new SqlCommand("""
SELECT OBJECT_ID, USR_OBJECT_ID, LABEL, TOKEN_HASH, CREATED, EXPIRES, REVOKED, LAST_USED
FROM dbo.GO_LLM_API_KEY
WHERE TOKEN_HASH = @tokenHash;
""", connection);
            command.Parameters.Add(new SqlParameter("@tokenHash", SqlDbType.Char, 64) { Value = tokenHash });
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            // TOKEN_HASH is unique, so one read is enough; no match returns null. Revoked and
            // expired keys are still returned.
            if (!await reader.ReadAsync(cancellationToken))
            {
                return null;
            }

            // Ordinals follow the SELECT column order, so adding or reordering columns there must
            // be matched here.
            return new LlmApiKeyRecord(
                reader.GetInt32(0),
                reader.GetInt32(1),
                reader.GetString(2),
                reader.GetString(3),
                AsUtc(reader.GetDateTime(4)),
                AsUtc(reader.GetDateTime(5)),
                reader.GetBoolean(6),
                reader.IsDBNull(7) ? null : AsUtc(reader.GetDateTime(7)));
        }

        public async Task<IReadOnlyList<LlmApiKeyInfo>> ListByUserAsync(int userId, CancellationToken cancellationToken)
        {
            // Returns an empty list when the user has no keys; revoked and expired keys are
            // included, newest first, with OBJECT_ID breaking ties on equal CREATED.
            var records = new List<LlmApiKeyInfo>();
            await using var connection = connectionFactory.CreateConnection();
            await connection.OpenAsync(cancellationToken);
            await using var command = new SqlCommand(ListByUserSql, connection);
            command.Parameters.Add(new SqlParameter("@userId", SqlDbType.Int) { Value = userId });

            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                records.Add(new LlmApiKeyInfo(
                    reader.GetInt32(0),
                    reader.GetString(1),
                    AsUtc(reader.GetDateTime(2)),
                    AsUtc(reader.GetDateTime(3)),
                    reader.GetBoolean(4),
                    reader.IsDBNull(5) ? null : AsUtc(reader.GetDateTime(5))));
            }

            return records;
        }

        public async Task<bool> RevokeAsync(int keyId, int callerUserId, CancellationToken cancellationToken)
        {
            await using var connection = connectionFactory.CreateConnection();
            await connection.OpenAsync(cancellationToken);
            await using var command = new SqlCommand(RevokeSql, connection);
            command.Parameters.Add(new SqlParameter("@keyId", SqlDbType.Int) { Value = keyId });
            command.Parameters.Add(new SqlParameter("@callerUserId", SqlDbType.Int) { Value = callerUserId });
            var affected = await command.ExecuteNonQueryAsync(cancellationToken);
            // Revoking an already revoked key still updates the row, so this returns true; false
            // means not found or not permitted.
            return affected > 0;
        }

        public async Task TouchLastUsedAsync(
            int keyId,
            DateTime usedUtc,
            DateTime updateWhenOlderThanUtc,
            CancellationToken cancellationToken)
        {
            await using var connection = connectionFactory.CreateConnection();
            await connection.OpenAsync(cancellationToken);
            // Throttles writes: LAST_USED changes only when it is null or older than the cutoff.
            // Example: usedUtc 12:00 with cutoff 11:55 leaves a stored 11:58 untouched but
            // overwrites 11:50.
            await using var command = new SqlCommand("""
UPDATE dbo.GO_LLM_API_KEY
SET LAST_USED = @used
WHERE OBJECT_ID = @keyId
	AND (LAST_USED IS NULL OR LAST_USED < @olderThan);
""", connection);
            command.Parameters.Add(new SqlParameter("@used", SqlDbType.DateTime2) { Value = usedUtc });
            command.Parameters.Add(new SqlParameter("@keyId", SqlDbType.Int) { Value = keyId });
            command.Parameters.Add(new SqlParameter("@olderThan", SqlDbType.DateTime2) { Value = updateWhenOlderThanUtc });
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        private static DateTime AsUtc(DateTime value)
        {
            // SpecifyKind only relabels the value and does not convert it. This relies on inserts
            // having written UTC values, since DATETIME2 stores no zone.
            return DateTime.SpecifyKind(value, DateTimeKind.Utc);
        }
    }

    /// <summary>
    /// Immutable identity for an authenticated LLM caller; only code in this assembly can create
    /// it.
    /// </summary>
    public sealed class LlmCallerContext
    {
        /// <summary>
        /// Kind defaults to ApiKey when the argument is omitted.
        /// </summary>
        internal LlmCallerContext(string userName, int userId, string token, DateTime expiresUtc, LlmCallerKind kind = LlmCallerKind.ApiKey)
        {
            UserName = userName;
            UserId = userId;
            Token = token;
            ExpiresUtc = expiresUtc;
            Kind = kind;
        }

        public string UserName { get; }

        public int UserId { get; }

        public string Token { get; }

        public DateTime ExpiresUtc { get; }

        public LlmCallerKind Kind { get; }
    }

    /// <summary>
    /// Holds only the user name and id, with no token or expiry.
    /// </summary>
    public sealed record LlmSessionContext(
        string UserName,
        int UserId);
}
