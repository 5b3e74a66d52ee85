using PririDex.Common.Identity;

namespace PririDex.Infrastructure.LlmSetup;

/// <summary>
/// Provides LLM setup review data from the authenticated PririDex client state.
/// </summary>
public sealed class AccountLlmSetupIdentityContext : ILlmSetupIdentityContext
{
	private readonly IAccountManagement _accountManagement;

	/// <summary>
	/// Initializes a new instance of the <see cref="AccountLlmSetupIdentityContext" /> class.
	/// </summary>
	/// <param name="accountManagement">The account state that already knows the server URL and signed-in user.</param>
	public AccountLlmSetupIdentityContext(IAccountManagement accountManagement)
	{
		ArgumentNullException.ThrowIfNull(accountManagement);

		_accountManagement = accountManagement;
	}

	/// <summary>
	/// Gets the configured PririDex server origin from the authenticated HTTP client.
	/// </summary>
	public Uri ServerUrl => _accountManagement.GetHttpClient().BaseAddress;

	/// <summary>
	/// Gets the PririDex user identifier already exposed by shared account state.
	/// </summary>
	public int? UserId
	{
		get
		{
			// This is null when there is no current user.
			int? userId = _accountManagement.GetUser()?.Id;

			// Zero or negative ids are reported as null, so callers only ever see a positive id or
			// nothing. For example, Id 0 gives null.
			return userId is > 0 ? userId : null;
		}
	}
}
