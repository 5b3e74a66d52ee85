using PririDex.Server.WebApi.Hubs;

namespace PririDex.Server.WebApi.Services.Llm;

/// <summary>Read-only view of the server-side registrations.</summary>
internal interface ILlmClientRegistrationSource
{
	/// <summary>
	/// Returns a point-in-time copy of the registrations.
	/// </summary>
	IReadOnlyList<SeltavanClientRegistration> GetSnapshot();
}
