// Stand-in for Sentry.Maui (not served here): the MAUI options on top of the served SDK options.
namespace Sentry.Maui;

public class SentryMauiOptions : SentryOptions
{
    /// <summary>Whether a screenshot is attached to events; no screen is captured on this machine.</summary>
    public bool AttachScreenshot { get; set; }

    /// <summary>Whether structured logs are sent; the served SDK's log hooks (SetBeforeSendLog) apply to them.</summary>
    public bool EnableLogs { get; set; }
}
