using System;
using System.Collections.Generic;
using System.Globalization;
using Sentry;
using SentrySdk = Sentry.SentrySdk;

namespace PririDex.SharedComponents.Controls;

/// <summary>
/// Sentry structured logs + breadcrumbs for the AI chat component.
/// Pure UI concerns only: no user text, no prompts.
/// Everything is wrapped: telemetry must never throw into a Blazor render or a request.
/// </summary>
public static class AiChatTelemetry
{
    /// <summary>One log line per question that reached the assistant.</summary>
    public const string AskCompletedLog = "aichat.ask_completed";

    /// <summary>One log line per From-View open attempt.</summary>
    public const string ViewOpenedLog = "aichat.view_opened";

    /// <summary>One log line per AI mode load.</summary>
    public const string ModesLoadedLog = "aichat.modes_loaded";

    /// <summary>Breadcrumb category for lifecycle events.</summary>
    public const string CategoryLifecycle = "aichat.lifecycle";

    /// <summary>Breadcrumb category for data facts.</summary>
    public const string CategoryData = "aichat.data";

    /// <summary>Breadcrumb category for failures and caught exceptions.</summary>
    public const string CategoryError = "aichat.error";

    /// <summary>Tag naming the operation an exception came from.</summary>
    public const string TagOperation = "ac.operation";

    /// <summary>Tag carrying the class id.</summary>
    public const string TagClassId = "ac.class_id";

    /// <summary>Operation tag value for a chat round trip.</summary>
    public const string OperationAsk = "ask";

    /// <summary>Operation tag value for opening the From View.</summary>
    public const string OperationOpenView = "open_view";

    /// <summary>Operation tag value for loading the AI mode list.</summary>
    public const string OperationLoadModes = "load_modes";

    // Attribute keys.

    /// <summary>How the attempt ended; one of the Outcome* values below.</summary>
    public const string AttributeOutcome = "outcome";

    /// <summary>Class id of the mode that was open.</summary>
    public const string AttributeClassId = "class_id";

    /// <summary>Wall-clock duration of the attempt in milliseconds.</summary>
    public const string AttributeDurationMs = "duration_ms";

    /// <summary>History turns the chat request carried back.</summary>
    public const string AttributeHistoryTurns = "history_turns";

    /// <summary>Resolved citations count.</summary>
    public const string AttributeCitationCount = "citation_count";

    /// <summary>Number of AI modes loaded.</summary>
    public const string AttributeModeCount = "mode_count";

    // Outcome vocabulary shared by all operations.

    /// <summary>The server produced an answer.</summary>
    public const string OutcomeCompleted = "completed";

    /// <summary>The assistant is not available.</summary>
    public const string OutcomeUnavailable = "unavailable";

    /// <summary>Transport or non-2xx failure.</summary>
    public const string OutcomeHttpError = "http_error";

    /// <summary>Server answered, but the response was not valid.</summary>
    public const string OutcomeInvalidResponse = "invalid_response";

    /// <summary>No From View handler; local soft failure.</summary>
    public const string OutcomeNoHandler = "no_handler";

    /// <summary>A caught exception. Pairs with an error-level log.</summary>
    public const string OutcomeFailed = "failed";

    /// <summary>One structured log for an AI mode load.</summary>
    public static void ModesLoaded(string outcome, int modeCount, long durationMs)
    {
        // Every Emit call stamps the outcome attribute first, then the operation-specific
        // attributes.
        Emit(ModesLoadedLog, outcome, log =>
        {
            log.SetAttribute(AttributeModeCount, modeCount);
            log.SetAttribute(AttributeDurationMs, durationMs);
        });
    }

    /// <summary>
    /// One structured log for a completed chat round trip. <paramref name="classId"/> is
    /// null for contextless questions.
    /// </summary>
    public static void AskCompleted(string outcome, int? classId, int historyTurns, int citationCount, long durationMs)
    {
        Emit(AskCompletedLog, outcome, log =>
        {
            // A contextless question simply leaves class_id out instead of sending a placeholder
            // value.
            if (classId is not null)
            {
                log.SetAttribute(AttributeClassId, classId.Value);
            }

            log.SetAttribute(AttributeHistoryTurns, historyTurns);
            log.SetAttribute(AttributeCitationCount, citationCount);
            log.SetAttribute(AttributeDurationMs, durationMs);
        });
    }

    /// <summary>One structured log per From-View open attempt, including failed ones.</summary>
    public static void ViewOpened(string outcome, int classId, long durationMs)
    {
        Emit(ViewOpenedLog, outcome, log =>
        {
            log.SetAttribute(AttributeClassId, classId);
            log.SetAttribute(AttributeDurationMs, durationMs);
        });
    }

    /// <summary>
    /// Capture a caught exception, preceded by an error breadcrumb and tagged with the
    /// operation and, if known, the class id.
    /// </summary>
    public static void Capture(Exception exception, string operation, int? classId = null)
    {
        try
        {
            // The breadcrumb is added before capture so it is attached to the event it describes.
            Breadcrumb($"Exception in {operation}: {exception.Message}", CategoryError, level: BreadcrumbLevel.Error);

            // The tags are set in a scope local to this one event and do not stick to later
            // events.
            SentrySdk.CaptureException(exception, scope =>
            {
                scope.SetTag(TagOperation, operation);

                if (classId is not null)
                {
                    // Invariant culture keeps the tag value free of culture-specific digit
                    // grouping.
                    scope.SetTag(TagClassId, classId.Value.ToString(CultureInfo.InvariantCulture));
                }
            });
        }
        catch
        {
            // Telemetry must never throw into a Blazor render or a request path.
        }
    }

    /// <summary>
    /// Record one breadcrumb on the current scope.
    /// </summary>
    public static void Breadcrumb(
        string message,
        string category,
        IDictionary<string, string>? data = null,
        BreadcrumbLevel level = BreadcrumbLevel.Info)
    {
        try
        {
            // This goes onto the current scope, so it appears on later captured events in that
            // scope.
            SentrySdk.AddBreadcrumb(message, category: category, data: data, level: level);
        }
        catch
        {
            // Same contract as Capture: never throw into a render or a request path.
        }
    }

    /// <summary>Shared log emitter: stamps the outcome attribute and picks the log level.</summary>
    private static void Emit(string message, string outcome, Action<SentryLog> addAttributes)
    {
        try
        {
            void Configure(SentryLog log)
            {
                log.SetAttribute(AttributeOutcome, outcome);
                addAttributes(log);
            }

            // Only "failed" is logged as an error; the three transport/response outcomes are
            // warnings; everything else, including "no_handler" and unknown values, is info.
            if (outcome == OutcomeFailed)
            {
                SentrySdk.Logger.LogError(Configure, message);
                // Each log line is also mirrored as a breadcrumb whose category follows the same
                // three levels.
                Breadcrumb($"{message}: {outcome}", CategoryError, level: BreadcrumbLevel.Error);
            }
            else if (outcome is OutcomeUnavailable or OutcomeHttpError or OutcomeInvalidResponse)
            {
                SentrySdk.Logger.LogWarning(Configure, message);
                Breadcrumb($"{message}: {outcome}", CategoryData, level: BreadcrumbLevel.Warning);
            }
            else
            {
                SentrySdk.Logger.LogInfo(Configure, message);
                Breadcrumb($"{message}: {outcome}", CategoryLifecycle);
            }
        }
        catch
        {
            // Telemetry must never throw into a Blazor render or a request path.
        }
    }
}
