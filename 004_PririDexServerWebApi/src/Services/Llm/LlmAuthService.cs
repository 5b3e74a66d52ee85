/*
 * Authenticates two kinds of callers: interactive session tokens, and long-lived LLM API keys
 * minted from them. ValidateSession accepts a session token and rejects any JWT carrying the
 * API-key type claim, and ValidateSessionCaller also checks its expiry. MintAsync turns a
 * validated session into a new signed JWT that carries the user's current groups and the type
 * marker, and stores only a SHA-256 hash of it. ValidateAsync reverses this chain: token checks,
 * claim checks, a lookup by hash with revocation, owner and expiry checks, and finally a
 * comparison of the group set. Every rejection surfaces as an LlmAuthenticationException with one
 * of two error codes.
 */
using System.Globalization;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Configuration;
using PririDex.Common.Requests.Llm;
using PririDex.Server.WebApi.Communication;

namespace PririDex.Server.WebApi.Services.Llm;

public sealed class LlmAuthService : ILlmAuthService
{
    /// <summary>
    /// Used when the configuration key is absent; the value also serves as the ceiling for a
    /// requested lifetime.
    /// </summary>
    internal const int DefaultApiKeyLifetimeDays = 90;
    internal const string ApiKeyLifetimeConfigurationPath = "SeltavanConfiguration:LlmApi:ApiKeyLifetimeDays";

    /// <summary>
    /// A token with this claim is an API key: ValidateAsync requires it with the value "llm", and
    /// ValidateSession rejects any token that has it.
    /// </summary>
    public const string TokenTypeClaim = "seltavanTokenType";
    public const string TokenTypeValue = "llm";
    public const string InvalidSessionTokenError = "INVALID_SESSION_TOKEN";
    public const string InvalidApiKeyError = "INVALID_API_KEY";

    private readonly IConfiguration _configuration;
    private readonly ILlmApiKeyStore _keyStore;
    private readonly ILlmUserGroupReader _groupReader;
    private readonly TimeProvider _timeProvider;

    public LlmAuthService(
        IConfiguration configuration,
        ILlmApiKeyStore keyStore,
        ILlmUserGroupReader groupReader,
        TimeProvider timeProvider)
    {
        _configuration = configuration;
        _keyStore = keyStore;
        _groupReader = groupReader;
        _timeProvider = timeProvider;
    }

    public LlmSessionContext ValidateSession(string sessionToken)
    {
        var errorMessage = string.Empty;
        var userName = string.Empty;
        var userId = 0;
        // The literal "APIKEY" is refused before any parsing, and a true result from CheckToken
        // still fails unless its output left no error, a positive id and a non-blank name.
        if (string.Equals(sessionToken, "APIKEY", StringComparison.Ordinal)
            || !ClientCom.CheckToken(_configuration, sessionToken, ref errorMessage, ref userName, ref userId)
            || !string.IsNullOrWhiteSpace(errorMessage) || userId <= 0 || string.IsNullOrWhiteSpace(userName))
        {
            throw InvalidSessionToken();
        }

        // The same string is parsed again to inspect claims, and a parse failure maps to the
        // session error code.
        var token = ReadJwt(sessionToken, InvalidSessionToken);
        // The claim is refused with any value, so a minted API key cannot act as a session, for
        // example to mint further keys.
        if (token.Claims.Any(claim => claim.Type == TokenTypeClaim)) throw InvalidSessionToken();
        return new LlmSessionContext(userName, userId);
    }

    public LlmCallerContext ValidateSessionCaller(string sessionToken)
    {
        var session = ValidateSession(sessionToken);
        // JwtSecurityToken.ValidTo is DateTime.MinValue when the token has no exp claim, so such a
        // token fails the next check.
        var expiresUtc = ReadJwt(sessionToken, InvalidSessionToken).ValidTo;
        // An expiry exactly equal to the current time already counts as expired.
        if (expiresUtc <= _timeProvider.GetUtcNow().UtcDateTime) throw InvalidSessionToken();
        return new LlmCallerContext(session.UserName, session.UserId, sessionToken, expiresUtc, LlmCallerKind.Session);
    }

    public async Task<LlmMintedApiKey> MintAsync(
        string sessionToken,
        string label,
        int? lifetimeDays,
        CancellationToken cancellationToken = default)
    {
        var session = ValidateSession(sessionToken);
        // A null label becomes empty and fails the length check, while "  ab  " trims to "ab" and
        // passes.
        var normalizedLabel = label?.Trim() ?? string.Empty;
        if (normalizedLabel.Length is < 1 or > 200)
        {
            throw new ArgumentOutOfRangeException(nameof(label), "Label must contain between 1 and 200 characters.");
        }

        var maximumLifetimeDays = _configuration.GetValue(
            ApiKeyLifetimeConfigurationPath,
            DefaultApiKeyLifetimeDays);
        // With the maximum at 90, a null lifetime gives 90, 30 gives 30, and 0 or 120 are
        // rejected. A configured maximum of 0 or less rejects every mint.
        var effectiveLifetime = lifetimeDays ?? maximumLifetimeDays;
        if (maximumLifetimeDays <= 0 || effectiveLifetime <= 0 || effectiveLifetime > maximumLifetimeDays)
        {
            throw new ArgumentOutOfRangeException(
                nameof(lifetimeDays),
                $"LifetimeDays must be between 1 and {maximumLifetimeDays}.");
        }

        // The groups are read at mint time and embedded in the token, and ValidateAsync later
        // requires exactly this set.
        var groups = await _groupReader.GetGroupsAsync(session.UserId, cancellationToken);
        // The random serverToken makes two keys minted for the same user and groups differ, so
        // their stored hashes differ too.
        var claims = new List<Claim>
        {
            new("unique_name", session.UserName),
            new("nameid", session.UserId.ToString(CultureInfo.InvariantCulture)),
            new("serverToken", Guid.NewGuid().ToString()),
            new(TokenTypeClaim, TokenTypeValue)
        };
        // Each group becomes a claim in the form "id#name", for example "7#Editors".
        claims.AddRange(groups.Select(
            group => new Claim("seltavanGroup", $"{group.Id}#{group.Name}")));

        var token = PririDex.Infrastructure.Jwt.TokenHelper.GenerateToken(
            claims.ToArray(),
            _configuration,
            TimeSpan.FromDays(effectiveLifetime));
        // The expiry is read back from the generated token rather than computed, so the stored
        // ExpiresUtc matches the token's own exp.
        var expiresUtc = ReadJwt(token, InvalidSessionToken).ValidTo;
        var issuedUtc = _timeProvider.GetUtcNow().UtcDateTime;
        // Only the hash is persisted, and the plain token leaves this method just once, inside the
        // returned LlmMintedApiKey.
        var record = await _keyStore.InsertAsync(
            session.UserId,
            normalizedLabel,
            HashToken(token),
            issuedUtc,
            expiresUtc,
            cancellationToken);

        return new LlmMintedApiKey(record, token, expiresUtc);
    }

    public async Task<LlmCallerContext> ValidateAsync(string token, CancellationToken cancellationToken = default)
    {
        // The cheap rejections come first, followed by the two TokenHelper checks against
        // configuration and token time, before anything is parsed or stored data is read.
        if (string.IsNullOrWhiteSpace(token)
            || string.Equals(token, "APIKEY", StringComparison.Ordinal)
            || !PririDex.Infrastructure.Jwt.TokenHelper.CheckToken(token, _configuration)
            || !PririDex.Infrastructure.Jwt.TokenHelper.CheckTokenTime(token))
        {
            throw InvalidApiKey();
        }

        var jwt = ReadJwt(token, InvalidApiKey);
        // When a claim type appears more than once, only its first occurrence is used.
        var tokenType = jwt.Claims.FirstOrDefault(claim => claim.Type == TokenTypeClaim)?.Value;
        var userName = jwt.Claims.FirstOrDefault(claim => claim.Type == "unique_name")?.Value;
        var userIdClaim = jwt.Claims.FirstOrDefault(claim => claim.Type == "nameid")?.Value;
        // NumberStyles.None accepts digits only, so "+5", " 5" and "-1" fail to parse, and "0"
        // parses but is rejected.
        if (!string.Equals(tokenType, TokenTypeValue, StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(userName)
            || !int.TryParse(userIdClaim, NumberStyles.None, CultureInfo.InvariantCulture, out var userId)
            || userId <= 0)
        {
            throw InvalidApiKey();
        }

        // A valid signature is not enough: the key must exist under its hash, be unrevoked, belong
        // to the same user and be unexpired by its stored date.
        var record = await _keyStore.FindByHashAsync(HashToken(token), cancellationToken);
        var nowUtc = _timeProvider.GetUtcNow().UtcDateTime;
        if (record is null || record.Revoked || record.UserId != userId || record.ExpiresUtc <= nowUtc)
        {
            throw InvalidApiKey();
        }

        // Any added or removed group invalidates the key. A token with groups {3,7} fails once the
        // user is in {3,7,9}, while order and duplicates do not matter.
        var currentGroupIds = (await _groupReader.GetGroupsAsync(userId, cancellationToken))
            .Select(group => group.Id)
            .ToHashSet();
        var tokenGroupIds = PririDex.Infrastructure.Jwt.TokenHelper.ReadGroupIdsFromToken(token);
        if (!currentGroupIds.SetEquals(tokenGroupIds)) throw InvalidApiKey();

        // The last-used time is written at most about once a minute per key, and the one-minute
        // cutoff is passed on to the store along with the new time.
        if (record.LastUsedUtc is null || record.LastUsedUtc < nowUtc.AddMinutes(-1))
        {
            await _keyStore.TouchLastUsedAsync(record.ObjectId, nowUtc, nowUtc.AddMinutes(-1), cancellationToken);
        }

        return new LlmCallerContext(userName, userId, token, jwt.ValidTo, LlmCallerKind.ApiKey);
    }

    /// <summary>
    /// Produces 64 uppercase hex characters over the UTF-8 bytes. Minting and validation both use
    /// it, so lookups match.
    /// </summary>
    internal static string HashToken(string token)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
    }

    /// <summary>
    /// Any parse exception is replaced by the caller's auth error, so callers see one consistent
    /// error code instead of parser exceptions.
    /// </summary>
    private static JwtSecurityToken ReadJwt(
        string token,
        Func<LlmAuthenticationException> failureFactory)
    {
        try
        {
            return new JwtSecurityTokenHandler().ReadJwtToken(token);
        }
        catch
        {
            throw failureFactory();
        }
    }

    /// <summary>
    /// Builds a new exception on each call, with the session error code and a German user-facing
    /// message.
    /// </summary>
    private static LlmAuthenticationException InvalidSessionToken()
    {
        return new LlmAuthenticationException(
            InvalidSessionTokenError,
            "Das Sitzungstoken ist ungültig.");
    }

    private static LlmAuthenticationException InvalidApiKey()
    {
        return new LlmAuthenticationException(
            InvalidApiKeyError,
            "Der LLM-API-Schlüssel ist ungültig, abgelaufen oder widerrufen.");
    }
}
