namespace PririDex.ClientApp.Identity;

/// <summary>
/// Profile-card control types (<c>PcControl.Type</c>, as the server's profile cards number them)
/// whose lookup lists the provider caches ahead.
/// </summary>
internal static class VisibilityControlType
{
    /// <summary>A lookup following its column's reference to another class.</summary>
    public const int Lookup = 3;

    /// <summary>A lookup combo whose lookup name stands in NumberFormat.</summary>
    public const int Combo = 24;
}
