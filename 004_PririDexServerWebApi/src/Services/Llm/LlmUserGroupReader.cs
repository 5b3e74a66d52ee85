/*
 * Returns the groups a user belongs to, ordered by group ID, each listed once, with a null group
 * name read as an empty string.
 */
using Microsoft.Data.SqlClient;
using System.Data;

namespace PririDex.Server.WebApi.Services.Llm;

/// <summary>
/// Reads a user's group memberships (USER_GROUP joined to AUTH_GROUPS) live from the database.
/// </summary>
public sealed class LlmUserGroupReader(ILlmDatabaseConnectionFactory connectionFactory) : ILlmUserGroupReader
{
	internal const string GroupsByUserSql = """
SELECT G.OBJECT_ID, G.GROUP_NAME
FROM USER_GROUP L
JOIN AUTH_GROUPS G ON G.OBJECT_ID = L.GRP_OBJECT_ID
WHERE L.USR_OBJECT_ID = @userId
ORDER BY G.OBJECT_ID;
""";

	public async Task<IReadOnlyList<LlmUserGroup>> GetGroupsAsync(int userId, CancellationToken cancellationToken)
	{
		await using var connection = connectionFactory.CreateConnection();
		await connection.OpenAsync(cancellationToken);
		await using var command = new SqlCommand(GroupsByUserSql, connection);
		command.Parameters.Add(new SqlParameter("@userId", SqlDbType.Int) { Value = userId });
		await using var reader = await command.ExecuteReaderAsync(cancellationToken);
		var groups = new List<LlmUserGroup>();
		while (await reader.ReadAsync(cancellationToken))
		{
			// The ID is converted with invariant culture whatever numeric type the column yields;
			// a row repeating an ID already listed is skipped, so the first name read for it is
			// kept.
			int id = Convert.ToInt32(reader.GetValue(0), System.Globalization.CultureInfo.InvariantCulture);
			// One group joined twice (duplicate membership rows) is listed once.
			if (groups.All(group => group.Id != id))
				groups.Add(new LlmUserGroup(id, reader.IsDBNull(1) ? string.Empty : Convert.ToString(reader.GetValue(1), System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty));
		}

		return groups;
	}
}
