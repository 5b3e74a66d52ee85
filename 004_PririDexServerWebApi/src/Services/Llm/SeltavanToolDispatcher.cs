/*
 * Runs one named chat tool: ExecuteAsync picks a handler by exact name, and each handler checks
 * the JSON argument string, calls one injected service and wraps that service's response in an
 * envelope whose status is the string "200", serialized into a tool result. Failures use one error
 * envelope. Unknown names give 404, bad arguments give 400, exceptions that LlmErrorMapper
 * recognizes keep their mapped status, cancellation of the caller's token is rethrown, and any
 * other exception is logged and becomes a 500 result. Query and aggregate results also carry
 * evidence with at most 20 distinct identifiers. Open-view results carry a view outcome of
 * accepted, unknown, failed or noClient.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using PririDex.Common.Requests;
using PririDex.Common.Requests.Llm;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Globalization;

namespace PririDex.Server.WebApi.Services.Llm;

/// <summary>
/// Executes one deterministic Seltavan chat tool and wraps it in its public result envelope.
/// </summary>
public sealed class SeltavanToolDispatcher : ISeltavanToolDispatcher
{
    /// <summary>
    /// Maximum number of evidence identifiers exposed for one successful query or aggregate tool.
    /// </summary>
    public const int MaxEvidenceIdentifiers = 20;

    /// <summary>
    /// Error code for an unsupported tool name.
    /// </summary>
    public const string UnknownToolErrorCode = "UNKNOWN_TOOL";

    /// <summary>
    /// Error code for a tool call whose arguments are not a typed object for that tool.
    /// </summary>
    public const string InvalidArgumentsErrorCode = "INVALID_ARGUMENTS";

    /// <summary>
    /// Error code for an uncategorized internal failure.
    /// </summary>
    public const string InternalErrorCode = "INTERNAL_ERROR";

    /// <summary>
    /// Error code for an open-view delivery whose final client outcome could not be observed.
    /// </summary>
    public const string ClientDeliveryUnknownErrorCode = "CLIENT_DELIVERY_UNKNOWN";

    /// <summary>
    /// The client accepted the open-view request.
    /// </summary>
    public const string ViewAccepted = "accepted";

    /// <summary>
    /// The outcome of the open-view request could not be observed.
    /// </summary>
    public const string ViewUnknown = "unknown";

    /// <summary>
    /// View outcome set when delivery throws LlmOpenViewDeliveryException and OutcomeUncertain is
    /// false.
    /// </summary>
    public const string ViewFailed = "failed";

    /// <summary>
    /// View outcome set when the invocation has no Origin or the open-view service throws
    /// LlmNoClientConnectedException.
    /// </summary>
    public const string ViewNoClient = "noClient";

    /// <summary>
    /// Tool names are matched exactly and case-sensitively by the constant patterns in
    /// ExecuteAsync; QueryName and AggregateName are also written into evidence as the tool name.
    /// </summary>
    private const string WhoAmIName = "seltavan_whoami";

    private const string DescribeSchemaName = "seltavan_describe_schema";

    private const string DescribeProfileCardName = "seltavan_describe_profilecard";

    private const string GetLookupValuesName = "seltavan_get_lookup_values";

    private const string QueryName = "seltavan_query";

    private const string AggregateName = "seltavan_aggregate";

    private const string OpenViewName = "seltavan_open_view";

    /// <summary>
    /// Each injected service is used by exactly one handler: the client resolver serves only WhoAmI
    /// and the others serve their like-named tool.
    /// </summary>
    private readonly ILlmSchemaService _schemaService;

    private readonly ILlmProfileCardService _profileCardService;

    private readonly ILlmLookupService _lookupService;

    private readonly ILlmQueryService _queryService;

    private readonly ILlmAggregateService _aggregateService;

    private readonly ILlmOpenViewService _openViewService;

    private readonly ILlmClientResolver _clientResolver;

    private readonly ILogger<SeltavanToolDispatcher> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="SeltavanToolDispatcher"/> class.
    /// </summary>
    public SeltavanToolDispatcher(
        ILlmSchemaService schemaService,
        ILlmProfileCardService profileCardService,
        ILlmLookupService lookupService,
        ILlmQueryService queryService,
        ILlmAggregateService aggregateService,
        ILlmOpenViewService openViewService,
        ILlmClientResolver clientResolver,
        ILogger<SeltavanToolDispatcher> logger)
    {
        _schemaService = schemaService;
        _profileCardService = profileCardService;
        _lookupService = lookupService;
        _queryService = queryService;
        _aggregateService = aggregateService;
        _openViewService = openViewService;
        _clientResolver = clientResolver;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<SeltavanToolResult> ExecuteAsync(
        LlmCallerContext caller,
        SeltavanToolInvocation invocation,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(caller);
        ArgumentNullException.ThrowIfNull(invocation);

        // A null tool name becomes empty, so it reaches the unknown-tool arm and Failure always
        // gets a non-null tool string.
        var toolName = invocation.ToolName ?? string.Empty;
        try
        {
            // An unknown name returns a 404 failure result directly rather than throwing, so none
            // of the catch clauses below run for it.
            return toolName switch
            {
                WhoAmIName => await WhoAmIAsync(caller, invocation, ct),
                DescribeSchemaName => DescribeSchema(caller, invocation),
                DescribeProfileCardName => await DescribeProfileCardAsync(caller, invocation, ct),
                GetLookupValuesName => GetLookupValues(caller, invocation),
                QueryName => await QueryAsync(caller, invocation, ct),
                AggregateName => await AggregateAsync(caller, invocation, ct),
                OpenViewName => await OpenViewAsync(caller, invocation, ct),
                _ => Failure(toolName, StatusCodes.Status404NotFound, UnknownToolErrorCode, "Das Werkzeug ist unbekannt."),
            };
        }
        catch (Exception exception) when (LlmErrorMapper.Map(exception) is { } mapped)
        {
            // This filter is tested first, so any exception the mapper recognizes becomes a
            // failure result, cancellations included; only exceptions it maps to null go on to the
            // clauses below.
            return Failure(toolName, mapped.HttpStatus, mapped.ErrorCode, mapped.Message, mapped.Errors);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of the caller's own token propagates; an
            // OperationCanceledException raised while ct is not cancelled falls to the generic 500
            // branch.
            throw;
        }
        catch (Exception exception)
        {
            // Only names from SeltavanToolCatalog are logged, so an arbitrary model-supplied tool
            // name never reaches the log. The exception message is left out; only its type and
            // stack trace are written.
            _logger.LogError(
                "Chat tool {Tool} failed unexpectedly: {ExceptionType}{NewLine}{StackTrace}",
                SeltavanToolCatalog.All.Any(entry => entry.Name == toolName) ? toolName : "unknown_tool",
                exception.GetType().FullName,
                Environment.NewLine,
                exception.StackTrace);
            // The result carries the tool name as supplied, even though the log line above
            // replaces names missing from the catalog.
            return Failure(toolName, StatusCodes.Status500InternalServerError, InternalErrorCode, "Das Werkzeug ist intern fehlgeschlagen.");
        }
    }

    private async Task<SeltavanToolResult> WhoAmIAsync(
        LlmCallerContext caller,
        SeltavanToolInvocation invocation,
        CancellationToken ct)
    {
        // Blank arguments pass with a default element whose ValueKind is Undefined, so the
        // property check is skipped; "{}" also passes, while any object with a property, such as
        // {"x":1}, is rejected.
        if (!TryParseObject(invocation.ArgumentsJson, allowBlank: true, out var arguments) ||
            (arguments.ValueKind == JsonValueKind.Object && arguments.EnumerateObject().Any()))
        {
            return InvalidArguments(invocation.ToolName);
        }

        // The invocation's Origin is passed through unchanged and may be null here, unlike in
        // OpenViewAsync.
        var response = await LlmWhoAmI.DescribeAsync(caller, _clientResolver, ct, invocation.Origin);
        var envelope = new SeltavanApiResponse<LlmWhoAmIResponse>
        {
            StatusCode = StatusCodes.Status200OK.ToString(CultureInfo.InvariantCulture),
            Response = response,
        };
        return Success(invocation.ToolName, envelope);
    }

    private SeltavanToolResult DescribeSchema(LlmCallerContext caller, SeltavanToolInvocation invocation)
    {
        // Blank arguments bind as "{}", so Search, Skip, Take and ClassIds are all null and the
        // service applies its own defaults.
        if (!TryBind<DescribeSchemaArguments>(invocation.ArgumentsJson, allowBlank: true, out var arguments))
        {
            return InvalidArguments(invocation.ToolName);
        }

        // The request's first field is null; the caller's token is passed separately as the second
        // argument.
        var response = _schemaService.Describe(
            new LlmDescribeSchemaRequest(null, arguments.Search, arguments.Skip, arguments.Take, arguments.ClassIds),
            caller.Token);
        var envelope = new SeltavanApiResponse<LlmDescribeSchemaResponse>
        {
            StatusCode = StatusCodes.Status200OK.ToString(CultureInfo.InvariantCulture),
            Response = response,
        };
        return Success(invocation.ToolName, envelope);
    }

    private async Task<SeltavanToolResult> DescribeProfileCardAsync(
        LlmCallerContext caller,
        SeltavanToolInvocation invocation,
        CancellationToken ct)
    {
        // Blank arguments are not allowed, and a body without "class" fails because JsonRequired
        // makes the deserializer throw JsonException, which TryBind turns into false.
        if (!TryBind<ProfileCardArguments>(invocation.ArgumentsJson, allowBlank: false, out var arguments))
        {
            return InvalidArguments(invocation.ToolName);
        }

        var response = await _profileCardService.DescribeAsync(
            new LlmDescribeProfileCardRequest(null, arguments.Class),
            caller,
            ct);

        var envelope = new SeltavanApiResponse<LlmDescribeProfileCardResponse>
        {
            StatusCode = StatusCodes.Status200OK.ToString(CultureInfo.InvariantCulture),
            Response = response,
        };
        return Success(invocation.ToolName, envelope);
    }

    private SeltavanToolResult GetLookupValues(LlmCallerContext caller, SeltavanToolInvocation invocation)
    {
        // JsonRequired only demands that the property appears, so {"class":1,"column":null} binds;
        // the null check then rejects that explicit null.
        if (!TryBind<LookupArguments>(invocation.ArgumentsJson, allowBlank: false, out var arguments) ||
            arguments.Column is null)
        {
            return InvalidArguments(invocation.ToolName);
        }

        var result = _lookupService.GetValues(
            new LlmGetLookupValuesRequest(null, arguments.Class, arguments.Column),
            caller.Token);
        // Only the Values list of the lookup result reaches the envelope; any other members of the
        // result are dropped.
        var envelope = new SeltavanApiResponse<IReadOnlyList<LlmLookupValue>>
        {
            StatusCode = StatusCodes.Status200OK.ToString(CultureInfo.InvariantCulture),
            Response = result.Values,
        };
        return Success(invocation.ToolName, envelope);
    }

    private async Task<SeltavanToolResult> QueryAsync(
        LlmCallerContext caller,
        SeltavanToolInvocation invocation,
        CancellationToken ct)
    {
        // Arguments stay a raw JsonElement and are handed to the query service, so this method
        // checks only that they form one JSON object.
        if (!TryParseObject(invocation.ArgumentsJson, allowBlank: false, out var arguments))
        {
            return InvalidArguments(invocation.ToolName);
        }

        var result = await _queryService.ExecuteAsync(
            caller,
            new LlmExecuteQueryRequest(caller.Token, arguments, null, null),
            ct);
        var envelope = new LlmQueryApiResponse
        {
            StatusCode = StatusCodes.Status200OK.ToString(CultureInfo.InvariantCulture),
            Response = result.Response,
        };
        // Evidence is derived from the same response placed in the envelope, so its row count and
        // identifiers match what the model sees.
        return Success(invocation.ToolName, envelope, BuildQueryEvidence(result.Response));
    }

    private async Task<SeltavanToolResult> AggregateAsync(
        LlmCallerContext caller,
        SeltavanToolInvocation invocation,
        CancellationToken ct)
    {
        if (!TryParseObject(invocation.ArgumentsJson, allowBlank: false, out var arguments))
        {
            return InvalidArguments(invocation.ToolName);
        }

        var result = await _aggregateService.ExecuteAsync(
            caller,
            new LlmExecuteAggregateRequest(caller.Token, arguments),
            ct);
        var envelope = new LlmAggregateApiResponse
        {
            StatusCode = StatusCodes.Status200OK.ToString(CultureInfo.InvariantCulture),
            Response = result.Response,
        };
        // The service's SourceClassName takes precedence for the evidence class name;
        // BuildAggregateEvidence falls back to column metadata only when it is null.
        return Success(
            invocation.ToolName,
            envelope,
            BuildAggregateEvidence(result.Response, result.SourceClassName));
    }

    private async Task<SeltavanToolResult> OpenViewAsync(
        LlmCallerContext caller,
        SeltavanToolInvocation invocation,
        CancellationToken ct)
    {
        if (!TryBind<OpenViewArguments>(invocation.ArgumentsJson, allowBlank: false, out var arguments))
        {
            return InvalidArguments(invocation.ToolName);
        }

        // Without an origin the service is not called at all; the message comes from a fresh
        // LlmNoClientConnectedException, so it matches the text of the thrown case below.
        if (invocation.Origin is null)
        {
            return Failure(
                invocation.ToolName,
                StatusCodes.Status409Conflict,
                "NO_CLIENT_CONNECTED",
                new LlmNoClientConnectedException().Message,
                view: new SeltavanToolViewOutcome(ViewNoClient, null));
        }

        try
        {
            var result = await _openViewService.OpenAsync(
                caller,
                new LlmOpenViewRequest(null, arguments.Query, arguments.ViewName),
                invocation.Origin,
                ct);
            var envelope = new LlmOpenViewApiResponse
            {
                StatusCode = StatusCodes.Status200OK.ToString(CultureInfo.InvariantCulture),
                Response = result.Response,
            };
            // Open-view evidence names a class only when the result resolved exactly one class id,
            // and it never reports a count, truncation or identifiers.
            return Success(
                invocation.ToolName,
                envelope,
                new SeltavanToolEvidence(
                    invocation.ToolName,
                    result.ClassIds.Count == 1 ? result.ClassIds[0] : null,
                    null,
                    null,
                    false,
                    Array.Empty<string>()),
                new SeltavanToolViewOutcome(ViewAccepted, result.Response.ViewName));
        }
        catch (LlmNoClientConnectedException exception)
        {
            // A client that disconnects during delivery yields the same 409 result and noClient
            // outcome as a missing origin.
            return Failure(
                invocation.ToolName,
                StatusCodes.Status409Conflict,
                "NO_CLIENT_CONNECTED",
                exception.Message,
                view: new SeltavanToolViewOutcome(ViewNoClient, null));
        }
        catch (LlmOpenViewDeliveryException exception) when (exception.OutcomeUncertain)
        {
            // This filtered clause must stay above the unfiltered one, or uncertain deliveries
            // would be reported as plain failures; the fixed message asks the model not to send
            // the request again.
            return Failure(
                invocation.ToolName,
                StatusCodes.Status502BadGateway,
                ClientDeliveryUnknownErrorCode,
                "Es ist unklar, ob die Sicht im Client geöffnet wurde. Bitte nicht erneut senden.",
                view: new SeltavanToolViewOutcome(ViewUnknown, null));
        }
        catch (LlmOpenViewDeliveryException exception)
        {
            // Here the delivery failed with a known outcome, so the exception's own message is
            // returned with view outcome failed.
            return Failure(
                invocation.ToolName,
                StatusCodes.Status502BadGateway,
                "CLIENT_DELIVERY_FAILED",
                exception.Message,
                view: new SeltavanToolViewOutcome(ViewFailed, null));
        }
    }

    /// <summary>
    /// Picks an identifier column: CN_ID if present, read as text; otherwise OBJECT_ID, then ID,
    /// then column 0, read only as integers. For columns [NAME, OBJECT_ID], index 1 is used and
    /// only integral values count.
    /// </summary>
    private static SeltavanToolEvidence BuildQueryEvidence(LlmQueryResponse response)
    {
        // Only the first resolved class is reported, even when the query resolved several.
        var resolvedClass = response.Resolved.Classes.FirstOrDefault();
        var idIndex = IndexOfColumn(response, "CN_ID");
        var textIdentifier = idIndex >= 0;
        if (idIndex < 0)
        {
            idIndex = IndexOfColumn(response, "OBJECT_ID");
        }

        if (idIndex < 0)
        {
            // Math.Max turns a missing ID column (-1) into column 0, so some column is always
            // tried; string values there yield no identifiers in numeric mode.
            idIndex = Math.Max(IndexOfColumn(response, "ID"), 0);
        }

        var identifiers = new List<string>();
        foreach (var row in response.Rows)
        {
            // The limit is checked before each row, so at most MaxEvidenceIdentifiers are
            // collected and later rows are not read.
            if (identifiers.Count >= MaxEvidenceIdentifiers)
            {
                break;
            }

            // Rows shorter than the chosen index are skipped rather than indexed out of range.
            if (idIndex >= row.Length)
            {
                continue;
            }

            var formatted = textIdentifier
                ? TryFormatTextIdentifier(row[idIndex], out var value) ? value : null
                : TryFormatWholeNumber(row[idIndex], out value) ? value : null;
            // Empty and repeated identifiers are skipped, so the list keeps first-seen order; the
            // linear Contains check runs over at most 20 entries.
            if (formatted is not null and { Length: > 0 } && !identifiers.Contains(formatted))
            {
                identifiers.Add(formatted);
            }
        }

        // RowCount and Truncated are copied straight from the response, so the count may describe
        // more rows than the identifiers cover.
        return new SeltavanToolEvidence(
            QueryName,
            resolvedClass?.ClassId,
            resolvedClass?.Name,
            response.RowCount,
            response.Truncated,
            identifiers);
    }

    private static SeltavanToolEvidence BuildAggregateEvidence(
        LlmAggregateResponse response,
        string? sourceClassName)
    {
        // Gathers every column referenced by metrics, group-bys and the optional date histogram; a
        // missing histogram adds a null entry, which the lookup below skips.
        var columns = response.Metrics
            .Select(metric => metric.Column)
            .Concat(response.Resolved.GroupBy)
            .Append(response.Resolved.DateHistogram?.Column)
            .ToArray();
        // Falls back to the first referenced column whose ClassId equals the resolved class id; if
        // none matches, the class name stays null.
        var className = sourceClassName
            ?? columns.FirstOrDefault(column =>
                    column is not null &&
                    column.ClassId == response.Resolved.ClassId)?
                .ClassName;
        // The kind comparison is exact and case-sensitive, so only a metric of kind "count"
        // supplies the evidence count; without one the count is null.
        var countMetric = response.Metrics
            .FirstOrDefault(metric => metric.Kind == "count");
        // Object ids from all evidence buckets are flattened, de-duplicated, cut to the first 20
        // and formatted invariantly; null Evidence gives an empty list.
        var identifiers = (response.Evidence ?? [])
            .SelectMany(bucket => bucket.ObjectIds)
            .Distinct()
            .Take(MaxEvidenceIdentifiers)
            .Select(id => id.ToString(CultureInfo.InvariantCulture))
            .ToArray();

        // The truncation flag is true if any single group reports truncation.
        return new SeltavanToolEvidence(
            AggregateName,
            response.Resolved.ClassId,
            className,
            countMetric?.Value,
            response.Groups.Any(group => group.Truncated),
            identifiers);
    }

    /// <summary>
    /// Returns the index of the first column whose name matches ignoring case, so "cn_id" matches
    /// CN_ID, or -1 when none does.
    /// </summary>
    private static int IndexOfColumn(LlmQueryResponse response, string name)
    {
        for (var index = 0; index < response.Columns.Count; index++)
        {
            if (string.Equals(response.Columns[index].Name, name, StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Integral values are accepted first; otherwise only a string that is 1 to 64 characters long
    /// after trimming and has no control characters qualifies, and other types such as Guid or
    /// double fail.
    /// </summary>
    private static bool TryFormatTextIdentifier(object? value, out string identifier)
    {
        if (TryFormatWholeNumber(value, out identifier))
        {
            return true;
        }

        identifier = (value as string)?.Trim() ?? string.Empty;
        return identifier.Length is > 0 and <= 64 &&
            identifier.All(character => !char.IsControl(character));
    }

    /// <summary>
    /// Only integral CLR types count, so decimal, double and float values fail even when whole;
    /// negative values are kept with their minus sign.
    /// </summary>
    private static bool TryFormatWholeNumber(object? value, out string identifier)
    {
        if (value is int or long or short or byte or ushort or uint or ulong or sbyte)
        {
            identifier = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            return identifier.Length > 0;
        }

        identifier = string.Empty;
        return false;
    }

    /// <summary>
    /// Blank or null input returns allowBlank with a default element; any root other than an
    /// object, such as an array or a number, is rejected.
    /// </summary>
    private static bool TryParseObject(string? argumentsJson, bool allowBlank, out JsonElement document)
    {
        document = default;
        if (string.IsNullOrWhiteSpace(argumentsJson))
        {
            return allowBlank;
        }

        try
        {
            using var parsed = JsonDocument.Parse(argumentsJson);
            if (parsed.RootElement.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            // Clone is needed because the JsonDocument is disposed when this block exits, and an
            // uncloned element would still depend on its buffers.
            document = parsed.RootElement.Clone();
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Deserialization failures, including a missing JsonRequired property, appear as JsonException
    /// and become false; a literal "null" body deserializes to null and also returns false.
    /// </summary>
    private static bool TryBind<T>(
        string? argumentsJson,
        bool allowBlank,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out T? arguments)
        where T : class
    {
        // With allowBlank, "" or "  " becomes "{}"; without it, the blank text is deserialized as
        // is and throws JsonException, so blank input fails.
        var json = string.IsNullOrWhiteSpace(argumentsJson) && allowBlank ? "{}" : argumentsJson ?? string.Empty;
        try
        {
            arguments = JsonSerializer.Deserialize<T>(json, ArgumentOptions);
            return arguments is not null;
        }
        catch (JsonException)
        {
            arguments = null;
            return false;
        }
    }

    /// <summary>
    /// All handlers report bad arguments with the same 400 status, code and fixed message, so the
    /// model cannot tell which field was wrong.
    /// </summary>
    private static SeltavanToolResult InvalidArguments(string tool)
    {
        return Failure(tool, StatusCodes.Status400BadRequest, InvalidArgumentsErrorCode, "Die Argumente des Werkzeugs sind ungültig.");
    }

    /// <summary>
    /// The envelope is serialized with its runtime type so that properties of the concrete envelope
    /// class are kept; the error code and message are null on success.
    /// </summary>
    private static SeltavanToolResult Success(
        string tool,
        object envelope,
        SeltavanToolEvidence? evidence = null,
        SeltavanToolViewOutcome? view = null)
    {
        return new SeltavanToolResult(
            true,
            tool,
            JsonSerializer.SerializeToElement(envelope, envelope.GetType(), PayloadOptions),
            null,
            null,
            evidence,
            view);
    }

    /// <summary>
    /// Every failure uses the LlmQueryApiResponse shape whatever the tool, and failures never carry
    /// evidence, only an optional view outcome.
    /// </summary>
    private static SeltavanToolResult Failure(
        string tool,
        int httpStatus,
        string errorCode,
        string message,
        IReadOnlyList<LlmQueryErrorResponse>? errors = null,
        SeltavanToolViewOutcome? view = null)
    {
        var envelope = new LlmQueryApiResponse
        {
            StatusCode = httpStatus.ToString(CultureInfo.InvariantCulture),
            ErrorCode = errorCode,
            ErrorMessage = message,
            Errors = errors,
        };

        return new SeltavanToolResult(
            false,
            tool,
            JsonSerializer.SerializeToElement(envelope, PayloadOptions),
            errorCode,
            message,
            null,
            view);
    }

    /// <summary>
    /// Web defaults give camelCase property names in the serialized payloads.
    /// </summary>
    private static readonly JsonSerializerOptions PayloadOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// On top of web defaults, names stay camelCase but become case-sensitive, and numbers must be
    /// JSON numbers: "skip":"5", "Search" or any unknown property makes binding fail.
    /// </summary>
    private static readonly JsonSerializerOptions ArgumentOptions = new(JsonSerializerDefaults.Web)
    {
        AllowTrailingCommas = false,
        NumberHandling = JsonNumberHandling.Strict,
        PropertyNameCaseInsensitive = false,
        ReadCommentHandling = JsonCommentHandling.Disallow,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };

    /// <summary>
    /// All members are optional, so blank arguments bind to an instance with every field null.
    /// </summary>
    private sealed class DescribeSchemaArguments
    {
        public string? Search { get; set; }

        public int? Skip { get; set; }

        public int? Take { get; set; }

        public int[]? ClassIds { get; set; }
    }

    /// <summary>
    /// Class is kept as a raw JsonElement, so any JSON value is passed unchanged to the profile
    /// card service.
    /// </summary>
    private sealed class ProfileCardArguments
    {
        [JsonRequired]
        public JsonElement Class { get; set; }
    }

    /// <summary>
    /// Both properties must appear; Column may still arrive as null, which GetLookupValues rejects
    /// after binding.
    /// </summary>
    private sealed class LookupArguments
    {
        [JsonRequired]
        public JsonElement Class { get; set; }

        [JsonRequired]
        public string? Column { get; set; }
    }

    /// <summary>
    /// Query must appear and is forwarded as a raw JsonElement; ViewName may be omitted and then
    /// stays null.
    /// </summary>
    private sealed class OpenViewArguments
    {
        [JsonRequired]
        public JsonElement Query { get; set; }

        public string? ViewName { get; set; }
    }
}
