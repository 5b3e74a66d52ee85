namespace PririDex.Common.Splash;

/// <summary>
/// Changed is 0 here but Unchanged is 0 in SplashTemplateRefreshOutcome; map them by name.
/// </summary>
public enum TemplateRefreshOutcome
{
    Changed,
    Unchanged,
    Failed,

    // Names other callers use.
    Updated = Changed,
    Retry = Failed,
}
