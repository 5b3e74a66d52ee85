/*
 * Renders a modal window, built by hand in the render tree, where the user deploys, revokes or
 * removes a device key, registers or unregisters desktop clients, runs an ordered readiness test
 * and opens a tested client. ShowAsync resolves the setup coordinator and readiness service from
 * the service provider on first use and subscribes to the coordinator's StateChanged event, and
 * then loads the state. Every button goes through RunActionAsync, which lets one operation run at
 * a time, holds the busy flag, the cancellation source and the outcome message, and reports
 * failures through CaptureSanitizedSetupFailure. The cached LlmSetupState and the readiness
 * results drive which cards, notices and buttons appear. Any action or outside state change clears
 * the readiness results. CloseAsync and DisposeAsync cancel the running operation, and
 * DisposeAsync also unsubscribes from the coordinator.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Icons;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Language;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.LlmSetup;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Services;
using Telerik.Blazor.Components;
using TelerikSvgIcon = Telerik.SvgIcons.SvgIcon;

namespace PririDex.ClientApp.Components.LlmSetup;

/// <summary>
/// A component with no markup file, so all its markup comes from BuildRenderTree and the Build
/// helpers below. It implements IAsyncDisposable so that the coordinator subscription made in
/// ShowAsync is dropped and any running operation is cancelled when the component goes away.
/// </summary>
public class LlmSetupDialog : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Added as a valueless attribute to the elements and markup strings written in this class, so
    /// that they all carry the same marker attribute; Telerik components get no such attribute
    /// here.
    /// </summary>
    private const string CssScope = "b-dt7944yk1u";

    /// <summary>
    /// Stays null until ShowAsync resolves it, and stays null for good when no implementation is
    /// registered. In that case the content shows only the "not available" notice and no action
    /// buttons.
    /// </summary>
    private ILlmSetupCoordinator? _coordinator;
    /// <summary>
    /// Resolved only when a coordinator was found. When it is null, TestReadinessAsync reports
    /// failure instead of running.
    /// </summary>
    private ILlmSetupReadinessService? _readinessService;
    /// <summary>
    /// The latest snapshot, set after each coordinator call and by Coordinator_StateChanged. When
    /// it is null, the content shows the loading notice and the diagnostics block is hidden.
    /// </summary>
    private LlmSetupState? _state;
    /// <summary>
    /// Result of the last readiness run. A successful report is what enables the per-client Open
    /// buttons in CanOpen.
    /// </summary>
    private LlmReadinessReport? _readinessReport;
    /// <summary>
    /// Ordered check rows shown in the readiness list. Progress callbacks fill it while a run is
    /// active, and the final report replaces it afterwards.
    /// </summary>
    private readonly List<LlmReadinessItem> _readinessItems = [];
    /// <summary>
    /// Non-null only while RunActionAsync runs an operation, so that CloseAsync and DisposeAsync
    /// can cancel it.
    /// </summary>
    private CancellationTokenSource? _operationCancellation;
    /// <summary>
    /// Gate for RunActionAsync that allows a single operation at a time. It also disables every
    /// button while set.
    /// </summary>
    private bool _isBusy;
    /// <summary>
    /// Set by SetOperationOutcome. RunActionAsync reads it after the action to decide whether to
    /// send a failure report, and the status notice uses it to pick error or success styling.
    /// </summary>
    private bool _operationFailed;
    /// <summary>
    /// Extra tags for the next failure report. RunActionAsync clears them at the start of each
    /// operation so that tags from an older failure aren't sent with a new one.
    /// </summary>
    private IReadOnlyDictionary<string, string>? _failureTags;
    /// <summary>
    /// These two flags are true while a readiness run or a client launch is in flight.
    /// Coordinator_StateChanged reads them so that state events raised during those calls don't
    /// wipe the readiness results.
    /// </summary>
    private bool _isRunningReadiness;
    private bool _isLaunchingClient;
    /// <summary>
    /// Once set, ShowAsync, RunActionAsync and Coordinator_StateChanged return early, and
    /// RunActionAsync skips its final render.
    /// </summary>
    private bool _isDisposed;
    private string _busyMessage = string.Empty;
    private string _operationMessage = string.Empty;

    [Inject]
    private IServiceProvider ServiceProvider { get; set; } = default!;

    [Inject]
    private IImageCacheService ImageCacheService { get; set; } = default!;

    [Inject]
    private MemoryLoggerConfiguration LoggerConfig { get; set; } = default!;

    [Inject]
    private MemoryLogger Logger { get; set; } = default!;

    [Inject]
    private IConfiguration Configuration { get; set; } = default!;

    [Inject]
    private ThemeFactory ThemesFactory { get; set; } = default!;

    [Inject]
    private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; } = default!;

    [Inject]
    private OptionsWindowHandler OptionsWindow { get; set; } = default!;

    [Inject]
    private ISyncLocalStorageService LocalStorage { get; set; } = default!;

    [Inject]
    private LanguageResources LngResources { get; set; } = default!;

    [Inject]
    private UserAgentService UserAgentService { get; set; } = default!;

    [Inject]
    private BasicObjectManager Bom { get; set; } = default!;

    [Inject]
    private ISeltavanClientClient SeltavanClient { get; set; } = default!;

    [Inject]
    private IAccountManagement StateProvider { get; set; } = default!;

    /// <summary>
    /// Bound to the window's Visible parameter and kept in sync by the VisibleChanged callback
    /// below.
    /// </summary>
    private bool IsVisible { get; set; }

    /// <summary>
    /// Builds the single modal TelerikWindow. Its title, actions and content are passed as render
    /// fragments, so they are rebuilt on every render from the current fields.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TelerikWindow>(0);
        builder.AddComponentParameter(1, "Modal", true);
        builder.AddComponentParameter(2, "PersistContent", true);
        builder.AddComponentParameter(3, "Width", "860px");
        builder.AddComponentParameter(4, "Height", "80vh");
        builder.AddComponentParameter(5, "Visible", IsVisible);
        // Writes the window's own visibility changes back into IsVisible, so that the next render
        // doesn't reopen a window the user closed with Telerik's built-in means.
        builder.AddComponentParameter(6, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => IsVisible = value));
        builder.AddComponentParameter(7, "WindowTitle", (RenderFragment)(title => title.AddContent(0, "KI-Einrichtung")));
        builder.AddComponentParameter(8, "WindowActions", (RenderFragment)BuildWindowActions);
        builder.AddComponentParameter(9, "WindowContent", (RenderFragment)BuildWindowContent);
        builder.CloseComponent();
    }

    /// <summary>
    /// The title-bar close action. It routes to CloseAsync, like the footer button, so closing from
    /// either place also cancels a running operation.
    /// </summary>
    private void BuildWindowActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<WindowAction>(0);
        builder.AddComponentParameter(1, "Title", "Schließen");
        builder.AddComponentParameter(2, "Icon", TelerikSvgIcon.X);
        builder.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
        builder.CloseComponent();
    }

    /// <summary>
    /// Lays out the dialog body: header with refresh, then a main area chosen by whether a
    /// coordinator and a state exist, then the optional outcome notice, busy indicator, diagnostics
    /// and footer. The sequence numbers are fixed literals so the renderer can match elements
    /// across renders, and helpers get their own region so their inner numbering starts fresh.
    /// </summary>
    private void BuildWindowContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "id", "llm-setup-dialog");
        builder.AddAttribute(2, "class", "llm-setup-dialog");
        builder.AddAttribute(3, "aria-labelledby", "llm-setup-heading");
        builder.AddAttribute(4, CssScope);

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "llm-setup-header");
        builder.AddAttribute(7, CssScope);
        builder.AddMarkupContent(8,
            $"<div {CssScope}><h2 id=\"llm-setup-heading\" {CssScope}>KI-Einrichtung</h2>" +
            $"<p {CssScope}>Richten Sie den sicheren Zugriff für Claude oder Codex / ChatGPT Desktop ein.</p></div>");
        // Disabled while an operation runs. RunActionAsync would also drop the click, because it
        // returns at once when busy.
        AddButton(builder, 9, "llm-setup-refresh", !_isBusy, RefreshAsync, "Aktualisieren");
        builder.CloseElement();

        // The order of these checks matters: a missing coordinator means setup isn't possible on
        // this device, while a coordinator without a state means the first refresh hasn't returned
        // yet.
        if (_coordinator is null)
        {
            builder.AddMarkupContent(10,
                $"<div class=\"llm-setup-notice llm-setup-notice-error\" role=\"alert\" {CssScope}>" +
                "Die KI-Einrichtung ist auf diesem Gerät nicht verfügbar.</div>");
        }
        else if (_state is null)
        {
            builder.AddMarkupContent(11,
                $"<div id=\"llm-setup-loading\" class=\"llm-setup-notice\" role=\"status\" {CssScope}>" +
                "Die Konfiguration wird geprüft ...</div>");
        }
        else
        {
            // Each section takes the same non-null state snapshot, so all four reflect one
            // consistent refresh.
            BuildServerNotice(builder, 12, _state);
            BuildCredentialCard(builder, 13, _state);
            BuildClientsSection(builder, 14, _state);
            BuildReadinessSection(builder, 15);
        }

        // Outcome text from SetOperationOutcome. It survives the end of RunActionAsync and is
        // cleared only when a new operation starts or the dialog is shown again.
        if (!string.IsNullOrWhiteSpace(_operationMessage))
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "id", "llm-setup-operation-status");
            // Failures use the alert role so that assistive tools announce them at once, while
            // successes use the polite status role.
            builder.AddAttribute(22, "class", _operationFailed ? "llm-setup-notice llm-setup-notice-error" : "llm-setup-notice llm-setup-notice-success");
            builder.AddAttribute(23, "role", _operationFailed ? "alert" : "status");
            builder.AddAttribute(24, CssScope);
            builder.AddContent(25, _operationMessage);
            builder.CloseElement();
        }

        // Shown from the first render in RunActionAsync until its finally block, with the text the
        // operation supplied.
        if (_isBusy)
        {
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "id", "llm-setup-busy");
            builder.AddAttribute(32, "class", "llm-setup-busy");
            builder.AddAttribute(33, "role", "status");
            builder.AddAttribute(34, "aria-live", "polite");
            builder.AddAttribute(35, CssScope);
            builder.OpenComponent<TelerikLoader>(36);
            builder.AddComponentParameter(37, "Type", LoaderType.InfiniteSpinner);
            builder.AddComponentParameter(38, "Size", "sm");
            builder.CloseComponent();
            builder.AddContent(39, _busyMessage);
            builder.CloseElement();
        }

        // Diagnostics appear only once a state exists. BuildSanitizedDiagnostics still returns a
        // fallback text for a null state.
        if (_state is not null)
        {
            builder.OpenElement(40, "details");
            builder.AddAttribute(41, "id", "llm-setup-diagnostics");
            builder.AddAttribute(42, "class", "llm-setup-diagnostics");
            builder.AddAttribute(43, CssScope);
            builder.AddMarkupContent(44, $"<summary {CssScope}>Technische Details</summary>");
            builder.OpenElement(45, "pre");
            builder.AddAttribute(46, CssScope);
            // Added as text content, not markup, so the enum and id values are escaped when
            // rendered.
            builder.AddContent(47, BuildSanitizedDiagnostics());
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "llm-setup-footer");
        builder.AddAttribute(52, CssScope);
        // Disabled while busy like the other buttons, so the footer can't close mid-operation; the
        // title-bar action stays active and cancels instead.
        AddButton(builder, 53, "llm-setup-close", !_isBusy, CloseAsync, "Schließen");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Static because it reads only the passed state. Ready adds nothing to the region,
    /// KeyServiceUnavailable gets its own warning, and every other server state gets an error box
    /// with text from GetServerStateText.
    /// </summary>
    private static void BuildServerNotice(RenderTreeBuilder builder, int sequence, LlmSetupState state)
    {
        builder.OpenRegion(sequence);
        // KeyServiceUnavailable is shown as a warning and not as an error, because the dialog
        // still offers status checks and local cleanup in that state.
        if (state.Server.State == LlmServerSetupState.KeyServiceUnavailable)
        {
            builder.AddMarkupContent(0,
                $"<div id=\"llm-setup-server-unavailable\" class=\"llm-setup-notice llm-setup-notice-warning\" role=\"alert\" {CssScope}>" +
                "Die KI-API ist aktiviert, aber die Schlüsselfunktion des Servers ist " +
                "derzeit nicht verfügbar. Sie können den Status prüfen und bei Bedarf " +
                "ungültige lokale Daten entfernen.</div>");
        }
        else if (state.Server.State != LlmServerSetupState.Ready)
        {
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "id", "llm-setup-server-blocked");
            builder.AddAttribute(3, "class", "llm-setup-notice llm-setup-notice-error");
            builder.AddAttribute(4, "role", "alert");
            builder.AddAttribute(5, CssScope);
            builder.AddContent(6, GetServerStateText(state.Server.State));
            builder.CloseElement();
        }

        builder.CloseRegion();
    }

    /// <summary>
    /// Renders the device key card: server and user identity, a status badge, guidance text, an
    /// optional expiry line, and the deploy, revoke and remove buttons that the Can methods allow.
    /// The badge and guidance read _state, not the passed state; both are the same object when
    /// called from BuildWindowContent.
    /// </summary>
    private void BuildCredentialCard(RenderTreeBuilder builder, int sequence, LlmSetupState state)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "article");
        builder.AddAttribute(1, "id", "llm-setup-key-card");
        builder.AddAttribute(2, "class", "llm-setup-card");
        builder.AddAttribute(3, CssScope);

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "llm-setup-card-heading");
        builder.AddAttribute(6, CssScope);
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, CssScope);
        builder.AddMarkupContent(9, $"<h3 {CssScope}>KI-Schlüssel auf diesem Gerät</h3>");
        builder.OpenElement(10, "p");
        builder.AddAttribute(11, CssScope);
        builder.AddContent(12, "Server: ");
        builder.OpenElement(13, "strong");
        builder.AddAttribute(14, CssScope);
        builder.AddContent(15, GetServerDisplayName());
        builder.CloseElement();
        builder.AddMarkupContent(16, $"<br {CssScope}>Benutzer: ");
        builder.OpenElement(17, "strong");
        builder.AddAttribute(18, CssScope);
        builder.AddContent(19, GetUserDisplayName());
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(20, "span");
        builder.AddAttribute(21, "class", GetCredentialBadgeClass());
        builder.AddAttribute(22, "role", "status");
        builder.AddAttribute(23, CssScope);
        builder.OpenElement(24, "span");
        builder.AddAttribute(25, "class", "llm-setup-status-symbol");
        builder.AddAttribute(26, "aria-hidden", "true");
        builder.AddAttribute(27, CssScope);
        builder.AddContent(28, GetCredentialStatusSymbol());
        builder.CloseElement();
        builder.AddContent(29, " ");
        builder.AddContent(30, GetCredentialStateText());
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(31, "p");
        builder.AddAttribute(32, CssScope);
        builder.AddContent(33, GetCredentialGuidance());
        builder.CloseElement();

        // The expiry line is written only when the credential reports one, and the binding gives a
        // non-null value inside the block.
        if (state.Credential.ExpiresUtc is { } expiresUtc)
        {
            builder.OpenElement(34, "p");
            builder.AddAttribute(35, "id", "llm-setup-key-expiry");
            builder.AddAttribute(36, CssScope);
            builder.AddContent(37, "Gültig bis: ");
            builder.OpenElement(38, "strong");
            builder.AddAttribute(39, CssScope);
            // The UTC expiry is shown in the machine's local time zone using the short general
            // date-time pattern of the current culture.
            builder.AddContent(40, expiresUtc.ToLocalTime().ToString("g"));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "llm-setup-actions");
        builder.AddAttribute(43, CssScope);
        // Each button is added only when its state rule allows it. Several can show together: an
        // Expired or Inconsistent key on a Ready server gets both deploy and remove-local.
        if (CanDeploy())
        {
            AddButton(builder, 44, "llm-setup-deploy", !_isBusy, DeployAsync, "Schlüssel bereitstellen", primary: true);
        }

        if (CanRevoke())
        {
            AddButton(builder, 45, "llm-setup-revoke", !_isBusy, RevokeAsync, "Schlüssel widerrufen");
        }

        if (CanRemoveLocalCredential())
        {
            AddButton(builder, 46, "llm-setup-remove-local", !_isBusy, RemoveLocalCredentialAsync, "Nur lokale Daten entfernen");
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders the client section heading, an optional register-all button, and one card per client
    /// in the order that state.Clients lists them.
    /// </summary>
    private void BuildClientsSection(RenderTreeBuilder builder, int sequence, LlmSetupState state)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "aria-labelledby", "llm-setup-clients-heading");
        builder.AddAttribute(2, CssScope);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "llm-setup-section-heading");
        builder.AddAttribute(5, CssScope);
        builder.AddMarkupContent(6,
            $"<div {CssScope}><h3 id=\"llm-setup-clients-heading\" {CssScope}>Desktop-Clients</h3>" +
            $"<p {CssScope}>Nur der Seltavan-Eintrag wird geändert. Andere Einstellungen bleiben erhalten.</p></div>");
        // Shown when at least one client would pass CanRegister, so it disappears once nothing is
        // left to register.
        if (CanRegisterAll())
        {
            AddButton(builder, 7, "llm-setup-register-all", !_isBusy, RegisterAllAsync, "Alle erkannten registrieren");
        }

        builder.CloseElement();

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "llm-setup-client-grid");
        builder.AddAttribute(10, CssScope);
        // All cards use sequence 11, and each one opens its own region, so the fixed numbers
        // inside BuildClientCard don't clash between cards.
        foreach (var client in state.Clients)
        {
            BuildClientCard(builder, 11, client);
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders one client's card with badge, guidance, restart hint and the register, unregister
    /// and open buttons. clientId and displayName are copied into locals so the button lambdas
    /// capture these values.
    /// </summary>
    private void BuildClientCard(RenderTreeBuilder builder, int sequence, LlmClientRegistrationStatus client)
    {
        var clientId = client.ClientId;
        var displayName = client.DisplayName;

        builder.OpenRegion(sequence);
        builder.OpenElement(0, "article");
        builder.AddAttribute(1, "class", "llm-setup-card llm-setup-client-card");
        // The client id is appended directly to the element id, for example "llm-setup-client-"
        // plus the client's id, and is also reused for the button ids below.
        builder.AddAttribute(2, "id", "llm-setup-client-" + clientId);
        builder.AddAttribute(3, CssScope);

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "llm-setup-card-heading");
        builder.AddAttribute(6, CssScope);
        builder.OpenElement(7, "h4");
        builder.AddAttribute(8, CssScope);
        builder.AddContent(9, displayName);
        builder.CloseElement();
        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", GetClientBadgeClass(client.State));
        builder.AddAttribute(12, CssScope);
        builder.OpenElement(13, "span");
        builder.AddAttribute(14, "class", "llm-setup-status-symbol");
        builder.AddAttribute(15, "aria-hidden", "true");
        builder.AddAttribute(16, CssScope);
        builder.AddContent(17, GetClientStatusSymbol(client.State));
        builder.CloseElement();
        builder.AddContent(18, " ");
        builder.AddContent(19, GetClientStateText(client.State));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(20, "p");
        builder.AddAttribute(21, CssScope);
        builder.AddContent(22, GetClientGuidance(client));
        builder.CloseElement();

        // The restart hint comes from the status flag, not from the state, so it can appear next
        // to any badge.
        if (client.RestartRequired)
        {
            builder.AddMarkupContent(23,
                $"<p class=\"llm-setup-restart\" role=\"status\" {CssScope}>" +
                "Schließen Sie den Client vollständig und starten Sie ihn anschließend neu.</p>");
        }

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "llm-setup-actions");
        builder.AddAttribute(26, CssScope);
        // The label depends on the state: RepairRequired reads "Reparieren" and the other allowed
        // states read "Registrieren". Both call the same RegisterClientAsync.
        if (CanRegister(client))
        {
            AddButton(
                builder,
                27,
                "llm-setup-register-" + clientId,
                !_isBusy,
                () => RegisterClientAsync(clientId),
                client.State == LlmClientRegistrationState.RepairRequired ? "Reparieren" : "Registrieren");
        }

        if (CanUnregister(client))
        {
            AddButton(builder, 28, "llm-setup-unregister-" + clientId, !_isBusy, () => UnregisterClientAsync(clientId), "Registrierung entfernen");
        }

        // The Open button only appears after a successful readiness report that included this
        // client; see CanOpen.
        if (CanOpen(client))
        {
            AddButton(builder, 29, "llm-setup-open-" + clientId, !_isBusy, () => OpenClientAsync(clientId, displayName), "Öffnen", primary: true);
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders the readiness card with the test button, guidance, the ordered check list and a
    /// success notice.
    /// </summary>
    private void BuildReadinessSection(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "id", "llm-setup-readiness");
        builder.AddAttribute(2, "class", "llm-setup-card");
        builder.AddAttribute(3, "aria-labelledby", "llm-setup-readiness-heading");
        builder.AddAttribute(4, CssScope);

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "llm-setup-section-heading");
        builder.AddAttribute(7, CssScope);
        builder.AddMarkupContent(8,
            $"<div {CssScope}><h3 id=\"llm-setup-readiness-heading\" {CssScope}>Einrichtung testen</h3>" +
            $"<p {CssScope}>Prüft Server, Schlüssel, Registrierung und den echten MCP-Start " +
            "in einer festen Reihenfolge.</p></div>");
        // Needs both no running operation and CanTest, that is an Available key and at least one
        // Registered or RestartRequired client.
        AddButton(builder, 9, "llm-setup-test", !_isBusy && CanTest(), TestReadinessAsync, "Testen", primary: true);
        builder.CloseElement();

        // The guidance shows only when testing isn't possible and no results are listed, so
        // results from a finished run stay visible without the hint.
        if (!CanTest() && _readinessItems.Count == 0)
        {
            builder.AddMarkupContent(10,
                $"<p id=\"llm-setup-test-guidance\" {CssScope}>" +
                "Stellen Sie zuerst einen gültigen Schlüssel bereit und registrieren " +
                "Sie mindestens einen erkannten Desktop-Client vollständig.</p>");
        }

        if (_readinessItems.Count > 0)
        {
            builder.OpenElement(11, "ol");
            builder.AddAttribute(12, "id", "llm-setup-readiness-list");
            builder.AddAttribute(13, "class", "llm-setup-readiness-list");
            builder.AddAttribute(14, CssScope);
            foreach (var item in _readinessItems)
            {
                // Each row's id and CSS class come from the check's Id and state, for example a
                // Failed check gets the class "llm-setup-readiness-failed".
                builder.OpenElement(15, "li");
                builder.AddAttribute(16, "id", "llm-setup-check-" + item.Id);
                builder.AddAttribute(17, "class", GetReadinessItemClass(item.State));
                builder.AddAttribute(18, CssScope);
                builder.OpenElement(19, "span");
                builder.AddAttribute(20, "class", "llm-setup-status-symbol");
                builder.AddAttribute(21, "aria-hidden", "true");
                builder.AddAttribute(22, CssScope);
                builder.AddContent(23, GetReadinessStatusSymbol(item.State));
                builder.CloseElement();
                builder.OpenElement(24, "span");
                builder.AddAttribute(25, CssScope);
                builder.OpenElement(26, "strong");
                builder.AddAttribute(27, CssScope);
                builder.AddContent(28, item.DisplayName);
                builder.CloseElement();
                builder.AddMarkupContent(29, $"<br {CssScope}>");
                builder.AddContent(30, item.Message);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        // The success notice follows the report and not the list, so it disappears as soon as
        // InvalidateReadiness clears the report.
        if (_readinessReport is { Success: true })
        {
            builder.AddMarkupContent(31,
                $"<div id=\"llm-setup-ready\" class=\"llm-setup-notice llm-setup-notice-success\" role=\"status\" {CssScope}>" +
                "Alle Prüfungen waren erfolgreich. Sie können einen geprüften " +
                "Desktop-Client öffnen.</div>");
        }

        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Adds a TelerikButton in its own region so that callers can pass any sequence number. The
    /// click handler is created through EventCallback.Factory with this component as receiver, so
    /// the component re-renders after each handler completes.
    /// </summary>
    private void AddButton(
        RenderTreeBuilder builder,
        int sequence,
        string id,
        bool enabled,
        Func<Task> onClick,
        string text,
        bool primary = false)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<TelerikButton>(0);
        builder.AddComponentParameter(1, "Id", id);
        builder.AddComponentParameter(2, "Enabled", enabled);
        // ThemeColor is set only for primary buttons; the others keep Telerik's default and
        // sequence 3 is simply skipped.
        if (primary)
        {
            builder.AddComponentParameter(3, "ThemeColor", "primary");
        }

        builder.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Public entry point that opens the dialog. It shows the window and clears the old outcome and
    /// readiness at once, then resolves the services on first use and runs the initial refresh
    /// through RunActionAsync.
    /// </summary>
    public async Task ShowAsync()
    {
        // After disposal the component must not subscribe to events or render again.
        if (_isDisposed)
        {
            return;
        }

        // The window becomes visible and renders before the services are resolved, so the user
        // sees the loading or not-available notice at once.
        IsVisible = true;
        _operationMessage = string.Empty;
        InvalidateReadiness();
        await InvokeAsync(StateHasChanged);

        if (_coordinator is null)
        {
            // GetService returns null when nothing is registered for the interface, and the as
            // cast also gives null for a wrong type; both paths leave the dialog showing the
            // not-available notice.
            _coordinator = ServiceProvider.GetService(typeof(ILlmSetupCoordinator)) as ILlmSetupCoordinator;
            if (_coordinator is not null)
            {
                // The handler is attached only on the call that first finds the coordinator,
                // because later calls skip this block, so the handler is never attached twice.
                _coordinator.StateChanged += Coordinator_StateChanged;
                _readinessService = ServiceProvider.GetService(typeof(ILlmSetupReadinessService)) as ILlmSetupReadinessService;
            }
        }

        // Without a coordinator there is nothing to refresh; only a render is needed to swap the
        // loading notice for the not-available notice.
        if (_coordinator is null)
        {
            await InvokeAsync(StateHasChanged);
            return;
        }

        // If an earlier operation is still running, RunActionAsync returns at once and this
        // refresh is skipped, and the dialog shows whatever state it already holds.
        await RunActionAsync(
            operation: "initial_refresh",
            busyMessage: "Konfiguration wird geprüft ...",
            async cancellationToken =>
            {
                _state = await _coordinator.RefreshAsync(LlmSetupRefreshReason.Open, cancellationToken);
            });
    }

    /// <summary>
    /// Manual refresh. Readiness is cleared first because a new snapshot can make earlier test
    /// results stale. The null-forgiving coordinator is reached only from buttons that render when
    /// a coordinator exists.
    /// </summary>
    private Task RefreshAsync()
        => RunActionAsync(
            operation: "refresh",
            busyMessage: "Konfiguration wird aktualisiert ...",
            async cancellationToken =>
            {
                InvalidateReadiness();
                _state = await _coordinator!.RefreshAsync(LlmSetupRefreshReason.ManualRefresh, cancellationToken);
                SetOperationOutcome(failed: false, "Die Konfiguration wurde aktualisiert.");
            });

    /// <summary>
    /// Deploys a new key and then reads CurrentState instead of a returned state, so the cards show
    /// what the coordinator holds after the deploy.
    /// </summary>
    private Task DeployAsync()
        => RunActionAsync(
            operation: "deploy_key",
            busyMessage: "KI-Schlüssel wird sicher bereitgestellt ...",
            async cancellationToken =>
            {
                InvalidateReadiness();
                // Passes the server's key lifetime from the current state, or null when there is
                // no state yet.
                var result = await _coordinator!.DeployAsync(_state?.Server.ApiKeyLifetimeDays, cancellationToken);
                _state = _coordinator.CurrentState;
                SetOperationOutcome(
                    failed: !result.Success,
                    result.Success
                        ? "Der KI-Schlüssel wurde sicher bereitgestellt und geprüft."
                        : GetDeploymentFailureText(result));
            });

    /// <summary>
    /// Revokes the server key. A failure message distinguishes a server key that may still be
    /// active from a local cleanup problem.
    /// </summary>
    private Task RevokeAsync()
        => RunActionAsync(
            operation: "revoke_key",
            busyMessage: "KI-Schlüssel wird widerrufen ...",
            async cancellationToken =>
            {
                InvalidateReadiness();
                var result = await _coordinator!.RevokeAsync(cancellationToken);
                _state = _coordinator.CurrentState;
                SetOperationOutcome(
                    failed: !result.Success,
                    result.Success
                        ? "Der KI-Schlüssel wurde widerrufen und lokal entfernt."
                        : GetRemovalFailureText(result));
            });

    /// <summary>
    /// Removes local data only. The success text warns that a server key can remain active, because
    /// this path doesn't revoke it.
    /// </summary>
    private Task RemoveLocalCredentialAsync()
        => RunActionAsync(
            operation: "remove_local",
            busyMessage: "Lokale KI-Daten werden entfernt ...",
            async cancellationToken =>
            {
                InvalidateReadiness();
                var result = await _coordinator!.RemoveLocalCredentialAsync(cancellationToken);
                _state = _coordinator.CurrentState;
                SetOperationOutcome(
                    failed: !result.Success,
                    result.Success
                        ? "Die lokalen KI-Daten wurden entfernt. Ein Server-Schlüssel kann weiterhin aktiv sein."
                        : GetRemovalFailureText(result));
            });

    /// <summary>
    /// Registers or repairs one client by id. On failure, registration-specific tags are stored so
    /// that the report sent by RunActionAsync carries them.
    /// </summary>
    private Task RegisterClientAsync(string clientId)
        => RunActionAsync(
            operation: "register_client",
            busyMessage: "Desktop-Client wird registriert ...",
            async cancellationToken =>
            {
                InvalidateReadiness();
                var result = await _coordinator!.RegisterClientAsync(clientId, cancellationToken);
                _state = _coordinator.CurrentState;
                if (!result.Success)
                {
                    _failureTags = LlmSetupFailureTags.ForRegistration(clientId, result);
                }

                SetOperationOutcome(
                    failed: !result.Success,
                    result.Success
                        ? GetRegistrationSuccessText(result)
                        : GetRegistrationFailureText(result));
            });

    /// <summary>
    /// Registers every detected client in one call and sums up the result dictionary into one
    /// outcome.
    /// </summary>
    private Task RegisterAllAsync()
        => RunActionAsync(
            operation: "register_all",
            busyMessage: "Erkannte Desktop-Clients werden registriert ...",
            async cancellationToken =>
            {
                InvalidateReadiness();
                var results = await _coordinator!.RegisterAllDetectedAsync(cancellationToken);
                _state = _coordinator.CurrentState;
                // An empty result counts as failure; for example, no results gives failed true
                // with the "no client found" text, and two results with one failure give failed
                // true with the "at least one" text.
                var failed = results.Count == 0 || results.Values.Any(result => !result.Success);
                // Only the first failure found, in the dictionary's own enumeration order,
                // supplies tags. When nothing failed, FirstOrDefault returns a default pair whose
                // Value is null, so no tags are set.
                var firstFailure = results.FirstOrDefault(pair => !pair.Value.Success);
                if (firstFailure.Value is not null)
                {
                    _failureTags = LlmSetupFailureTags.ForRegistration(firstFailure.Key, firstFailure.Value);
                }

                SetOperationOutcome(
                    failed,
                    results.Count == 0
                        ? "Es wurde kein registrierbarer Desktop-Client gefunden."
                        : failed
                            ? "Mindestens ein Desktop-Client konnte nicht registriert werden. Prüfen Sie die Client-Karten."
                            : "Alle erkannten Desktop-Clients wurden registriert. Beachten Sie die Neustarthinweise.");
            });

    /// <summary>
    /// Removes this client's registration. It isn't gated on server or key state; see
    /// CanUnregister.
    /// </summary>
    private Task UnregisterClientAsync(string clientId)
        => RunActionAsync(
            operation: "unregister_client",
            busyMessage: "Registrierung wird entfernt ...",
            async cancellationToken =>
            {
                InvalidateReadiness();
                var result = await _coordinator!.UnregisterClientAsync(clientId, cancellationToken);
                _state = _coordinator.CurrentState;
                if (!result.Success)
                {
                    _failureTags = LlmSetupFailureTags.ForRegistration(clientId, result);
                }

                SetOperationOutcome(
                    failed: !result.Success,
                    result.Success
                        ? "Die Seltavan-Registrierung wurde entfernt. Beachten Sie den Neustarthinweis."
                        : GetRegistrationFailureText(result));
            });

    /// <summary>
    /// Runs the full readiness test. It refreshes the state, picks the clients that count as
    /// registered, streams each check's progress into the list, and then stores the final report,
    /// which can enable the Open buttons.
    /// </summary>
    private Task TestReadinessAsync()
        => RunActionAsync(
            operation: "readiness_test",
            busyMessage: "Einrichtung wird vollständig getestet ...",
            async cancellationToken =>
            {
                // This branch fails without a report, so the failure is still logged by
                // RunActionAsync through the _operationFailed check.
                if (_readinessService is null)
                {
                    SetOperationOutcome(failed: true, "Der Einrichtungstest ist auf diesem Gerät nicht verfügbar.");
                    return;
                }

                // Set before the refresh and reset in finally, so state events raised by the
                // refresh and by the run don't clear the results being built.
                _isRunningReadiness = true;
                try
                {
                    // Old results are cleared up front so that a failed or cancelled run never
                    // leaves a success report that would keep Open buttons enabled.
                    _readinessReport = null;
                    _readinessItems.Clear();
                    // The test uses a fresh snapshot and not the cached one, so client selection
                    // reflects the current registration states.
                    _state = await _coordinator!.RefreshAsync(LlmSetupRefreshReason.ManualRefresh, cancellationToken);
                    // Selects the same Registered or RestartRequired clients that CanTest counts.
                    // Their ids end up in the report and are later checked by CanOpen.
                    var selectedClients = _state.Clients
                        .Where(client => client.State is LlmClientRegistrationState.Registered or LlmClientRegistrationState.RestartRequired)
                        .Select(client => client.ClientId)
                        .ToArray();
                    // Progress callbacks may arrive off the render context, so each item is
                    // marshalled through InvokeAsync, where UpdateReadinessItem adds or replaces
                    // the row and renders.
                    var progress = new Progress<LlmReadinessItem>(item => _ = InvokeAsync(() =>
                    {
                        UpdateReadinessItem(item);
                    }));
                    _readinessReport = await _readinessService.RunAsync(_state, selectedClients, progress, cancellationToken);
                    // The report's item list replaces the rows built from progress, so the final
                    // list matches the report in order and content.
                    ReplaceReadinessItems(_readinessReport.Items);
                    SetOperationOutcome(
                        failed: !_readinessReport.Success,
                        _readinessReport.Success
                            ? "Alle Prüfungen waren erfolgreich."
                            : "Die Einrichtung ist noch nicht vollständig bereit. Folgen Sie dem ersten fehlgeschlagenen Prüfschritt.");
                }
                finally
                {
                    _isRunningReadiness = false;
                }
            });

    /// <summary>
    /// Launches a tested client. _isLaunchingClient keeps the readiness report alive through state
    /// events raised by the launch, so the Open button stays available afterwards.
    /// </summary>
    private Task OpenClientAsync(string clientId, string displayName)
        => RunActionAsync(
            operation: "launch_client",
            busyMessage: $"{displayName} wird geöffnet ...",
            async cancellationToken =>
            {
                _isLaunchingClient = true;
                try
                {
                    var result = await _coordinator!.LaunchClientAsync(clientId, cancellationToken);
                    _state = _coordinator.CurrentState;
                    SetOperationOutcome(
                        failed: !result.Success,
                        result.Success
                            ? $"{displayName} wurde geöffnet. Der Programmstart bestätigt keine MCP-Werkzeugnutzung."
                            : $"{displayName} konnte nicht geöffnet werden. Starten Sie den Client manuell.");
                }
                finally
                {
                    _isLaunchingClient = false;
                }
            });

    /// <summary>
    /// Runs one user operation. It refuses while busy or disposed, resets the outcome and tags,
    /// creates a cancellation source, renders the busy state, and awaits the action. It turns
    /// outcomes into messages and failure reports, and always clears the busy state and renders
    /// again unless disposed.
    /// </summary>
    private async Task RunActionAsync(
        string operation,
        string busyMessage,
        Func<CancellationToken, Task> action)
    {
        // A second click during an operation, or a call after disposal, is dropped silently
        // without any message.
        if (_isBusy || _isDisposed)
        {
            return;
        }

        _isBusy = true;
        _busyMessage = busyMessage;
        _failureTags = null;
        _operationFailed = false;
        _operationMessage = string.Empty;
        // Held in a local as well as the field, so that finally disposes this exact source even if
        // the field changes.
        var operationCancellation = new CancellationTokenSource();
        _operationCancellation = operationCancellation;
        // Renders before the action so that the spinner and disabled buttons appear while the
        // action is awaited.
        await InvokeAsync(StateHasChanged);
        try
        {
            // Actions report their result through SetOperationOutcome, so _operationFailed is read
            // right after to decide on a failure report.
            await action(operationCancellation.Token);
            if (_operationFailed)
            {
                CaptureSanitizedSetupFailure(operation, "operation_failed");
            }
        }
        catch (OperationCanceledException) when (operationCancellation.IsCancellationRequested)
        {
            // Only cancellation from this operation's own source, requested by CloseAsync or
            // DisposeAsync, is treated as a plain cancel and isn't reported as a failure; any
            // other cancellation falls to the general catch.
            SetOperationOutcome(failed: false, "Der Vorgang wurde abgebrochen.");
        }
        catch
        {
            // Any other exception is reported with the operation name and generic state tags, and
            // the user gets a fixed message with no exception detail.
            CaptureSanitizedSetupFailure(operation, "unexpected_exception");
            SetOperationOutcome(failed: true, "Der Vorgang konnte nicht sicher abgeschlossen werden. Versuchen Sie es erneut.");
        }
        finally
        {
            // Always runs, so the busy flag can't stay set and block every later action after an
            // exception or a cancel.
            operationCancellation.Dispose();
            _operationCancellation = null;
            _isBusy = false;
            _busyMessage = string.Empty;
            // After disposal nothing is rendered, because the component is leaving the render
            // tree.
            if (!_isDisposed)
            {
                await InvokeAsync(StateHasChanged);
            }
        }
    }

    /// <summary>
    /// Sends one error-level event through the Sentry SDK. Its tags hold only the operation, the
    /// failure kind, the state enum values and any stored failure tags, with "unknown" for each
    /// state value when no state exists.
    /// </summary>
    private void CaptureSanitizedSetupFailure(string operation, string failureKind)
    {
        try
        {
            Sentry.SentrySdk.CaptureMessage("llm.setup_failure", scope =>
            {
                scope.SetTag("llm.setup.operation", operation);
                scope.SetTag("llm.setup.failure_kind", failureKind);
                scope.SetTag("llm.setup.server_state", _state?.Server.State.ToString() ?? "unknown");
                scope.SetTag("llm.setup.credential_state", _state?.Credential.State.ToString() ?? "unknown");
                scope.SetTag("llm.setup.executable_state", _state?.Executable.State.ToString() ?? "unknown");
                scope.SetTag("llm.setup.refresh_reason", _state?.RefreshReason.ToString() ?? "unknown");
                // An empty dictionary stands in for null tags, so the loop needs no separate null
                // check.
                foreach (var failureTag in _failureTags ?? new Dictionary<string, string>())
                {
                    scope.SetTag(failureTag.Key, failureTag.Value);
                }
            }, Sentry.SentryLevel.Error);
        }
        catch
        {
            // Diagnostics must never change the setup flow's outcome or throw.
        }
    }

    /// <summary>
    /// Sets both outcome fields together so that the message styling always matches the failed
    /// flag.
    /// </summary>
    private void SetOperationOutcome(bool failed, string message)
    {
        _operationFailed = failed;
        _operationMessage = message;
    }

    /// <summary>
    /// Handles state pushed by the coordinator outside an operation. It applies the new state on
    /// the render context and clears readiness unless a readiness run or a launch is under way.
    /// </summary>
    private void Coordinator_StateChanged(LlmSetupState state)
    {
        if (_isDisposed)
        {
            return;
        }

        // The flags are read when the event fires, not inside the queued work, so a run that ends
        // before the work executes still keeps its results.
        var preserveReadiness = _isRunningReadiness || _isLaunchingClient;
        // The event may be raised from any thread, so the state change and render are queued
        // through InvokeAsync; the returned task is deliberately discarded.
        _ = InvokeAsync(() =>
        {
            _state = state;
            if (!preserveReadiness)
            {
                InvalidateReadiness();
            }

            StateHasChanged();
        });
    }

    /// <summary>
    /// Adds a check row the first time its Id appears and replaces it in place afterwards, so each
    /// check keeps its first position while its state moves on. It calls StateHasChanged itself
    /// because it runs from a progress callback and not from an event handler.
    /// </summary>
    private void UpdateReadinessItem(LlmReadinessItem item)
    {
        // Ids are compared ordinally, so ids that differ only in case count as different checks.
        var index = _readinessItems.FindIndex(current => string.Equals(current.Id, item.Id, StringComparison.Ordinal));
        if (index < 0)
        {
            _readinessItems.Add(item);
        }
        else
        {
            _readinessItems[index] = item;
        }

        StateHasChanged();
    }

    /// <summary>
    /// Used for the final report so the displayed rows are exactly the report's items.
    /// </summary>
    private void ReplaceReadinessItems(IReadOnlyList<LlmReadinessItem> items)
    {
        _readinessItems.Clear();
        _readinessItems.AddRange(items);
    }

    /// <summary>
    /// Clearing the report also removes every Open button and the success notice, because CanOpen
    /// and the notice depend on it.
    /// </summary>
    private void InvalidateReadiness()
    {
        _readinessReport = null;
        _readinessItems.Clear();
    }

    /// <summary>
    /// Cancels any running operation and hides the window. The operation itself ends through
    /// RunActionAsync's cancellation path if the action honours the token.
    /// </summary>
    private Task CloseAsync()
    {
        _operationCancellation?.Cancel();
        IsVisible = false;
        return InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Shows only the scheme, host and port of the server URL, dropping any path and query, or a
    /// fallback when no URL is known.
    /// </summary>
    private string GetServerDisplayName()
        => _state?.ServerUrl?.GetLeftPart(UriPartial.Authority) ?? "Nicht verfügbar";

    /// <summary>
    /// Shows the user's id number and no name, or "Nicht angemeldet" when there is no state or no
    /// user id.
    /// </summary>
    private string GetUserDisplayName()
        => _state?.UserId is { } userId ? $"Benutzer-ID {userId}" : "Nicht angemeldet";

    /// <summary>
    /// Maps blocking server states to user text. Ready and KeyServiceUnavailable never reach this
    /// method from BuildServerNotice, and they would fall to the default text.
    /// </summary>
    private static string GetServerStateText(LlmServerSetupState state)
        => state switch
        {
            LlmServerSetupState.Unsupported => "Dieses Gerät unterstützt die KI-Einrichtung nicht.",
            LlmServerSetupState.AuthenticationRequired => "Melden Sie sich erneut an.",
            LlmServerSetupState.ToolDisabled => "Die KI-API ist auf diesem Server deaktiviert.",
            LlmServerSetupState.Error => "Der KI-Status konnte nicht sicher ermittelt werden.",
            _ => "Die KI-Einrichtung ist derzeit nicht verfügbar.",
        };

    /// <summary>
    /// A null state makes the switch input null, which matches no named case and yields the default
    /// text.
    /// </summary>
    private string GetCredentialStateText()
        => _state?.Credential.State switch
        {
            LlmCredentialDeploymentState.Available => "Gültig",
            LlmCredentialDeploymentState.NotDeployed => "Nicht bereitgestellt",
            LlmCredentialDeploymentState.Expired => "Abgelaufen",
            LlmCredentialDeploymentState.InvalidOrRevoked => "Ungültig oder widerrufen",
            LlmCredentialDeploymentState.ServerUnavailable => "Server nicht erreichbar",
            LlmCredentialDeploymentState.Inconsistent => "Lokale Daten inkonsistent",
            _ => "Nicht verfügbar",
        };

    private string GetCredentialGuidance()
        => _state?.Credential.State switch
        {
            LlmCredentialDeploymentState.Available =>
                "Der Schlüssel liegt geschützt in der Windows-Anmeldeinformationsverwaltung und wurde geprüft.",
            LlmCredentialDeploymentState.NotDeployed =>
                "Auf diesem Gerät ist noch kein passender KI-Schlüssel bereitgestellt.",
            LlmCredentialDeploymentState.Expired =>
                "Der lokale Schlüssel ist abgelaufen. Stellen Sie einen neuen Schlüssel bereit.",
            LlmCredentialDeploymentState.InvalidOrRevoked =>
                "Der lokale Schlüssel ist nicht mehr gültig. Entfernen oder ersetzen Sie ihn.",
            LlmCredentialDeploymentState.ServerUnavailable =>
                "Der Schlüssel kann ohne Serververbindung nicht geprüft werden.",
            LlmCredentialDeploymentState.Inconsistent =>
                "Die lokalen Schlüsselangaben passen nicht zusammen und müssen bereinigt werden.",
            _ => "Die Schlüsselbereitstellung ist auf diesem Gerät nicht verfügbar.",
        };

    /// <summary>
    /// Only an Available key gets the success badge; every other state, including a missing state,
    /// is shown as a warning.
    /// </summary>
    private string GetCredentialBadgeClass()
        => _state?.Credential.State is LlmCredentialDeploymentState.Available
            ? "llm-setup-badge llm-setup-badge-success"
            : "llm-setup-badge llm-setup-badge-warning";

    private string GetCredentialStatusSymbol()
        => _state?.Credential.State is LlmCredentialDeploymentState.Available ? "✓" : "!";

    /// <summary>
    /// Deploying needs a Ready server and a key that is missing, expired, invalid, revoked or
    /// inconsistent. Available and ServerUnavailable keys get no deploy button.
    /// </summary>
    private bool CanDeploy()
        => _state?.Server.State is LlmServerSetupState.Ready
            && _state.Credential.State is
                LlmCredentialDeploymentState.NotDeployed
                or LlmCredentialDeploymentState.Expired
                or LlmCredentialDeploymentState.InvalidOrRevoked
                or LlmCredentialDeploymentState.Inconsistent;

    /// <summary>
    /// Revoke is offered only for an Available key and doesn't check the server state.
    /// </summary>
    private bool CanRevoke()
        => _state?.Credential.State is LlmCredentialDeploymentState.Available;

    /// <summary>
    /// Local removal is offered for every key state that CanDeploy accepts except NotDeployed, and
    /// also for ServerUnavailable, so local data can be cleared without server contact.
    /// </summary>
    private bool CanRemoveLocalCredential()
        => _state?.Credential.State is
            LlmCredentialDeploymentState.Expired
            or LlmCredentialDeploymentState.InvalidOrRevoked
            or LlmCredentialDeploymentState.ServerUnavailable
            or LlmCredentialDeploymentState.Inconsistent;

    /// <summary>
    /// Maps every known client state to a short badge label; unknown values read "Fehler".
    /// </summary>
    private static string GetClientStateText(LlmClientRegistrationState state)
        => state switch
        {
            LlmClientRegistrationState.NotInstalled => "Nicht installiert",
            LlmClientRegistrationState.NotRegistered => "Nicht registriert",
            LlmClientRegistrationState.Registered => "Registriert",
            LlmClientRegistrationState.RepairRequired => "Reparatur erforderlich",
            LlmClientRegistrationState.RestartRequired => "Neustart erforderlich",
            LlmClientRegistrationState.Blocked => "Durch Richtlinie blockiert",
            LlmClientRegistrationState.CredentialRequired => "Schlüssel fehlt",
            LlmClientRegistrationState.Unsupported => "Nicht unterstützt",
            _ => "Fehler",
        };

    /// <summary>
    /// Guidance text per client state. Only NotInstalled includes the client's name.
    /// </summary>
    private static string GetClientGuidance(LlmClientRegistrationStatus client)
        => client.State switch
        {
            LlmClientRegistrationState.NotInstalled =>
                $"{client.DisplayName} wurde nicht erkannt. Eine automatische Installation ist nicht vorgesehen.",
            LlmClientRegistrationState.NotRegistered =>
                "Der Seltavan MCP-Server ist noch nicht in diesem Client registriert.",
            LlmClientRegistrationState.Registered =>
                "Die Registrierung verweist auf den installierten Seltavan MCP-Server und den aktuellen Benutzer.",
            LlmClientRegistrationState.RepairRequired =>
                "Der vorhandene Seltavan-Eintrag ist veraltet und kann gezielt repariert werden.",
            LlmClientRegistrationState.RestartRequired =>
                "Die Änderung ist gespeichert, wird aber erst nach einem vollständigen Client-Neustart geladen.",
            LlmClientRegistrationState.Blocked =>
                "Eine lokale Verwaltungsrichtlinie verhindert diese Registrierung. Wenden Sie sich an Ihre Administration.",
            LlmClientRegistrationState.CredentialRequired =>
                "Die Registrierung ist vorhanden, aber der passende lokale Schlüssel fehlt.",
            _ => "Der Registrierungsstatus konnte nicht sicher ermittelt werden.",
        };

    /// <summary>
    /// Registered is green, Unsupported and NotInstalled are neutral, and every other state,
    /// including ones not listed, is a warning.
    /// </summary>
    private static string GetClientBadgeClass(LlmClientRegistrationState state)
        => state switch
        {
            LlmClientRegistrationState.Registered => "llm-setup-badge llm-setup-badge-success",
            LlmClientRegistrationState.Unsupported or LlmClientRegistrationState.NotInstalled
                => "llm-setup-badge",
            _ => "llm-setup-badge llm-setup-badge-warning",
        };

    /// <summary>
    /// The status symbol follows the same three groups as the badge class, so symbol and colour
    /// agree.
    /// </summary>
    private static string GetClientStatusSymbol(LlmClientRegistrationState state)
        => state switch
        {
            LlmClientRegistrationState.Registered => "✓",
            LlmClientRegistrationState.Unsupported or LlmClientRegistrationState.NotInstalled => "i",
            _ => "!",
        };

    /// <summary>
    /// Registration needs a Ready server, an Available key and a Supported MCP executable, and a
    /// client in one of the three states that a register or repair can change. The or patterns bind
    /// to client.State only.
    /// </summary>
    private bool CanRegister(LlmClientRegistrationStatus client)
        => _state?.Server.State is LlmServerSetupState.Ready
            && _state.Credential.State is LlmCredentialDeploymentState.Available
            && _state.Executable.State is LlmMcpExecutableState.Supported
            && client.State is LlmClientRegistrationState.NotRegistered
                or LlmClientRegistrationState.RepairRequired
                or LlmClientRegistrationState.CredentialRequired;

    /// <summary>
    /// The is true check turns a null state into false.
    /// </summary>
    private bool CanRegisterAll()
        => _state?.Clients.Any(CanRegister) is true;

    /// <summary>
    /// Unregistering depends only on the client's state, so it stays possible when the server or
    /// key is unavailable.
    /// </summary>
    private static bool CanUnregister(LlmClientRegistrationStatus client)
        => client.State is LlmClientRegistrationState.Registered
            or LlmClientRegistrationState.RestartRequired
            or LlmClientRegistrationState.RepairRequired
            or LlmClientRegistrationState.CredentialRequired;

    /// <summary>
    /// Testing needs an Available key and at least one client in Registered or RestartRequired; the
    /// server state isn't checked here.
    /// </summary>
    private bool CanTest()
        => _state?.Credential.State is LlmCredentialDeploymentState.Available
            && _state.Clients.Any(client => client.State is
                LlmClientRegistrationState.Registered or LlmClientRegistrationState.RestartRequired);

    /// <summary>
    /// Opening requires a successful report whose selected ids include this client, a client that
    /// still counts as registered, and the client's own CanLaunch flag. For example, a client
    /// registered after the last test run has no Open button until the test runs again.
    /// </summary>
    private bool CanOpen(LlmClientRegistrationStatus client)
        => _readinessReport is { Success: true } report
            && report.SelectedClientIds.Contains(client.ClientId, StringComparer.Ordinal)
            && client.State is LlmClientRegistrationState.Registered or LlmClientRegistrationState.RestartRequired
            && client.CanLaunch;

    /// <summary>
    /// The class suffix is the lower-cased enum name, for example Skipped gives
    /// "llm-setup-readiness-skipped".
    /// </summary>
    private static string GetReadinessItemClass(LlmReadinessState state)
        => $"llm-setup-readiness-item llm-setup-readiness-{state.ToString().ToLowerInvariant()}";

    /// <summary>
    /// Any state that isn't listed, such as one not yet started, shows an empty circle.
    /// </summary>
    private static string GetReadinessStatusSymbol(LlmReadinessState state)
        => state switch
        {
            LlmReadinessState.Running => "…",
            LlmReadinessState.Passed => "✓",
            LlmReadinessState.Failed => "×",
            LlmReadinessState.Skipped => "–",
            _ => "○",
        };

    /// <summary>
    /// When the server may keep a new key that couldn't be revoked, the text tells the user so;
    /// otherwise it suggests checking the connection.
    /// </summary>
    private static string GetDeploymentFailureText(LlmCredentialDeploymentResult result)
        => result.ServerCleanupRequired
            ? "Die Bereitstellung ist fehlgeschlagen. Ein neuer Server-Schlüssel konnte möglicherweise nicht automatisch widerrufen werden."
            : "Der KI-Schlüssel konnte nicht sicher bereitgestellt werden. Prüfen Sie die Serververbindung und versuchen Sie es erneut.";

    /// <summary>
    /// A server key that may still be active is reported separately, because in that case local
    /// data was kept where possible.
    /// </summary>
    private static string GetRemovalFailureText(LlmCredentialRemovalResult result)
        => result.ServerKeyMayRemainActive
            ? "Der Server-Schlüssel konnte nicht bestätigt widerrufen werden. Die lokalen Daten wurden deshalb soweit möglich beibehalten."
            : "Die lokalen KI-Daten konnten nicht vollständig entfernt werden.";

    /// <summary>
    /// A saved registration that still needs a client restart tells the user they can test now and
    /// restart the client afterwards.
    /// </summary>
    private static string GetRegistrationSuccessText(LlmClientRegistrationResult result)
        => result.RestartRequired
            ? "Die Registrierung wurde gespeichert. Sie können die Einrichtung jetzt testen; starten Sie den Desktop-Client danach vollständig neu, damit er die Änderung lädt."
            : "Die Registrierung ist aktuell.";

    /// <summary>
    /// Uses the state carried by the result to pick the text; only NotInstalled and Blocked get
    /// specific messages.
    /// </summary>
    private static string GetRegistrationFailureText(LlmClientRegistrationResult result)
        => result.State switch
        {
            LlmClientRegistrationState.NotInstalled => "Der ausgewählte Desktop-Client wurde nicht gefunden.",
            LlmClientRegistrationState.Blocked => "Eine lokale Verwaltungsrichtlinie blockiert die Registrierung.",
            _ => "Die Registrierung konnte nicht sicher geändert werden. Prüfen Sie die Client-Karte und versuchen Sie es erneut.",
        };

    /// <summary>
    /// Builds the text for the diagnostics block from enum states, the refresh time and client ids
    /// only. The server address and user id, shown elsewhere in the dialog, are left out.
    /// </summary>
    private string BuildSanitizedDiagnostics()
    {
        if (_state is null)
        {
            return "Kein Status verfügbar.";
        }

        // The refresh time uses the round-trip format "O", so it shows full precision and the
        // time-zone marker.
        var lines = new List<string>
        {
            $"Serverstatus: {_state.Server.State}",
            $"Schlüsselstatus: {_state.Credential.State}",
            $"MCP-Programmstatus: {_state.Executable.State}",
            $"Aktualisierungsgrund: {_state.RefreshReason}",
            $"Aktualisiert (UTC): {_state.RefreshedUtc:O}",
        };
        // One line per client with its id, state and restart flag, in the order of state.Clients.
        lines.AddRange(_state.Clients.Select(client =>
            $"Client {client.ClientId}: {client.State}; Neustart={client.RestartRequired}"));

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Marks the component disposed first so that queued handlers and RunActionAsync's finally
    /// block stop rendering. It then cancels and releases any running operation and detaches from
    /// the coordinator.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        _isDisposed = true;
        _operationCancellation?.Cancel();
        _operationCancellation?.Dispose();
        _operationCancellation = null;
        if (_coordinator is not null)
        {
            // Detaching stops the coordinator from calling into a component that has left the
            // render tree.
            _coordinator.StateChanged -= Coordinator_StateChanged;
        }

        return ValueTask.CompletedTask;
    }
}
