using Microsoft.AspNetCore.Components.Web;

using Sentry;

namespace PririDex.SharedComponents.Controls.Feedback;

/// <summary>
/// Renders the Blazor default error UI and creates one silent Sentry feedback entry for unhandled render/lifecycle exceptions.
/// </summary>
public sealed class SentryFeedbackErrorBoundary : ErrorBoundary
{
    private readonly SentryFeedbackCaptureThrottle _captureThrottle = new();

    protected override async Task OnErrorAsync(Exception exception)
    {
        // The base handler runs first so the default error UI is kept even if monitoring throws
        // below.
        await base.OnErrorAsync(exception);

        try
        {
            if (!SentrySdk.IsEnabled || !_captureThrottle.ShouldCapture(exception))
                return;

            SentryId errorId = SentrySdk.CaptureException(exception);

            string? sentryUserName = null;
            string? sentryUserEmail = null;
            // Username and email are copied out of the current scope so the feedback carries the
            // same user as the captured exception.
            SentrySdk.ConfigureScope(scope =>
            {
                sentryUserName = scope.User?.Username;
                sentryUserEmail = scope.User?.Email;
            });

            string typeName = exception.GetType().FullName ?? exception.GetType().Name;
            // The feedback is linked to errorId so it appears attached to the exception event just
            // captured.
            SentrySdk.CaptureFeedback(
                new SentryFeedback(
                    $"Automatisch erzeugtes Feedback: unbehandelte Exception in MainLayout: {typeName}: {exception.Message}",
                    sentryUserEmail,
                    sentryUserName,
                    null,
                    null,
                    errorId),
                scope => scope.SetTag("feedback.source", "errorboundary"));
        }
        catch
        {
            // The default ErrorBoundary UI remains the primary fallback when monitoring is unavailable.
        }
    }
}
