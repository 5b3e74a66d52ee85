namespace PririDex.Server.WebApi.Services.Llm;

/// <summary>
/// Resolves the groups a user belongs to.
/// </summary>
public interface ILlmUserGroupReader
{
	/// <summary>
	/// Empty when the user belongs to no groups.
	/// </summary>
	Task<IReadOnlyList<LlmUserGroup>> GetGroupsAsync(
		int userId,
		CancellationToken cancellationToken);
}
