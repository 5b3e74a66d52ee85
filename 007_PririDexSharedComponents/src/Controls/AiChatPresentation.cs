using PririDex.Common.Requests;

namespace PririDex.SharedComponents.Controls;

/// <summary>
/// Turns an <see cref="AiChatResponse"/> into operator-facing text. Kept free of Blazor
/// and HTTP types so every branch can be exercised without rendering a component.
/// The strings here are shown verbatim to operators.
/// </summary>
public static class AiChatPresentation
{
    /// <summary>Shown when no status is understood at all; also the offline fallback.</summary>
    public const string NoResponseText = "Der KI-Assistent ist derzeit nicht erreichbar.";

    /// <summary>Shown when the local timeout fires while a request is still running.</summary>
    public const string TimeoutText = "Die Anfrage hat zu lange gedauert und wurde beendet.";

    /// <summary>Shown when the operator cancels their own request.</summary>
    public const string CancelledText = "Die Anfrage wurde abgebrochen.";

    /// <summary>
    /// Classify a response into bubble text and whether it renders as an error style.
    /// Unknown status values are treated as a plain failure rather than guessed at.
    /// </summary>
    public static (string Text, bool IsError) DescribeStatus(AiChatResponse response) =>
        response.Status switch
        {
            "answered" or "clarification" when !string.IsNullOrWhiteSpace(response.Answer)
                => (response.Answer, false),
            "answered" or "clarification"
                => ("Die KI hat keine Antwort geliefert.", true),
            "cancelled" => (CancelledText, true),
            "unavailable" => (Pick(response, "Der KI-Assistent ist derzeit nicht verfügbar."), true),
            "limit" => (Pick(response, "Das Limit dieses Gesprächs ist erreicht. Bitte starten Sie einen neuen Chat."), true),
            "expired" => (Pick(response, "Dieses Gespräch ist abgelaufen. Bitte starten Sie einen neuen Chat."), true),
            "busy" => (Pick(response, "Es läuft bereits eine andere Anfrage. Bitte versuchen Sie es gleich erneut."), true),
            _ => (Pick(response, "Die Anfrage konnte nicht beantwortet werden. Bitte versuchen Sie es erneut."), true)
        };

    /// <summary>Operator-facing wording for the view-open side effect.</summary>
    public static string DescribeViewOutcome(AiChatViewOutcome outcome) =>
        outcome.Outcome switch
        {
            "accepted" => "Die Sicht wurde im Hauptfenster geöffnet.",
            "unknown" => "Ob die Sicht geöffnet wurde, ist unklar. Bitte prüfen Sie das Hauptfenster; die Anfrage wird nicht wiederholt.",
            "noClient" => "Die Sicht konnte nicht geöffnet werden: Es ist kein Hauptfenster verbunden.",
            _ => "Die Sicht konnte nicht geöffnet werden."
        };

    /// <summary>
    /// Prefer the server-supplied message; fall back to a fixed sentence so an empty
    /// envelope still produces a readable bubble.
    /// </summary>
    private static string Pick(AiChatResponse response, string fallback) =>
        string.IsNullOrWhiteSpace(response.ErrorMessage) ? fallback : response.ErrorMessage!;
}
