namespace PririDex.Common.Http;

/// <summary>
/// Current HTTP/3 usage state.
/// </summary>
public enum Http3Mode
{
    /// <summary>
    /// Zero is the default, before any probe.
    /// </summary>
    Unknown = 0,
    Probing = 1,
    Enabled = 2,
    Disabled = 3,
    ForcedOff = 4,

    // Names other callers use.
    AdaptiveProbing = Probing,
    AutoFallback = Enabled,
    ForcedDraft = 5,
    ExplicitlyDisabled = ForcedOff,
}
