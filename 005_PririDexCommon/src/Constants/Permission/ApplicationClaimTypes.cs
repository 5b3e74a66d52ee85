namespace PririDex.Common.Constants.Permission;

/// <summary>
/// Application-specific claim types added to <see cref="System.Security.Claims.ClaimsPrincipal"/> identities.
/// </summary>
public static class ApplicationClaimTypes
{
    /// <summary>Permission flags; see <see cref="Enum.RightType"/>.</summary>
    public const string Permission = "Permission";
}
