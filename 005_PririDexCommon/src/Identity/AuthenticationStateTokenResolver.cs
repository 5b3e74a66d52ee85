namespace PririDex.Common.Identity;

/// <summary>Chooses the effective token: a logged-out tombstone of "1" wins, then the persisted token, then the in-memory one.</summary>
public static class AuthenticationStateTokenResolver
{
    public static string Select(string persistedToken, string inMemoryToken, string loggedOutTombstone)
    {
        // Only the exact string "1" counts as logged out; any other tombstone value is ignored.
        if (string.Equals(loggedOutTombstone, "1", StringComparison.Ordinal))
        {
            return null;
        }

        // An empty persisted token falls through to the in-memory one; an empty result becomes
        // null, never an empty string.
        return string.IsNullOrEmpty(persistedToken)
            ? string.IsNullOrEmpty(inMemoryToken) ? null : inMemoryToken
            : persistedToken;
    }
}
