/*
 * Declares two plain enums whose members take implicit values from zero.
 */
namespace PririDex.ClientMaui.Components;

public enum WebViewGateStatus
{
    /// <summary>
    /// Being first, Unknown is the default, zero-valued status.
    /// </summary>
    Unknown,
    Supported,
    TooOld
}

public enum UpdateMode
{
    Ask,
    Forced,
    RetryAfterFailure,
    AutomaticCheck,
    UserInitiatedCheck
}
