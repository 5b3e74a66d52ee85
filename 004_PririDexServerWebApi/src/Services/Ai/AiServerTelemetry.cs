/*
 * Reports AI failures and vector-index completion logs to Sentry, and swallows any error raised by
 * the reporting itself. Capture stores a marker in Exception.Data so one exception instance
 * produces one event. This holds even when nested catch points each call Capture. WasCaptured
 * exposes that marker to outer wrappers. The constants are the shared tag names, operation names,
 * log attribute names and outcome values.
 */
using System;
using Sentry;

namespace PririDex.Server.WebApi.Services.Ai;

/// <summary>Duplicate-free capture point for AI failures handled inside long-running server services.</summary>
internal static class AiServerTelemetry
{
    /// <summary>
    /// Key stored in Exception.Data. The marker travels with the instance through any rethrow.
    /// </summary>
    private const string CapturedMarker = "PririDex.Ai.SentryCaptured";

    /// <summary>
    /// The log name, tags and attribute keys must stay stable for anything that queries these
    /// entries.
    /// </summary>
    internal const string VectorIndexLog = "ai.vector_index_completed";
    internal const string TagOperation = "ai.op";
    internal const string TagClassId = "ai.class_id";
    internal const string OpVectorIndex = "vector_index";
    internal const string OpAsk = "ask";
    internal const string OpAskView = "ask_view";
    internal const string OpAskableClasses = "askable_classes";
    internal const string OpEmbed = "embed";
    internal const string OpSummarize = "summarize";

    internal const string AttributeOutcome = "outcome";
    internal const string AttributeClassesProcessed = "classes_processed";
    internal const string AttributeObjectsRendered = "objects_rendered";
    internal const string AttributeObjectsEmbedded = "objects_embedded";
    internal const string AttributeOrphansRemoved = "orphans_removed";
    internal const string AttributeDurationMs = "duration_ms";

    /// <summary>
    /// Besides being logged, these outcome values select the log level in VectorIndexCompleted.
    /// </summary>
    internal const string OutcomeCompleted = "completed";
    internal const string OutcomeSkippedDisabled = "skipped_disabled";
    internal const string OutcomeSkippedRunning = "skipped_running";
    internal const string OutcomeFailed = "failed";

    /// <summary>Reports an exception to Sentry and tags it once; the marker survives rethrows of the same instance.</summary>
    public static void Capture(Exception exception, string operation, int? classId = null)
    {
        try
        {
            // An inner catch point has already sent this instance, so an outer Capture call does
            // nothing.
            if (exception.Data.Contains(CapturedMarker))
                return;

            // The marker is set before sending. If CaptureException throws, the instance still
            // counts as captured and is not resent.
            exception.Data[CapturedMarker] = true;
            SentrySdk.CaptureException(exception, scope =>
            {
                scope.SetTag(TagOperation, operation);
                // The class id tag is added only when a caller supplies one, as the class-scoped
                // path does.
                if (classId.HasValue)
                    scope.SetTag(TagClassId, classId.Value.ToString());
            });
        }
        catch
        {
            // Telemetry must never mask the original AI or synchronization failure.
        }
    }

    /// <summary>Lets an outer wrapper skip exceptions an inner catch point already reported.</summary>
    internal static bool WasCaptured(Exception exception)
    {
        return exception.Data.Contains(CapturedMarker);
    }

    public static void VectorIndexCompleted(string outcome,
        int classesProcessed,
        int objectsRendered,
        int objectsEmbedded,
        int orphansRemoved,
        long durationMs)
    {
        try
        {
            // Local callback shared by all three levels, so every entry carries the same six
            // attributes.
            void Attributes(SentryLog entry)
            {
                entry.SetAttribute(AttributeOutcome, outcome);
                entry.SetAttribute(AttributeClassesProcessed, classesProcessed);
                entry.SetAttribute(AttributeObjectsRendered, objectsRendered);
                entry.SetAttribute(AttributeObjectsEmbedded, objectsEmbedded);
                entry.SetAttribute(AttributeOrphansRemoved, orphansRemoved);
                entry.SetAttribute(AttributeDurationMs, durationMs);
            }
            // Mapping: failed becomes an error, either skipped outcome becomes a warning, and
            // completed or any unknown value becomes info.
            if (outcome == OutcomeFailed)
                SentrySdk.Logger.LogError(Attributes, VectorIndexLog);
            else if (outcome == OutcomeSkippedDisabled || outcome == OutcomeSkippedRunning)
                SentrySdk.Logger.LogWarning(Attributes, VectorIndexLog);
            else
                SentrySdk.Logger.LogInfo(Attributes, VectorIndexLog);
        }
        catch
        {
            // Log forwarding is best-effort.
        }
    }
}
