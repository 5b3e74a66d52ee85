using PririDex.Common.Requests.Llm;

namespace PririDex.Server.WebApi.Services.Llm;

/// <summary>
/// Describes the authenticated caller for WhoAmI: user, key expiry, server version and whether a
/// live client would take an open-view request (resolved the same way open-view resolves it).
/// </summary>
internal static class LlmWhoAmI
{
    internal static async Task<LlmWhoAmIResponse> DescribeAsync(
        LlmCallerContext caller,
        ILlmClientResolver clientResolver,
        CancellationToken cancellationToken,
        SeltavanOriginBinding? origin = null)
    {
        bool clientConnected;
        try
        {
            if (origin is null)
            {
                await clientResolver.ResolveLiveAsync(caller.UserId, cancellationToken);
                clientConnected = true;
            }
            else
            {
                // With an origin binding only the client bound to this exact token counts.
                clientConnected = string.Equals(origin.TokenHash, LlmAuthService.HashToken(caller.Token), StringComparison.Ordinal)
                    && string.Equals((await clientResolver.ResolveLiveForTokenAsync(caller.Token, cancellationToken))?.ClientId, origin.ClientId, StringComparison.Ordinal);
            }
        }
        catch (LlmNoClientConnectedException)
        {
            clientConnected = false;
        }

        return new LlmWhoAmIResponse(caller.UserName, caller.UserId, clientConnected, PririDex.Common.Constants.Version.Value, caller.ExpiresUtc);
    }
}
