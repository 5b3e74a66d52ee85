using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Services;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using PririDex.Common;
using Exception = System.Exception;

namespace PririDex.SharedComponents.Grid
{
    /// <summary>
    /// Beantwortet die Anfragen <c>GetGridExportData</c> des Servers mit den Zeilen
    /// des laufenden Grid-Exports und sendet die Antwort als
    /// <c>GetGridExportDataResult</c> an den Client zurück.
    /// </summary>
    /// <remarks>
    /// Eine Anfrage mit Quellbezeichner startet den Export erst bei ihrem Eintreffen
    /// (On-demand): die Auswahl des Grids wird dann erfaßt und als erste Seite
    /// beantwortet.
    /// </remarks>
    public class GridExportData : ComponentBase
    {
        /// <summary>Der Name der Rückmeldung an den Client.</summary>
        private const string ResultMethod = "GetGridExportDataResult";

        /// <summary>Die Laufzeit bis zum Abbruch einer On-demand-Erfassung.</summary>
        private static readonly TimeSpan OnDemandCaptureTimeout = TimeSpan.FromSeconds(60);
        /// <summary>
        /// The component renders nothing; it only answers the server callback.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
        }

        /// <summary>Meldet die Antwort auf <c>GetGridExportData</c> beim Client an.</summary>
        protected override async Task OnInitializedAsync()
        {
            // The callback is registered under the method name, so renaming GetGridExportData
            // changes what the server must call.
            await SeltavanClient.RegisterCallBackMethod(nameof(GetGridExportData), GetGridExportData);

            await base.OnInitializedAsync();
        }

        /// <summary>
        /// Beantwortet die Anfrage des Servers. Der Aufruf kehrt sofort mit "Data"
        /// zurück; die eigentliche Antwort geht als <c>GetGridExportDataResult</c>
        /// an den Client.
        /// </summary>
        /// <param name="sender">Der Absender (ungenutzt).</param>
        /// <param name="content">Die Anfrage als JSON.</param>
        private Task<string> GetGridExportData(string sender, string content)
        {
            var request = GridExportDataResponder.ParseRequest(content);

            // Only a request with a source id starts a capture; all other requests are answered
            // from the running operation.
            if (request is not null && !string.IsNullOrEmpty(request.InitSourceId))
            {
                // Not awaited: the server receives "Data" right away and the actual answer follows
                // later as a separate message.
                AnswerOnDemandAsync(request);

                return Task.FromResult("Data");
            }

            var response = GridExportDataResponder.Respond(content, ExportHolder, TimeProvider.System);

            // Not awaited either; errors while sending are logged inside SendResultAsync.
            SendResultAsync(Serialize(response));

            return Task.FromResult("Data");
        }

        /// <summary>
        /// Bedient eine On-demand-Seitenanfrage: startet den Export und sendet die
        /// Antwort, bei einem Fehler eine Absage.
        /// </summary>
        private async Task AnswerOnDemandAsync(GridExportDataRequest request)
        {
            GridExportDataResponse response = null;

            try
            {
                // The capture reads grid state, so it runs on the component's renderer context.
                await InvokeAsync(async () => response = await StartOnDemandExportAsync(request));

                // If the start produced no response, a refusal is still sent so the server does
                // not wait without an answer.
                response ??= Refuse(request, "no-operation", "no answer");
            }
            catch (Exception exception)
            {
                Log4NetLogger.Warn(typeof(GridExportData), "The on-demand grid export failed: " + exception.Message);

                // Any failure still produces an answer to the server, with the same no-operation
                // status.
                response = Refuse(request, "no-operation", "capture failed");
            }

            await SendResultAsync(Serialize(response));
        }

        /// <summary>
        /// Erfaßt die Auswahl des Grids des registrierten Skriptaufrufs und startet
        /// die Exportoperation. Eine fremde, schon laufende Operation bleibt
        /// unangetastet.
        /// </summary>
        private async Task<GridExportDataResponse> StartOnDemandExportAsync(GridExportDataRequest request)
        {
            // An empty export id is refused before the registration is consumed, so the
            // registration stays available.
            var registration = request.ExportId.Length == 0
                ? null
                : GridSources.TryConsume(request.InitSourceId, request.CallBackId);

            if (registration is null)
                return Refuse(request, "no-operation", "no running script call for this source");

            var source = registration.Context;

            // A grid or card that changed since the script started would export the wrong rows.
            if (!source.IsUnchanged())
                return Refuse(request, "cancelled", "the grid or the card changed since the script started");

            if (!source.Grid.SelectedItems.Any())
                return Refuse(request, "no-operation", "no rows are selected");

            var operation = new GridExportOperation(source.CallBackId, source.Grid, source.AnchorKey, null, request.ExportId);

            if (!ExportHolder.TryStart(operation))
                return Refuse(request, "no-operation", "another export is running");

            // The job epoch taken here must be ended again on every failed path that follows.
            var jobEpoch = ExportHolder.MarkLegacyJobStarted();

            // A change of context cancels the running operation; the handler is detached again
            // through the registry or below.
            source.Grid.ExportContextChanged += CancelOnContextChange;

            // If the script call has already ended, the operation, the job epoch and the event
            // subscription are all rolled back.
            if (!GridSources.TryAttach(registration, operation, jobEpoch, DetachContextCancellation))
            {
                ExportHolder.Cancel(operation);
                ExportHolder.MarkLegacyJobEnded(jobEpoch);
                DetachContextCancellation();

                return Refuse(request, "cancelled", "the script call already ended");
            }

            try
            {
                using var capture = CancellationTokenSource.CreateLinkedTokenSource(operation.CancellationToken);

                // The linked source ends the capture on cancellation of the operation or after 60
                // seconds, whichever comes first.
                capture.CancelAfter(OnDemandCaptureTimeout);

                var captured = await source.Grid.FromSelectionAsync(capture.Token);

                // An empty selection or rows the operation refuses count as a failed capture, not
                // as an empty export.
                if (captured.Rows.Length == 0 || !operation.SetRows(captured.Captions, captured.Rows, captured.Keys, captured.RowIds))
                {
                    ExportHolder.Fail(operation);

                    return Refuse(request, "cancelled", "the selection could not be captured");
                }
            }
            catch (OperationCanceledException)
            {
                ExportHolder.Cancel(operation);

                return Refuse(request, "cancelled", "the capture was cancelled or took too long");
            }
            catch
            {
                ExportHolder.Fail(operation);
                throw;
            }

            var nowMs = TimeProvider.System.GetUtcNow();
            var response = GridExportDataResponder.Build(request, operation, nowMs);

            Log4NetLogger.Info(typeof(GridExportData), $"GridExportData on-demand export {request.ExportId} for {request.CallBackId}: rows={operation.Rows.Length} status={response.Status}");

            return response;

            // Local functions capture this operation and grid, so the handler removed here is the
            // same delegate that was added.
            void CancelOnContextChange() => ExportHolder.Cancel(operation);

            void DetachContextCancellation() => source.Grid.ExportContextChanged -= CancelOnContextChange;
        }

        /// <summary>
        /// Eine Absage mit dem gegebenen Status; der Grund wird protokolliert.
        /// </summary>
        private static GridExportDataResponse Refuse(GridExportDataRequest request, string status, string reason)
        {
            Log4NetLogger.Info(typeof(GridExportData), $"GridExportData on-demand export {request.ExportId} for {request.CallBackId} refused: {reason}");

            // The refusal repeats the request's ids and offset so the server can match it to the
            // request.
            return new GridExportDataResponse
            {
                CallBackId = request.CallBackId,
                ExportId = request.ExportId,
                RequestId = request.RequestId,
                Offset = request.Offset,
                Status = status
            };
        }

        /// <summary>Die Antwort als JSON; Größe und Status werden protokolliert.</summary>
        private static string Serialize(GridExportDataResponse response)
        {
            var json = JsonSerializer.Serialize(response, GridExportDataResponder.SerializerOptions);

            // Rows is read for the log; the byte count is the UTF-8 size of the JSON as it is
            // sent.
            Log4NetLogger.Info(typeof(GridExportData), $"GridExportData chunk {response.CallBackId} offset={response.Offset} rows={response.Rows.Length} bytes={Encoding.UTF8.GetByteCount(json)} status={response.Status}");

            return json;
        }

        /// <summary>
        /// Sendet die Antwort an den Client; ein Fehler beim Senden wird nur
        /// protokolliert.
        /// </summary>
        /// <param name="json">Die Antwort als JSON.</param>
        private async Task SendResultAsync(string json)
        {
            try
            {
                // A failed send is logged only; the server gets no further answer for this
                // request.
                await PririDex.Common.HelpFunctions.SendMessageToClient(SeltavanClient, ResultMethod, json);
            }
            catch (Exception exception)
            {
                Log4NetLogger.Warn(typeof(GridExportData), "Sending GetGridExportDataResult failed: " + exception.Message);
            }
        }

        /// <summary>Die Registrierung der laufenden Skriptaufrufe je Quelle.</summary>
        [Inject] private GridSourceRegistry GridSources { get; set; }

        /// <summary>Hält den laufenden Export (<see cref="GridExportOperationHolder"/>).</summary>
        [Inject] private GridExportOperationHolder ExportHolder { get; set; }

        /// <summary>Der Zwischenspeicher der geladenen Bilder (nicht benutzt).</summary>
        [Inject] private IImageCacheService ImageCacheService { get; set; }

        /// <summary>Die Server-Anfragen (nicht benutzt).</summary>
        [Inject] private IHelperService HelperService { get; set; }

        /// <summary>Die Kamera-Anfragen (nicht benutzt).</summary>
        [Inject] private ICameraService CameraService { get; set; }

        /// <summary>Die Wartebildschirm-Anzeige (nicht benutzt).</summary>
        [Inject] private SplashScreenHandler Splash { get; set; }

        /// <summary>Der Protokolspeicher (nicht benutzt).</summary>
        [Inject] private MemoryLogger Logger { get; set; }

        /// <summary>Die Fabrik der Themes (nicht benutzt).</summary>
        [Inject] private PririDex.Common.DisplaySettings.ThemeFactory ThemesFactory { get; set; }

        /// <summary>Die Anzeige der Mandantenwahl (nicht benutzt).</summary>
        [Inject] private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; }

        /// <summary>Die Anzeige der Optionen (nicht benutzt).</summary>
        [Inject] private OptionsWindowHandler OptionsWindowHandling { get; set; }

        /// <summary>Der Zugriff auf die Zwischenablage (nicht benutzt).</summary>
        [Inject] private ClipboardService ClipboardService { get; set; }

        /// <summary>Die Bildschirmobjekte (nicht benutzt).</summary>
        [Inject] private BasicObjectManager Bom { get; set; }

        /// <summary>Die Verbindung zum Server (nicht benutzt).</summary>
        [Inject] private ISeltavanClientClient SeltavanClient { get; set; }

        /// <summary>Die JavaScript-Aufrufe des Browsers (nicht benutzt).</summary>
        [Inject] private IJSRuntime Js { get; set; }
    }
}
