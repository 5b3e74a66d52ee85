using Sentry;
using PririDex.Common.Requests;
using PririDex.Infrastructure.Data;

namespace PririDex.SharedComponents.SmSchichtplaner;

/// <summary>
/// Sentry performance &amp; error telemetry for the Schichtplaner.
/// Every Sentry call is wrapped no-throw: a failing or disabled SDK never reaches the caller.
/// </summary>
internal static class SchichtplanerTelemetry
{
	// Breadcrumb categories.
	public const string CatData = "schichtplaner.data";
	public const string CatTag = "schichtplaner.tag";
	public const string CatLifecycle = "schichtplaner.lifecycle";
	public const string CatError = "schichtplaner.error";

	// Fetch outcome vocabulary.
	public const string OutcomeOffline = "offline";
	public const string OutcomeCancelled = "cancelled";
	public const string OutcomeTransportError = "transport_error";
	public const string OutcomeHttpError = "http_error";
	public const string OutcomeServerError = "server_error";
	public const string OutcomeNullData = "null_data";
	public const string OutcomeEmptyData = "empty_data";
	public const string OutcomeOk = "ok";
	public const string OutcomeUnknown = "unknown";

	/// <summary>Open a span. With a span on the scope, a child of it is returned;
	/// otherwise a transaction is started and bound to the scope.
	/// <paramref name="description"/> is optional.</summary>
	public static ISpan? StartOperation(string name, string operation, string? description = null)
	{
		try
		{
			// Every method is wrapped in try/catch so a failing or disabled SDK never reaches the
			// caller.
			var parent = SentrySdk.GetSpan();
			if (parent is not null)
			{
				// With a span already on the scope, a child is opened so this operation nests in
				// the running trace instead of starting a separate one.
				return description is null ? parent.StartChild(operation)
					: parent.StartChild(operation, description);
			}
			var tx = description is null ? SentrySdk.StartTransaction(name, operation)
				: SentrySdk.StartTransaction(name, operation, description);
			// The started transaction is bound to the scope so that later spans nest under it.
			SentrySdk.ConfigureScope(scope => scope.Transaction = tx);
			return tx;
		}
		catch { return null; }
	}

	/// <summary>Open a span nested under the scope's current span — never a new transaction.
	/// null when no span is current, so callers stay null-safe.</summary>
	public static ISpan? StartChild(string operation, string? description = null)
	{
		try
		{
			var parent = SentrySdk.GetSpan();
			// Returning null keeps all other helpers usable, since each ignores a null span.
			if (parent is null) return null;
			return description is null ? parent.StartChild(operation)
				: parent.StartChild(operation, description);
		}
		catch { return null; }
	}

	public static void Finish(ISpan? span, SpanStatus status = SpanStatus.Ok)
	{
		// The IsFinished check makes a second Finish on the same span a no-op, so error and normal
		// paths can both call it.
		try { if (span is not null && !span.IsFinished) span.Finish(status); }
		catch { }
	}

	public static void Finish(ISpan? span, Exception exception) // status derived
	{
		// Sentry derives the span status from the exception.
		try { if (span is not null && !span.IsFinished) span.Finish(exception); }
		catch { }
	}

	public static void Measure(ISpan? span, string name, double value,
		MeasurementUnit unit = default)
	{
		try { if (span is not null) span.SetMeasurement(name, value, unit); }
		catch { }
	}

	public static void Tag(ISpan? span, string key, string value)
	{
		// Null values are skipped instead of being sent as tags.
		try { if (span is not null && value is not null) span.SetTag(key, value); }
		catch { }
	}

	public static readonly MeasurementUnit Millis = MeasurementUnit.Duration.Millisecond;
	public static readonly MeasurementUnit CountUnit = MeasurementUnit.Custom("item");

	/// <summary>Breadcrumb trail. <paramref name="level"/> defaults Info; pass a stronger
	/// BreadcrumbLevel only where severity matters (guard trip → Warning).</summary>
	public static void Breadcrumb(string message, string category,
		IDictionary<string, string>? data = null,
		BreadcrumbLevel level = BreadcrumbLevel.Info)
	{
		try { SentrySdk.AddBreadcrumb(message, category, null, data, level); }
		catch { }
	}

	/// <summary>A caught/unexpected exception, captured exactly once with structured scope.</summary>
	public static void Capture(Exception exception, string operation, int? userId = null)
	{
		try
		{
			// The breadcrumb is added before the capture so it is included in the captured event's
			// trail.
			Breadcrumb($"Exception in {operation}: {exception.Message}", CatError,
				level: BreadcrumbLevel.Error);
			SentrySdk.CaptureException(exception, scope =>
			{
				scope.SetTag("sp.operation", operation);
				// The user tag is set only when an id is given, so anonymous events carry no
				// placeholder.
				if (userId is not null)
					scope.SetTag("sp.user_id", userId.Value.ToString());
			});
		}
		catch { }
	}

	/// <summary>Structured message for a non-exception load failure.</summary>
	public static void CaptureLoadFailure(string operation, string outcome,
		string? errorMessage, string? wrapperStatus, int httpStatus,
		DateTime? startDate, DateTime? endDate, int? userId = null)
	{
		try
		{
			SentrySdk.CaptureMessage($"schichtplaner.{operation}_failed: {outcome}", scope =>
			{
				scope.SetTag("sp.operation", operation);
				scope.SetTag("sp.outcome", outcome);
				if (userId is not null)
					scope.SetTag("sp.user_id", userId.Value.ToString());
				// Missing strings are stored as empty extras so the keys are always present on the
				// event.
				scope.SetExtra("error_message", errorMessage ?? string.Empty);
				scope.SetExtra("wrapper_status", wrapperStatus ?? string.Empty);
				scope.SetExtra("http_status", httpStatus);
				// Dates are reduced to their day, e.g. a range start at 14:30 is sent as just its
				// yyyy-MM-dd date.
				if (startDate is not null) scope.SetExtra("start_date", startDate.Value.ToString("yyyy-MM-dd"));
				if (endDate is not null) scope.SetExtra("end_date", endDate.Value.ToString("yyyy-MM-dd"));
			}, SentryLevel.Warning);
		}
		catch { }
	}

	/// <summary>Terminal-failure policy: transport error with an exception → capture once;
	/// offline / HTTP / server failure → structured message; anything else → nothing.</summary>
	public static void CaptureFetchFailure(string operation, string outcome,
		string? errorMessage, string? wrapperStatus, int httpStatus,
		Exception? lastException, DateTime? rangeFrom = null, DateTime? rangeTo = null,
		int? userId = null)
	{
		try
		{
			// A transport error with no exception falls through to nothing, as do cancelled,
			// null_data, empty_data, ok and unknown.
			if (outcome == OutcomeTransportError && lastException is not null)
				Capture(lastException, operation, userId);
			else if (outcome is OutcomeOffline or OutcomeHttpError or OutcomeServerError)
				CaptureLoadFailure(operation, outcome, errorMessage, wrapperStatus, httpStatus,
					rangeFrom, rangeTo, userId);
		}
		catch { }
	}

	/// <summary>Guard trip: Warning breadcrumb and a warning log.</summary>
	public static void GuardTripped(string operation, string guard)
	{
		try
		{
			Breadcrumb($"Guard tripped in {operation}: {guard}", CatTag, level: BreadcrumbLevel.Warning);
			LogWarning("schichtplaner.guard_tripped", log =>
			{
				log.SetAttribute("operation", operation);
				log.SetAttribute("guard", guard);
			});
		}
		catch { }
	}

	// Structured Sentry logs; level 0 = info, 1 = warning, 2 = error.
	public static void LogInfo(string message, Action<SentryLog>? attributes = null) =>
		EmitLog(0, message, attributes);

	public static void LogWarning(string message, Action<SentryLog>? attributes = null) =>
		EmitLog(1, message, attributes);

	public static void LogError(string message, Action<SentryLog>? attributes = null) =>
		EmitLog(2, message, attributes);

	private static void EmitLog(int level, string message, Action<SentryLog>? attributes)
	{
		try
		{
			// The overloads with and without attributes are kept apart so a null callback is never
			// passed to the SDK.
			if (attributes is null)
			{
				switch (level)
				{
					case 1: SentrySdk.Logger.LogWarning(message); break;
					case 2: SentrySdk.Logger.LogError(message); break;
					// Any level other than 1 or 2 is logged as info.
					default: SentrySdk.Logger.LogInfo(message); break;
				}
			}
			else
			{
				switch (level)
				{
					case 1: SentrySdk.Logger.LogWarning(attributes, message); break;
					case 2: SentrySdk.Logger.LogError(attributes, message); break;
					default: SentrySdk.Logger.LogInfo(attributes, message); break;
				}
			}
		}
		catch { }
	}

	/// <summary>Classify a loader's <see cref="PostData{T}"/> result for active span tagging:
	/// payloadReturned = the loader had a non-null Result (= "ok"); otherwise the PostData members
	/// distinguish offline / cancelled / transport_error / http_error / server_error.</summary>
	public static (string outcome, string? error, string? wrapper, int status) DescribeFetch<T>(
		PririDex.Infrastructure.Data.PostData<T> postData, bool payloadReturned)
	{
		try
		{
			var last = postData.GetLastResponse();
			var ex = postData.GetLastException();
			// A missing HTTP status becomes -1, e.g. a request that never got a response reports
			// -1.
			int httpCode = (int?)postData.GetLastHttpStatusCode() ?? -1;
			string? status = last?.StatusCode;
			string? error = last?.ErrorMessage;

			// Order matters: a returned payload wins over everything, and offline is checked
			// before exceptions so an offline failure is never counted as a transport error.
			if (payloadReturned) return (OutcomeOk, error, status, httpCode);
			if (postData.WasOffline) return (OutcomeOffline, null, null, -1);
			if (ex is OperationCanceledException) return (OutcomeCancelled, null, null, httpCode);
			if (ex is not null) return (OutcomeTransportError, ex.Message, status, httpCode);
			// A response without payload or exception means the server answered but reported an
			// error.
			if (last is not null) return (OutcomeServerError, error, status, httpCode);
			// With no response and no exception, only the HTTP status is left to explain the
			// failure.
			return (OutcomeHttpError, null, null, httpCode);
		}
		catch { return (OutcomeUnknown, null, null, -1); }
	}

}
