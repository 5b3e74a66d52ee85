/*
 * Binds the server's settings section as a flat set of properties. Most values, including counts,
 * minutes and on/off switches, stay strings, so each reader must parse them and handle null when a
 * key is absent.
 */
namespace PririDex.Common.Settings;

/// <summary>
/// The server's own settings section: the keys the server reads as single values.
/// </summary>
public class SeltavanServerConfiguration
{
    public string? Name { get; set; }
    public string? ConnectionString { get; set; }
    public string? LogConnectionString { get; set; }
    public string? LlmReadOnlyConnectionString { get; set; }
    public string? AppPath { get; set; }
    public string? MainConfig { get; set; }
    public string? ApiAdress { get; set; }
    public string? BaseAdress { get; set; }
    public string? PublicBaseUrl { get; set; }
    public string? SignalR { get; set; }
    public string? SignalRHub { get; set; }
    public string? ResourceStore { get; set; }
    public string? ViewNames { get; set; }
    public string? AppTimeOutInMinutes { get; set; }
    public string? AppTimeOutIntervallInMinutes { get; set; }
    public string? CacheAppClientCount { get; set; }
    public string? UseLicense { get; set; }
    public string? ThemeColor { get; set; }
    public string? BackgroundColor { get; set; }
    public string? FeedbackEnabled { get; set; }
    public string? RememberLoginDefault { get; set; }
    public string? StandbyPasswordClaim { get; set; }
    public string? InstallerCachePath { get; set; }
    /// <summary>
    /// Unlike its neighbours, this is a plain int, so a missing key leaves 0. An unset value cannot
    /// be told apart from an explicit zero.
    /// </summary>
    public int InstallerCacheRevalidateMinutes { get; set; }
    /// <summary>
    /// Being nullable, an absent key stays null, which is distinct from an explicit false.
    /// </summary>
    public bool? SkipInstallerSignatureCheck { get; set; }
}
