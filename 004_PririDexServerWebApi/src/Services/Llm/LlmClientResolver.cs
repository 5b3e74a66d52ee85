/*
 * Finds which registered client connection of a user can serve an LLM request.
 * ResolveCandidatesForClientType keeps only registrations of one client type whose token passes
 * the signature and expiry checks and carries the user's id, ordered by highest Recency first. The
 * ResolveLive methods then probe these candidates in order through the liveness probe. Each probe
 * runs under its own timeout inside a shared total budget from LlmTimeoutConfiguration. The
 * by-user methods return the first live candidate, while ResolveLiveForTokenAsync accepts only
 * candidates holding the exact session token and demands exactly one live client.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using PririDex.Infrastructure.Jwt;
using PririDex.Server.WebApi.Hubs;

namespace PririDex.Server.WebApi.Services.Llm;

internal sealed class LlmClientResolver : ILlmClientResolver
{
    private const string WebClientType = "WebClient";
    private const string IxvonixClientType = "IXVONIXClient";
    private readonly ILlmClientRegistrationSource _registrationSource;
    private readonly IConfiguration _configuration;
    private readonly ILlmClientLivenessProbe _livenessProbe;

    public LlmClientResolver(ILlmClientRegistrationSource registrationSource, IConfiguration configuration, ILlmClientLivenessProbe livenessProbe)
    {
        _registrationSource = registrationSource;
        _configuration = configuration;
        _livenessProbe = livenessProbe;
    }

    public IReadOnlyList<LlmClientCandidate> ResolveCandidates(int userId) => ResolveCandidatesForClientType(userId, WebClientType);

    public IReadOnlyList<LlmClientCandidate> ResolveIxvonixCandidates(int userId) => ResolveCandidatesForClientType(userId, IxvonixClientType);

    private IReadOnlyList<LlmClientCandidate> ResolveCandidatesForClientType(int userId, string clientType)
    {
        // Non-positive ids match no one, so the result is empty and the live methods end in their
        // no-client exception.
        if (userId <= 0)
        {
            return [];
        }

        var candidates = new List<LlmClientCandidate>();
        foreach (var registration in _registrationSource.GetSnapshot())
        {
            // The client type must match exactly, including case, and a token must pass the
            // signature check and the expiry check before its user id is read.
            if (!string.Equals(registration.ClientType, clientType, StringComparison.Ordinal) ||
                !TokenHelper.CheckToken(registration.Token, _configuration) ||
                !TokenHelper.CheckTokenTime(registration.Token))
            {
                continue;
            }

            try
            {
                // A registration token that does not carry its user id is unusable here, not only for
                // that one connection: skip it rather than failing the whole snapshot.
                if (TokenHelper.ReadUserIdFromToken(registration.Token) != userId)
                {
                    continue;
                }
            }
            catch (Exception)
            {
                continue;
            }

            candidates.Add(new LlmClientCandidate(
                registration.Token,
                registration.ClientId,
                registration.ConnectionId,
                registration.ClientType,
                registration.Recency));
        }

        // Ties in Recency are broken by client id, connection id and type, so the same snapshot is
        // always probed in the same order.
        return candidates
            .OrderByDescending(candidate => candidate.Recency)
            .ThenBy(candidate => candidate.ClientId, StringComparer.Ordinal)
            .ThenBy(candidate => candidate.ConnectionId, StringComparer.Ordinal)
            .ThenBy(candidate => candidate.ClientType, StringComparer.Ordinal)
            .ToArray();
    }

    public Task<LlmClientCandidate> ResolveLiveAsync(int userId, CancellationToken cancellationToken)
        => ResolveLiveForClientTypeAsync(userId, WebClientType, cancellationToken);

    public Task<LlmClientCandidate> ResolveLiveIxvonixAsync(int userId, CancellationToken cancellationToken)
        => ResolveLiveForClientTypeAsync(userId, IxvonixClientType, cancellationToken);

    public async Task<LlmClientCandidate> ResolveLiveForTokenAsync(string sessionToken, CancellationToken cancellationToken)
    {
        // An empty token cannot match any registration, so it is reported as no connected client
        // rather than as a validation error.
        if (string.IsNullOrEmpty(sessionToken))
        {
            throw new LlmNoClientConnectedException();
        }

        int userId;
        // Every token failure, whether invalid, expired or unreadable, becomes the same
        // LlmNoClientConnectedException. The first catch rethrows it as it is, so the general
        // catch does not replace it.
        try
        {
            if (!TokenHelper.CheckToken(sessionToken, _configuration) ||
                !TokenHelper.CheckTokenTime(sessionToken))
            {
                throw new LlmNoClientConnectedException();
            }

            userId = TokenHelper.ReadUserIdFromToken(sessionToken);
        }
        catch (LlmNoClientConnectedException)
        {
            throw;
        }
        catch (Exception)
        {
            throw new LlmNoClientConnectedException();
        }

        var probeTimeouts = LlmTimeoutConfiguration.GetClientResolutionTimeouts(_configuration);
        var probeTimeoutSeconds = probeTimeouts.ProbeSeconds;
        var totalTimeoutSeconds = probeTimeouts.TotalSeconds;
        // Because the total budget is linked to the caller's token, probing stops when the caller
        // cancels or when the total timeout elapses.
        using var totalTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        totalTimeout.CancelAfter(TimeSpan.FromSeconds(totalTimeoutSeconds));

        // Tokens are compared as UTF-8 bytes with FixedTimeEquals, so the time taken does not
        // depend on where two tokens first differ. Tokens of different length simply compare
        // unequal.
        var expectedBytes = Encoding.UTF8.GetBytes(sessionToken);
        LlmClientCandidate? live = null;
        foreach (var candidate in ResolveCandidatesForClientType(userId, WebClientType))
        {
            var candidateBytes = Encoding.UTF8.GetBytes(candidate.SessionToken);
            if (!CryptographicOperations.FixedTimeEquals(candidateBytes, expectedBytes))
            {
                continue;
            }

            // Repeated SignalR connection refreshes can leave multiple registrations for the same active
            // browser connection with the same JWT. Treat those as one logical route instead of
            // misclassifying account-session reuse as duplicate-session ambiguity.
            if (live is not null && string.Equals(live.ClientId, candidate.ClientId, StringComparison.Ordinal))
            {
                continue;
            }

            // A failed probe ends the loop only once the total budget is spent; otherwise the next
            // candidate is tried.
            if (!await IsAliveWithinBudgetAsync(candidate, probeTimeoutSeconds, totalTimeout.Token, cancellationToken))
            {
                if (totalTimeout.IsCancellationRequested)
                {
                    break;
                }

                continue;
            }

            // A second live candidate with a different client id makes the route ambiguous, so no
            // candidate is returned.
            if (live is not null)
            {
                throw new LlmNoClientConnectedException();
            }

            live = candidate;
        }

        // A caller cancellation surfaces as OperationCanceledException. A total timeout counts as
        // no client even if one live match was found, because the remaining candidates were never
        // checked for a second match.
        cancellationToken.ThrowIfCancellationRequested();
        if (live is null || totalTimeout.IsCancellationRequested)
        {
            throw new LlmNoClientConnectedException();
        }

        return live;
    }

    private async Task<bool> IsAliveWithinBudgetAsync(LlmClientCandidate candidate, double probeTimeoutSeconds, CancellationToken totalToken, CancellationToken callerToken)
    {
        // The probe stops at whichever comes first, its own timeout or the total budget. For
        // example, with a 2-second probe timeout and 3 seconds of budget left, the probe gets at
        // most 2 seconds.
        using var probeTimeout = CancellationTokenSource.CreateLinkedTokenSource(totalToken);
        probeTimeout.CancelAfter(TimeSpan.FromSeconds(probeTimeoutSeconds));
        try
        {
            return await _livenessProbe.IsAliveAsync(candidate, probeTimeout.Token);
        }
        catch (OperationCanceledException) when (!callerToken.IsCancellationRequested)
        {
            // the probe's or the whole check's timeout budget elapsed: not proven alive
            return false;
        }
        catch (OperationCanceledException)
        {
            // Only the caller's own cancellation propagates; a timeout or any other probe failure
            // counts as not alive.
            throw;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private async Task<LlmClientCandidate> ResolveLiveForClientTypeAsync(int userId, string clientType, CancellationToken cancellationToken)
    {
        var probeTimeouts = LlmTimeoutConfiguration.GetClientResolutionTimeouts(_configuration);
        var probeTimeoutSeconds = probeTimeouts.ProbeSeconds;
        var totalTimeoutSeconds = probeTimeouts.TotalSeconds;

        using var totalTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        totalTimeout.CancelAfter(TimeSpan.FromSeconds(totalTimeoutSeconds));

        // Unlike the token path, the first candidate that answers in time wins, even if later
        // candidates are also alive.
        foreach (var candidate in ResolveCandidatesForClientType(userId, clientType))
        {
            if (await IsAliveWithinBudgetAsync(candidate, probeTimeoutSeconds, totalTimeout.Token, cancellationToken))
            {
                return candidate;
            }

            if (totalTimeout.IsCancellationRequested)
            {
                break;
            }
        }

        cancellationToken.ThrowIfCancellationRequested();
        // The IXVONIX client type gets its own exception type, distinct from the one for a missing
        // web client.
        if (string.Equals(clientType, IxvonixClientType, StringComparison.Ordinal))
        {
            throw new LlmNoLegacyClientException();
        }

        throw new LlmNoClientConnectedException();
    }
}
