/*
 * Handles the two public steps of a password reset: requesting a code by email and redeeming it
 * for a short-lived session. Request normalizes the address, consults the rate limiter and queues
 * a mail job, giving the same answer in every non-blocked case. RedeemAsync checks the address and
 * code shape, looks up the user and verifies the code against the code store. It then obtains a
 * passwordless token, confirms the token belongs to that user and marks the password expired. The
 * code is consumed on success and on most failures.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using PririDex.Common.Objects;
using PririDex.Server.WebApi.Communication;
using PririDex.Server.WebApi.Services.QrLogin;

namespace PririDex.Server.WebApi.Services.PasswordReset;

public sealed record PasswordResetRequestOutcome(bool IsRateLimited, int RetryAfterSeconds);

public sealed class PasswordResetService : IPasswordResetService
{
    public const string GenericRequestMessage = "Wenn die Adresse bekannt ist, wurde ein Anmeldecode gesendet.";
    public const string InvalidCodeMessage = "Ungültiger oder abgelaufener Anmeldecode.";
    public static readonly TimeSpan RecoveryTokenLifetime = TimeSpan.FromMinutes(15);

    private readonly IPasswordResetUserLookup _lookup;
    private readonly PasswordResetCodeStore _codes;
    private readonly PasswordResetRateLimiter _limiter;
    private readonly IPasswordResetMailJobQueue _queue;
    private readonly IQrLoginAuthenticationGateway _gateway;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<PasswordResetService> _logger;

    public PasswordResetService(
        IPasswordResetUserLookup lookup,
        PasswordResetCodeStore codes,
        PasswordResetRateLimiter limiter,
        IPasswordResetMailJobQueue queue,
        IQrLoginAuthenticationGateway gateway,
        TimeProvider timeProvider,
        ILogger<PasswordResetService> logger)
    {
        _lookup = lookup;
        _codes = codes;
        _limiter = limiter;
        _queue = queue;
        _gateway = gateway;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    public PasswordResetRequestOutcome Request(string email)
    {
        string? normalized = NormalizeEmail(email);
        // An unusable address is throttled under the empty key, so it still counts against the
        // shared window and shares one cooldown.
        PasswordResetRateDecision decision = _limiter.TryAcquire(normalized ?? string.Empty);
        if (decision.Outcome == PasswordResetRateOutcome.Blocked)
        {
            return new PasswordResetRequestOutcome(true, decision.RetryAfterSeconds);
        }

        // A Cooldown outcome or an unusable address skips the queue yet returns the same result as
        // a queued request.
        if (decision.Outcome == PasswordResetRateOutcome.Allowed && normalized is not null)
        {
            // A blocked start must never consume a reset code, send a mail
            // or write an outbox file. Only accepted requests reach the
            // queue; a full queue still produces the same generic answer.
            var job = new PasswordResetMailJob(normalized, Guid.NewGuid(), _timeProvider.GetUtcNow());
            if (!_queue.TryEnqueue(job))
            {
                _logger.LogWarning("Password reset request {RequestId} was dropped because the mail queue is full.", job.RequestId);
            }
        }

        return new PasswordResetRequestOutcome(false, 0);
    }

    public async Task<AuthenticationToken?> RedeemAsync(string email, string? code, CancellationToken cancellationToken)
    {
        string? normalized = NormalizeEmail(email);
        // Every rejection throws the same InvalidCode message, so a bad address, an unknown user
        // and a wrong code look alike to the caller.
        if (normalized is null || !IsCodeShape(code)) { throw InvalidCode(); }

        PasswordResetLookupResult lookup = await _lookup.FindByEmailAsync(normalized, cancellationToken);
        if (lookup is null || lookup.Kind != PasswordResetLookupKind.Eligible || lookup.User is null) { throw InvalidCode(); }
        PasswordResetUserRecord user = lookup.User;

        long generation;
        // Verify hands back the code's generation, which ties the later Release and Consume calls
        // to this exact issued code.
        if (_codes.Verify(user.ObjectId, code!, out generation) != PasswordResetRedeemResult.Success) { throw InvalidCode(); }

        // Any failure below consumes the code so a captured code cannot be
        // retried after the session, the password expiry or the token check
        // went wrong. A license refusal is the only exception, because that
        // situation is cleared by the administrator and the code stays
        // usable.
        AuthenticationToken token;
        try
        {
            token = _gateway.AuthenticatePasswordless(user.Login, RecoveryTokenLifetime);
        }
        catch (LicenseRefusedException)
        {
            _codes.Release(user.ObjectId, generation);
            throw;
        }
        catch
        {
            _codes.Consume(user.ObjectId, generation);
            throw;
        }

        // An empty token counts as a failure and uses up the code.
        if (string.IsNullOrWhiteSpace(token.Token))
        {
            _codes.Consume(user.ObjectId, generation);
            throw InvalidCode();
        }

        try
        {
            // Exceptions thrown in this block, including the InvalidCode throws, reach the catch
            // below. It consumes the code and ends the already issued session before rethrowing.
            int tokenUserId = PririDex.Infrastructure.Jwt.TokenHelper.ReadUserIdFromToken(token.Token);
            if (tokenUserId != user.ObjectId)
            {
                _logger.LogWarning("Password reset redemption for user {UserId} returned a token for user {TokenUserId}; the token is discarded.", user.ObjectId, tokenUserId);
                throw InvalidCode();
            }

            // Runs with CancellationToken.None, so caller cancellation cannot interrupt it once a
            // session exists. Exactly one row must change.
            int affected = await _lookup.ExpirePasswordAsync(user.ObjectId, CancellationToken.None);
            if (affected != 1)
            {
                _logger.LogError("Password reset could not expire the password of user {UserId} ({Affected} rows).", user.ObjectId, affected);
                throw InvalidCode();
            }
        }
        catch
        {
            _codes.Consume(user.ObjectId, generation);
            EndSessionQuietly(token.Token);
            throw;
        }

        // The code is consumed only after every check has passed. A false result means this
        // generation could no longer be consumed.
        if (!_codes.Consume(user.ObjectId, generation))
        {
            // A replacement raced in; the issued session must not survive.
            EndSessionQuietly(token.Token);
            throw InvalidCode();
        }

        // Marks the returned token as a password reset session.
        token.ResetPassword = true;
        return token;
    }

    private void EndSessionQuietly(string? token)
    {
        try
        {
            // Errors here are logged and swallowed so that the caller's original failure is what
            // propagates.
            _gateway.EndSession(token);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Password reset could not end an undelivered session.");
        }
    }

    internal static string? NormalizeEmail(string? email)
    {
        string value = (email ?? string.Empty).Trim().ToLowerInvariant();
        if (value.Length == 0 || value.Length > 254 || !value.Contains('@')) { return null; }

        // A dot-less domain such as user@localhost is accepted.
        return value;
    }

    /// <summary>
    /// The same six-ASCII-digit rule that the mail renderer enforces.
    /// </summary>
    internal static bool IsCodeShape(string? code) => code is { Length: 6 } && System.Linq.Enumerable.All(code, char.IsAsciiDigit);

    private static PasswordResetException InvalidCode() => new PasswordResetException(InvalidCodeMessage);
}
