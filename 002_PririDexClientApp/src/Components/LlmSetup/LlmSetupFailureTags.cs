using PririDex.Infrastructure.LlmSetup;

namespace PririDex.ClientApp.Components.LlmSetup;

/// <summary>
/// Monitoring tags for a failed client registration. They carry the client id and enum names
/// only, never message text, so a setup failure report holds no user data.
/// </summary>
internal static class LlmSetupFailureTags
{
    public static IReadOnlyDictionary<string, string> ForRegistration(string clientId, LlmClientRegistrationResult result)
    {
        return new Dictionary<string, string>
        {
            ["llm.setup.client"] = clientId,
            ["llm.setup.registration_state"] = result.State.ToString(),
            ["llm.setup.restart_required"] = result.RestartRequired ? "true" : "false",
        };
    }
}
