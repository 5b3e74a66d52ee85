namespace PririDex.Common.Infrastructure;

/// <summary>
/// HardExit requires no prompt; the caller exits at once.
/// </summary>
public enum AutoLogoffCheckResult
{
    /// <summary>Nothing to do (disabled, paused, modal, or idle threshold not yet reached).</summary>
    None = 0,

    /// <summary>Prompt is due / the warning window has opened; a user decision is required.</summary>
    ShowPrompt = 1,

    /// <summary>Countdown expired with no decision; perform a hard exit immediately.</summary>
    HardExit = 2
}
