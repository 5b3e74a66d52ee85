using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PririDex.Common.Infrastructure;
using PririDex.Common.Icons;
using PririDex.Common.Identity;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.Services;
using PririDex.Infrastructure.Data;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.Common.DisplaySettings;
using System.Globalization;
using System.Net.Http;
using PririDex.Common.Serialization;
using System.Xml.Linq;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Exception = System.Exception;
using Environment = System.Environment;

namespace PririDex.SharedComponents.Controls;

/// <summary>
/// AI chat dialog rendered as a modal window with a title bar, or chromeless when embedded.
/// Shows a Telerik chat with the conversation and owns the cancellable, timed request/response exchange with the AI API.
/// </summary>
/// <seealso cref="PririDex.SharedComponents.Core.SeltavanComponentBase" />
public class SmAiChatWindow : SeltavanComponentBase
{
    [Inject] private IHttpClientFactory HttpClientFactory { get; set; }

    [Inject] private IAccountManagement StateProvider { get; set; }

    [Inject] private IImageCacheService ImageCacheService { get; set; }

    [Inject] private IHelperService HelperService { get; set; }

    [Inject] private ICameraService CameraService { get; set; }

    [Inject] private SplashScreenHandler Splash { get; set; }

    [Inject] private MemoryLogger Logger { get; set; }

    [Inject] private ThemeFactory ThemesFactory { get; set; }

    [Inject] private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; }

    [Inject] private OptionsWindowHandler OptionsWindowHandling { get; set; }

    [Inject] private ClipboardService ClipboardService { get; set; }

    [Inject] private BasicObjectManager Bom { get; set; }

    [Inject] private ISeltavanClientClient SeltavanClient { get; set; }

    [Inject] private IJSRuntime Js { get; set; }

    /// <summary>
    /// When <c>true</c> the chat runs as a tab inside the application shell: no title bar and the chat fills the view port.
    /// With <c>false</c> it keeps its own <see cref="SmModalMessageWindow"/> title bar so it can act as a modal dialog
    /// (see <see cref="ShowChatAsync"/>).
    /// </summary>
    [Parameter]
    public bool Embedded { get; set; }

    /// <summary>
    /// Fires when the answer reports that a view change proposed by the assistant has been accepted,
    /// so the host can re-initialize its lists.
    /// </summary>
    [Parameter]
    public EventCallback OnViewAccepted { get; set; }

    /// <summary>
    /// Fires when the window is closed via the title bar or the close button, so the host can drop its reference
    /// (see <see cref="CloseWindow"/>).
    /// </summary>
    [Parameter]
    public EventCallback OnClosed { get; set; }

    private SmModalMessageWindow _baseWindow;
    private TelerikChat<AiChatMessage> _chat;
    private readonly List<AiChatMessage> _messages = new();
    private readonly AiChatRequestOwner _owner = new();
    private static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(200);
    private static readonly TimeSpan FireAndForgetTimeout = TimeSpan.FromSeconds(3);
    private bool _mobileMode;
    private bool _busy;
    private bool _disposed;
    private bool _closeSent;
    private int _idSeed;
    // Turns sent in the current conversation; reported to telemetry.
    private int _sentTurns;

    private const string UserAuthorId = "user";
    private const string AssistantAuthorId = "assistant";

    // Server-assigned conversation id; carried into every follow-up question so the API can continue the conversation.
    private string _conversationId;

    // Last answer, whose artefacts are shown to the user beneath the chat.
    private AiChatResponse _lastResponse;

    // Evidence strip and view outcome: a bounded height with internal scrolling, so they can never push the button bar
    // below the visible area. Keep in sync with the .ai-chat-evidence and .ai-chat-view-outcome rules in the style block.
    private const int EvidenceMaxHeightPx = 96;
    private const int ViewOutcomeMaxHeightPx = 48;

    // Space kept between the Telerik chat and the artefact regions below it; included in ReservedRegionHeightPx.
    private const int RegionMarginPx = 8;

    /// <summary>
    /// Example for the desktop dialog with evidence and a view outcome: 520 - (96 + 8 + 48 + 8) =
    /// 360px of chat height.
    /// </summary>
    private string ChatHeight => Embedded
        ? $"calc(100vh - 64px - {ReservedRegionHeightPx}px)"
        : MobileMode
            ? $"calc(70vh - {ReservedRegionHeightPx}px)"
            : $"{520 - ReservedRegionHeightPx}px";

    // Footprint of the artefact regions beneath the chat, summed from their fixed px maxima plus the RegionMarginPx each.
    private int ReservedRegionHeightPx
    {
        get
        {
            // Mirrors the condition BuildWindowContent uses for the evidence strip; if they drift
            // apart, the chat either leaves a gap or is pushed over the button bar.
            var evidence = _lastResponse is { Evidence.Count: > 0 } or { ModelContextTruncated: true }
                ? EvidenceMaxHeightPx + RegionMarginPx
                : 0;

            var proposal = _lastResponse?.View is not null
                ? ViewOutcomeMaxHeightPx + RegionMarginPx
                : 0;

            return evidence + proposal;
        }
    }

    /// <summary>
    /// Sets the <see cref="MobileMode"/> property and re-renders, since the Telerik chat's height depends on it.
    /// </summary>
    private bool MobileMode
    {
        set
        {
            _mobileMode = value;
            // The chat height is a parameter computed on each render, so a change of media query
            // state needs a new render to take effect.
            StateHasChanged();
        }
        get => _mobileMode;
    }

    /// <summary>
    /// Shows the chat window (as a dialog, or simply re-rendering a tab in the embedded case) and seeds the greeting on first use.
    /// Might be called multiple times.
    /// </summary>
    public async Task ShowChatAsync()
    {
        if (_messages.Count == 0)
        {
            AppendAssistantMessage("Hallo! Fragen Sie mich zu Ihren CalmeLor-Daten, z. B. „Wie viele offene Arbeitsaufträge gibt es?“", false);
        }

        if (_baseWindow is not null)
        {
            _baseWindow.IsVisible = true;
        }

        await InvokeAsync(StateHasChanged);

        // Refreshes after the render so the Telerik chat picks up messages added to the shared
        // list; a null chat on first show is simply skipped.
        _chat?.Refresh(false);
    }

    /// <summary>
    /// Gets the milliseconds elapsed since the given tick count (<see cref="Environment.TickCount64"/>), clamped at zero.
    /// </summary>
    /// <param name="startedAt">The tick count to subtract.</param>
    /// <returns>The elapsed milliseconds.</returns>
    private static long ElapsedMilliseconds(long startedAt) =>
        Math.Max(0, Environment.TickCount64 - startedAt);

    /// <summary>
    /// Describes an artefact the assistant produced: its origin (the class name, or the tool name when none is given)
    /// followed by the element count and the truncation flag.
    /// </summary>
    /// <param name="evidence">The artefact to describe.</param>
    /// <returns>A German one-liner.</returns>
    private static string DescribeEvidence(AiChatEvidence evidence)
    {
        var origin = string.IsNullOrWhiteSpace(evidence.ClassName)
            ? evidence.Tool
            : evidence.ClassName;

        var count = evidence.Count.HasValue
            ? ": " + evidence.Count.Value.ToString(CultureInfo.CurrentCulture)
            : string.Empty;

        return "Quelle: " + origin + count + (evidence.Truncated ? " (gekürzt)" : string.Empty);
    }

    /// <summary>
    /// Handles the close buttons: cancels any running exchange, hides the window and asks the host to drop it
    /// via <see cref="OnClosed"/>.
    /// </summary>
    public async Task CloseWindow()
    {
        await OnCancelAsync();

        if (_baseWindow is not null)
        {
            _baseWindow.IsVisible = false;
        }

        await InvokeAsync(StateHasChanged);

        if (OnClosed.HasDelegate)
        {
            await OnClosed.InvokeAsync();
        }
    }

    /// <summary>
    /// Starts a new conversation: cancels a running request, closes the server conversation and resets the chat.
    /// </summary>
    private async Task OnNewChatAsync()
    {
        // Read before Release, which drops the current request; afterwards its id could no longer
        // be sent to the server.
        var requestId = _owner.CurrentRequestId;
        _owner.Release();

        var cancelUrl = "Ai/CancelChat";
        var cancelRequest = new AiChatCancelRequest
        {
            Token = StateProvider.GetTokenId(),
            ConversationId = _conversationId ?? string.Empty,
            RequestId = requestId
        };
        // A cancel is only useful when a request is in flight within an existing conversation;
        // otherwise nothing is posted.
        FireAndForget(cancelUrl, cancelRequest, requestId is not null && _conversationId is not null);

        // Must run before _conversationId is cleared, because SendClose does nothing once the id
        // is null.
        SendClose();

        _conversationId = null;
        _lastResponse = null;
        _busy = false;
        _sentTurns = 0;
        _messages.Clear();

        AppendAssistantMessage("Neuer Chat gestartet. Fragen Sie mich zu Ihren CalmeLor-Daten.", false);

        await InvokeAsync(StateHasChanged);

        _chat?.Refresh(false);
    }

    /// <summary>
    /// Cancels the running request, if any, and tells the server about it.
    /// </summary>
    private async Task OnCancelAsync()
    {
        var requestId = _owner.CurrentRequestId;

        // Cancel returns false when no request is running, so a second click sends nothing to the
        // server.
        if (!_owner.Cancel())
        {
            return;
        }

        var cancelUrl = "Ai/CancelChat";
        var cancelRequest = new AiChatCancelRequest
        {
            Token = StateProvider.GetTokenId(),
            ConversationId = _conversationId ?? string.Empty,
            RequestId = requestId
        };
        FireAndForget(cancelUrl, cancelRequest, _conversationId is not null);

        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Sends the user's question to the AI API and shows the answer or the reason it failed.
    /// </summary>
    /// <param name="args">The chat's send arguments.</param>
    private async Task OnSendMessageAsync(ChatSendMessageEventArgs args)
    {
        var question = args.Message?.Trim() ?? string.Empty;

        // The _busy check ensures only one question is in flight at a time, which the single
        // typing bubble and the shared _lastResponse depend on.
        if (string.IsNullOrWhiteSpace(question) || _busy)
        {
            return;
        }

        _messages.Add(new AiChatMessage
        {
            Id = NextId(),
            AuthorId = UserAuthorId,
            AuthorName = "Sie",
            Text = question,
            Html = MarkdownRenderer.ToHtml(question),
            Timestamp = DateTime.Now
        });

        var typing = new AiChatMessage
        {
            Id = NextId(),
            AuthorId = AssistantAuthorId,
            AuthorName = "KI-Assistent",
            IsTyping = true,
            Timestamp = DateTime.Now
        };
        _messages.Add(typing);

        var requestId = Guid.NewGuid().ToString();
        // Begin must come before any await: the owner then already knows this request, so a cancel
        // clicked while the first render is running reaches it.
        var ct = _owner.Begin(requestId, SendTimeout);
        _lastResponse = null;
        _busy = true;
        // Counted even when the send fails, because the turn was attempted and the telemetry
        // counter is based on attempts.
        _sentTurns++;

        await RefreshIfAliveAsync(true);

        var startedAt = Environment.TickCount64;
        AiChatResponse response = null;
        string failure = null;
        var outcome = "failed";
        var postData = new PostData<AiChatResponse>(StateProvider);

        try
        {
            var request = new AiChatRequest
            {
                Token = StateProvider.GetTokenId(),
                Message = question,
                ConversationId = _conversationId,
                RequestId = requestId
            };

            using var chatClient = AiChatHttpClient.Create(HttpClientFactory, StateProvider.GetHttpClient().BaseAddress);
            response = await postData.PostDataObject("Ai/Chat", chatClient, request, typeof(AiChatRequest), StandardSerializerOptions.GetOptions(), ct);
        }
        catch (Exception ex)
        {
            failure = "Der KI-Assistent ist derzeit nicht erreichbar.";
            AiChatTelemetry.Capture(ex, "ask", null);
        }

        // The owner is the single source of truth for which request may still touch the chat: a
        // newer send, a new chat or disposal makes this request stale, and its late result must
        // not remove the new typing bubble, overwrite _lastResponse or reset _busy.
        if (_disposed || !_owner.IsCurrent(requestId))
        {
            return;
        }

        // Read before Complete, since completing the request clears the owner's state for it; the
        // flag is what separates a user cancel from a timeout when no response came back.
        var userCancelled = _owner.UserCancelled;
        // Releases the request's cancellation source only after the staleness check, so a stale
        // request never completes the state of its successor.
        _owner.Complete(requestId);
        _messages.Remove(typing);
        _busy = false;

        try
        {
            if (response is not null)
            {
                // Keeps the old id when the answer carries none, so a reply without an id does not
                // end the conversation.
                _conversationId = string.IsNullOrEmpty(response.ConversationId) ? _conversationId : response.ConversationId;
                // Normalized here so the render code and the telemetry call can read
                // Evidence.Count without a null check.
                response.Evidence ??= new List<AiChatEvidence>();
                _lastResponse = response;

                var (text, isProblem) = AiChatPresentation.DescribeStatus(response);
                AppendAssistantMessage(text, isProblem);

                outcome = response.Status switch
                {
                    "answered" or "clarification" or "cancelled" => "completed",
                    "error" => "failed",
                    _ => "unavailable"
                };

                if (response.View?.Outcome == "accepted" && OnViewAccepted.HasDelegate)
                {
                    await OnViewAccepted.InvokeAsync();
                    // Returning skips the status handling that follows but still runs the finally
                    // block, so telemetry and the re-render happen; the host re-initializes its
                    // lists in place of this render.
                    return;
                }
            }
            else
            {
                // The order matters: a user cancel and a timeout both end with an
                // OperationCanceledException, so the user flag must be tested first or a
                // deliberate cancel would be reported as too slow.
                if (userCancelled)
                {
                    failure = "Die Anfrage wurde abgebrochen.";
                    outcome = "completed";
                }
                else if (postData.WasOffline)
                {
                    failure = "Keine Verbindung zum Server.";
                    outcome = "unavailable";
                }
                else if (postData.GetLastException() is OperationCanceledException)
                {
                    failure = "Die Anfrage hat zu lange gedauert und wurde beendet.";
                }
                else
                {
                    // Keeps the unreachable text set by the catch block; only a failure without an
                    // exception falls back to the server's error message.
                    failure ??= postData.GetLastResponse()?.ErrorMessage ?? "Der KI-Assistent ist derzeit nicht erreichbar.";
                    // A status code means the server answered with an HTTP error; without one the
                    // request never got a usable reply.
                    outcome = postData.GetLastHttpStatusCode().HasValue ? "http_error" : "failed";
                }

                AppendAssistantMessage(failure, true);
            }
        }
        finally
        {
            // The current turn is subtracted so telemetry receives the number of earlier turns;
            // after the first question of a conversation this is 0.
            AiChatTelemetry.AskCompleted(outcome, null, _sentTurns - 1, response?.Evidence.Count ?? 0, ElapsedMilliseconds(startedAt));
            await RefreshIfAliveAsync(true);
        }
    }

    /// <summary>
    /// Appends an assistant message rendered from Markdown; problems are prefixed with a warning sign.
    /// </summary>
    /// <param name="markdown">The message text.</param>
    /// <param name="isProblem">Whether the message reports a problem.</param>
    private void AppendAssistantMessage(string markdown, bool isProblem)
    {
        _messages.Add(new AiChatMessage
        {
            Id = NextId(),
            AuthorId = AssistantAuthorId,
            AuthorName = "KI-Assistent",
            Text = markdown,
            Html = MarkdownRenderer.ToHtml(isProblem ? "⚠\uFE0F " + markdown : markdown),
            Timestamp = DateTime.Now
        });
    }

    /// <summary>
    /// Tells the server to close the current conversation, if there is one.
    /// </summary>
    private void SendClose()
    {
        if (_conversationId is null)
        {
            return;
        }

        var closeUrl = "Ai/CloseConversation";
        var closeRequest = new AiChatCloseRequest
        {
            Token = StateProvider.GetTokenId(),
            ConversationId = _conversationId
        };
        FireAndForget(closeUrl, closeRequest, true);
    }

    /// <summary>
    /// Posts the request without awaiting it, bounded by <see cref="FireAndForgetTimeout"/>.
    /// </summary>
    /// <param name="url">The API route.</param>
    /// <param name="request">The request to post.</param>
    /// <param name="hasConversation">Whether there is anything to tell the server; nothing is sent otherwise.</param>
    private void FireAndForget(string url, SeltavanApiRequest request, bool hasConversation)
    {
        if (!hasConversation)
        {
            return;
        }

        try
        {
            var client = StateProvider.GetHttpClient();
            var postData = new PostData<object>(StateProvider);
            // Disposed in the continuation and not with a using block, since the post outlives
            // this method; disposing it early would cancel the request.
            var cts = new CancellationTokenSource(FireAndForgetTimeout);

            // Not awaited so that closing or disposing the window never waits on the server;
            // failures of the post itself are not observed.
            postData.PostDataObject(url, client, request, request.GetType(), StandardSerializerOptions.GetOptions(), cts.Token)
                .ContinueWith(_ => cts.Dispose(), TaskScheduler.Default);
        }
        catch (Exception ex)
        {
            AiChatTelemetry.Capture(ex, "ask", null);
        }
    }

    /// <summary>
    /// Gets the next message id.
    /// </summary>
    /// <returns>The id as a string.</returns>
    private string NextId()
    {
        _idSeed++;
        // The ids only need to be unique within this instance; they are never reset, even by a new
        // chat.
        return _idSeed.ToString();
    }

    /// <summary>
    /// Re-renders the component unless it has been disposed, optionally refreshing the Telerik chat as well.
    /// </summary>
    /// <param name="refreshChat">Whether the chat should be refreshed too.</param>
    private async Task RefreshIfAliveAsync(bool refreshChat)
    {
        if (_disposed)
        {
            return;
        }

        try
        {
            await InvokeAsync(StateHasChanged);

            if (!_disposed && refreshChat)
            {
                _chat?.Refresh(false);
            }
        }
        catch (ObjectDisposedException) when (_disposed)
        {
        }
    }

    /// <summary>
    /// Releases the server-side conversation on disposal: cancels a running request and closes the conversation.
    /// Guarded by <see cref="_closeSent"/> so the dispose paths can both run without sending anything twice.
    /// </summary>
    private void ReleaseOnDispose()
    {
        // Dispose and DisposeAsyncCore can both run for the same instance; without this guard the
        // cancel and close would be posted twice.
        if (_closeSent)
        {
            return;
        }

        _closeSent = true;
        // Set together with _closeSent so that a send completing after disposal stops at the
        // staleness check and never renders.
        _disposed = true;

        var requestId = _owner.CurrentRequestId;
        _owner.Release();

        // Unlike the other paths, the ids are passed as they are, since this branch only runs when
        // both are present.
        if (requestId is not null && _conversationId is not null)
        {
            var cancelUrl = "Ai/CancelChat";
            var cancelRequest = new AiChatCancelRequest
            {
                Token = StateProvider.GetTokenId(),
                ConversationId = _conversationId,
                RequestId = requestId
            };
            FireAndForget(cancelUrl, cancelRequest, true);
        }

        SendClose();
    }

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        ReleaseOnDispose();

        base.Dispose(disposing);
    }

    /// <inheritdoc />
    /// <seealso cref="SeltavanComponentBase.DisposeAsyncCore(bool)" />
    protected override ValueTask DisposeAsyncCore(bool disposing)
    {
        ReleaseOnDispose();

        return base.DisposeAsyncCore(disposing);
    }

    /// <summary>
    /// Render the component.
    /// </summary>
    /// <param name="__builder"></param>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.AddMarkupContent(0, "<style>\r\n    .sm-aichat-container {\r\n        width: 100%;\r\n    }\r\n\r\n    /* Keep Markdown output tidy inside the chat bubbles; long words, URLs and code wrap instead of overflowing */\r\n    .sm-aichat-md { overflow-wrap: anywhere; min-width: 0; }\r\n    .sm-aichat-md > :first-child { margin-top: 0; }\r\n    .sm-aichat-md > :last-child { margin-bottom: 0; }\r\n    .sm-aichat-md p { margin: 0 0 .5em; }\r\n    .sm-aichat-md ul, .sm-aichat-md ol { margin: .25em 0 .5em 1.25em; padding: 0; }\r\n    .sm-aichat-md pre { white-space: pre-wrap; word-break: break-word; background: color-mix(in srgb, currentColor 8%, transparent); padding: .5em; border-radius: 4px; }\r\n    .sm-aichat-md code { background: color-mix(in srgb, currentColor 8%, transparent); padding: 0 .25em; border-radius: 3px; }\r\n    .sm-aichat-md table { border-collapse: collapse; display: block; max-width: 100%; overflow-x: auto; }\r\n    .sm-aichat-md th, .sm-aichat-md td { border: 1px solid color-mix(in srgb, currentColor 25%, transparent); padding: 2px 6px; }\r\n    .sm-aichat-typing { font-style: italic; opacity: .7; }\r\n    /* Both regions have a bounded height (scroll inside) so the button bar always stays visible; keep the px values in sync with EvidenceMaxHeightPx and ViewOutcomeMaxHeightPx in the code block */\r\n    .ai-chat-evidence, .ai-chat-view-outcome { margin-top: 8px; font-size: .85em; opacity: .85; overflow-wrap: anywhere; overflow-y: auto; }\r\n    .ai-chat-evidence { max-height: 96px; }\r\n    .ai-chat-view-outcome { max-height: 48px; }\r\n    .ai-chat-evidence-item { margin-bottom: .25em; }\r\n    .ai-chat-evidence-id { display: inline-block; margin-right: .5em; padding: 0 .35em; border-radius: 3px; background: color-mix(in srgb, currentColor 8%, transparent); }\r\n    .sm-aichat-buttons { display: flex; flex-wrap: wrap; width: 100%; min-height: 40px; align-items: center; justify-content: flex-end; gap: 10px; }\r\n</style>\r\n\r\n");

        __builder.OpenElement(1, "span");
        __builder.AddAttribute(2, "id", Id);
        __builder.AddAttribute(3, "class", "Sm-AiChatWindow");

        __builder.OpenComponent<SmModalMessageWindow>(4);
        __builder.AddComponentParameter(5, "WindowTitle", "KI-Assistent");
        __builder.AddComponentParameter(6, "WindowIcon", "information.ico");
        __builder.AddComponentParameter(7, "AllowCloseWindow", !Embedded);
        __builder.AddComponentParameter(8, "OnCloseClicked", EventCallback.Factory.Create(this, CloseWindow));
        __builder.AddComponentParameter(9, "Chromeless", Embedded);
        __builder.AddComponentParameter(10, "Width", 760);
        __builder.AddAttribute(11, "WindowContent", (RenderFragment)BuildWindowContent);
        __builder.AddAttribute(46, "ButtonBar", (RenderFragment)BuildButtonBar);
        __builder.AddComponentReferenceCapture(66, value => _baseWindow = (SmModalMessageWindow)value);
        __builder.CloseComponent();

        __builder.AddMarkupContent(67, "\r\n    ");

        __builder.OpenComponent<TelerikMediaQuery>(68);
        // The .98 keeps the breakpoint below 641px even with fractional device pixel widths.
        __builder.AddComponentParameter(69, "Media", "(max-width: 640.98px)");
        __builder.AddComponentParameter(70, "OnChange", EventCallback.Factory.Create<bool>(this, changed => MobileMode = changed));
        __builder.CloseComponent();

        __builder.CloseElement();
    }

    private void BuildWindowContent(RenderTreeBuilder builder)
    {
        // The content fragment is evaluated before the window reference is captured; rendering
        // nothing on that first pass avoids building the chat twice.
        if (_baseWindow is null)
        {
            return;
        }

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "sm-aichat-container");

        RenderFragment<ChatMessageContentTemplateContext<AiChatMessage>> messageTemplate = context => contentBuilder =>
        {
            var message = context.Message;

            if (message.IsTyping)
            {
                contentBuilder.AddMarkupContent(23, "<span class=\"sm-aichat-typing\">KI denkt nach …</span>");
                return;
            }

            contentBuilder.OpenElement(24, "div");
            contentBuilder.AddAttribute(25, "class", "sm-aichat-md");
            // Rendered as raw markup; message text only reaches the bubble through
            // MarkdownRenderer.ToHtml.
            contentBuilder.AddContent(26, new MarkupString(message.Html));
            contentBuilder.CloseElement();
        };

        builder.OpenComponent<TelerikChat<AiChatMessage>>(14);
        builder.AddComponentParameter(15, "Data", _messages);
        builder.AddComponentParameter(16, "AuthorId", UserAuthorId);
        builder.AddComponentParameter(17, "Height", ChatHeight);
        builder.AddComponentParameter(18, "Width", "100%");
        builder.AddComponentParameter(19, "EnableSpeechToText", false);
        builder.AddComponentParameter(20, "EnableFileUpload", false);
        builder.AddComponentParameter(21, "OnSendMessage", EventCallback.Factory.Create<ChatSendMessageEventArgs>(this, OnSendMessageAsync));
        builder.AddComponentParameter(22, "MessageContentTemplate", messageTemplate);
        builder.AddComponentReferenceCapture(27, value => _chat = (TelerikChat<AiChatMessage>)value);
        builder.CloseComponent();

        if (_lastResponse is not null && (_lastResponse.Evidence.Count > 0 || _lastResponse.ModelContextTruncated))
        {
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "ai-chat-evidence");
            builder.AddAttribute(30, "data-testid", "ai-chat-evidence");

            foreach (var evidence in _lastResponse.Evidence)
            {
                builder.OpenElement(31, "div");
                builder.AddAttribute(32, "class", "ai-chat-evidence-item");
                builder.AddAttribute(33, "data-testid", "ai-chat-evidence-item");
                builder.AddAttribute(34, "data-tool", evidence.Tool);

                builder.OpenElement(35, "span");
                builder.AddContent(36, DescribeEvidence(evidence));
                builder.CloseElement();

                foreach (var identifier in evidence.Identifiers)
                {
                    builder.OpenElement(37, "span");
                    builder.AddAttribute(38, "class", "ai-chat-evidence-id");
                    builder.AddContent(39, identifier);
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            if (_lastResponse.ModelContextTruncated)
            {
                builder.AddMarkupContent(40, "<div data-testid=\"ai-chat-context-truncated\">Ein Werkzeugergebnis wurde für die KI gekürzt; die Antwort kann unvollständig sein.</div>");
            }

            builder.CloseElement();
        }

        if (_lastResponse?.View is not null)
        {
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "ai-chat-view-outcome");
            builder.AddAttribute(43, "data-testid", "ai-chat-view-outcome");
            builder.AddAttribute(44, "data-outcome", _lastResponse.View.Outcome);
            builder.AddContent(45, AiChatPresentation.DescribeViewOutcome(_lastResponse.View));
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void BuildButtonBar(RenderTreeBuilder builder)
    {
        builder.OpenElement(47, "div");
        builder.AddAttribute(48, "class", "sm-aichat-buttons");

        // The cancel button exists only while a request is running; a render is therefore needed
        // whenever _busy changes.
        if (_busy)
        {
            builder.OpenElement(49, "span");
            builder.AddAttribute(50, "data-testid", "ai-chat-cancel");
            builder.OpenComponent<TelerikButton>(51);
            builder.AddComponentParameter(52, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancelAsync));
            builder.AddAttribute(53, "ChildContent", (RenderFragment)(content => content.AddContent(54, "Abbrechen")));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenElement(55, "span");
        builder.AddAttribute(56, "data-testid", "ai-chat-new");
        builder.OpenComponent<TelerikButton>(57);
        builder.AddComponentParameter(58, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnNewChatAsync));
        builder.AddAttribute(59, "ChildContent", (RenderFragment)(content => content.AddContent(60, "Neuer Chat")));
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(61, "\r\n                ");

        builder.OpenComponent<TelerikButton>(62);
        builder.AddComponentParameter(63, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseWindow));
        builder.AddAttribute(64, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(65, "Schließen")));
        builder.CloseComponent();

        builder.CloseElement();
    }
}
