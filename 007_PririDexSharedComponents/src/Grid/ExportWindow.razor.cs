using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PririDex.Common.Icons;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Services;
using Telerik.Blazor.Components;
using Telerik.SvgIcons;

namespace PririDex.SharedComponents.Grid
{
    /// <summary>
    /// Die Export-Auswahl, ein modales Fenster:
    /// <c>MsExcel.ixvonix [PrintObjects]</c>, die Zwischenablage, und der Stand beim
    /// Laden der Zeilen.
    /// </summary>
    public class ExportWindow : SeltavanComponentBase
    {
        /// <summary>Das Fenster mit den Schaltflächen.</summary>
        private SmModalWindow _baseWindow;

        /// <summary>Der Stand beim Laden der Zeilen.</summary>
        private bool _loading;

        /// <summary>Die bisher geladenen Zeilen.</summary>
        private int _loaded;

        /// <summary>Die Gesamtzahl der zu ladenden Zeilen.</summary>
        private int _loadTotal;

        /// <summary>Der Abbruch des laufenden Ladens.</summary>
        private Action _cancelLoad;

        /// <summary>
        /// Die Anzeige des Stands eines Berichts (<see cref="ShowReportProgressAsync"/>);
        /// <c>null</c> solange das Fenster einen Export-Stand zeigt.
        /// </summary>
        private string _reportText;

        /// <summary>
        /// Der Stand des Berichts in <see cref="_reportText"/>, in Prozent, oder
        /// <c>null</c> für den kreisenden Balken.
        /// </summary>
        private double? _reportPercent;

        /// <summary>Ob die Zeilen vom Server geladen werden.</summary>
        private bool _fromServer;

        /// <summary>Die Antwort der Seite, die gerade über die Leitung kommt.</summary>
        private SmGrid.ExportPageDownload? _download;

        /// <summary>Der Stand der Vorbereitung der aktuellen Seite.</summary>
        private SmGrid.ExportRowStep? _rowStep;

        /// <summary>Die Generation des aktuellen Ladens (D32).</summary>
        private int _loadGeneration;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The style block sits outside the component span so the rule applies to the progress
            // bar rendered inside the modal window.
            builder.AddMarkupContent(0, "<style>\r\n    /* The progress bar fills the width under the progress text (plan D30). */\r\n    .Sm-ExportWindow-bar.k-progressbar {\r\n        width: 100%;\r\n    }\r\n</style>\r\n\r\n");
            builder.OpenElement(1, "span");
            builder.AddAttribute(2, "id", Id);
            builder.AddAttribute(3, "class", "Sm-ExportWindow");
            builder.OpenComponent<SmModalWindow>(4);
            builder.AddComponentParameter(5, "WindowTitle", "Exportieren");
            builder.AddComponentParameter(6, "WindowIcon", "document_down.ico");
            // The window cannot be closed while rows load or a report runs; the only way out then
            // is the cancel button, which calls the stored cancel action.
            builder.AddComponentParameter(7, "AllowCloseWindow", !_loading);
            builder.AddComponentParameter(8, "Width", 400);
            // Sequence numbers jump from 9 to 27 because the content fragment uses 10 to 26 and
            // the button bar 28 to 56; new elements need numbers outside those ranges.
            builder.AddAttribute(9, "WindowContent", (RenderFragment)BuildWindowContent);
            builder.AddAttribute(27, "ButtonBar", (RenderFragment)BuildButtonBar);
            // The reference is captured after the first render, so both fragments render nothing
            // until the window exists and a later render fills them.
            builder.AddComponentReferenceCapture(57, value => _baseWindow = (SmModalWindow)value);
            builder.CloseComponent();
            builder.CloseElement();
        }

        /// <summary>Die Schaltflächen für Excel und die Zwischenablage.</summary>
        private void BuildWindowContent(RenderTreeBuilder builder)
        {
            // On the first render the window reference is not yet set, and MobileMode below would
            // be read from null.
            if (_baseWindow is null)
                return;

            builder.OpenElement(10, "div");
            // The 28 px subtracted from the height leaves room for the button bar.
            builder.AddAttribute(11, "style", (_baseWindow.MobileMode ? "width: calc(100% - 2px);" : "width: 100%;") + "   height: calc(100% - 28px);");

            builder.OpenComponent<TelerikButton>(12);
            builder.AddComponentParameter(13, "Size", "lg");
            builder.AddComponentParameter(14, "Icon", SvgIcon.FileExcel);
            // Both buttons are disabled while this window loads or any other export holds the
            // holder, so a click cannot start a second export.
            builder.AddComponentParameter(15, "Enabled", !IsBusy);
            builder.AddComponentParameter(16, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportExcel));
            builder.AddAttribute(17, "ChildContent", (RenderFragment)(content => content.AddContent(18, " Excel")));
            builder.CloseComponent();

            builder.AddMarkupContent(19, "\r\n                \r\n                    ");

            builder.OpenComponent<TelerikButton>(20);
            builder.AddComponentParameter(21, "Size", "lg");
            builder.AddComponentParameter(22, "Icon", SvgIcon.Clipboard);
            builder.AddComponentParameter(23, "Enabled", !IsBusy);
            builder.AddComponentParameter(24, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportClipboard));
            builder.AddAttribute(25, "ChildContent", (RenderFragment)(content => content.AddContent(26, " Zwischenablage")));
            builder.CloseComponent();

            builder.CloseElement();
        }

        /// <summary>Der Laufbalken mit dem Abbruch, oder der Hinweis auf einen laufenden Export.</summary>
        private void BuildButtonBar(RenderTreeBuilder builder)
        {
            if (_baseWindow is null)
                return;

            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "style", "width: 100%; min-height: 28px; display: flex; align-items: center; gap: 8px;");

            // While loading, the bar replaces the hint about a running export; both never show at
            // once.
            if (_loading)
            {
                builder.OpenElement(30, "div");
                builder.AddAttribute(31, "style", "flex: 1; min-width: 0; display: flex; flex-direction: column; gap: 4px;");

                builder.OpenElement(32, "span");
                builder.AddAttribute(33, "class", "Sm-ExportWindow-progress");
                builder.AddContent(34, ProgressText);
                builder.CloseElement();

                var stepText = LoadStepText;

                if (stepText is not null)
                {
                    builder.OpenElement(35, "span");
                    builder.AddAttribute(36, "class", "Sm-ExportWindow-step");
                    builder.AddContent(37, stepText);
                    builder.CloseElement();
                }

                builder.OpenElement(38, "div");
                builder.AddAttribute(39, "style", "display: flex; align-items: center; gap: 8px;");

                builder.OpenElement(40, "div");
                builder.AddAttribute(41, "style", "flex: 1; min-width: 0;");
                builder.OpenComponent<TelerikProgressBar>(42);
                builder.AddComponentParameter(43, "Class", "Sm-ExportWindow-bar");
                // Without a known percentage the value is 0 and the bar switches to indeterminate
                // mode instead of showing an empty bar.
                builder.AddComponentParameter(44, "Value", ProgressPercent.GetValueOrDefault());
                builder.AddComponentParameter(45, "Max", 100d);
                builder.AddComponentParameter(46, "Indeterminate", !ProgressPercent.HasValue);
                builder.AddAttribute(47, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<ProgressBarLabel>(48);
                    // The built-in label is hidden because the progress text above already states
                    // the count.
                    content.AddComponentParameter(49, "Visible", false);
                    content.CloseComponent();
                }));
                builder.CloseComponent();
                builder.CloseElement();

                builder.AddMarkupContent(50, "\r\n                                ");

                builder.OpenComponent<TelerikButton>(51);
                builder.AddComponentParameter(52, "Size", "lg");
                builder.AddComponentParameter(53, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelLoad));
                builder.AddAttribute(54, "ChildContent", (RenderFragment)(content => content.AddContent(55, " Abbrechen")));
                builder.CloseComponent();

                builder.CloseElement();
                builder.CloseElement();
            }
            else if (ExportHolder.IsBusy)
            {
                builder.AddMarkupContent(56, "<span>Ein Export läuft bereits.</span>");
            }

            builder.CloseElement();
        }

        /// <summary>Das Grid, dessen ausgewählte Zeilen exportiert werden.</summary>
        [Parameter]
        public SmGrid Grid { get; set; }

        /// <summary>
        /// Der anzuzeigende Stand in Prozent, oder <c>null</c> solange das Fenster
        /// nur einen unbestimmten Fortschritt zeigt (<see cref="ShowReportProgressAsync"/>).
        /// </summary>
        private double? ProgressPercent => _reportText is not null
            ? _reportPercent
            : LoadPercent;

        /// <summary>
        /// Der Anteil der vollständig geladenen Zeilen in Prozent (D30), oder
        /// <c>null</c>, solange noch nichts bekannt und nichts geladen ist.
        /// </summary>
        private double? LoadPercent
        {
            get
            {
                // A total of zero or less gives the indeterminate bar and avoids dividing by zero.
                if (_loadTotal <= 0)
                    return null;

                // Beim lokalen Vorbereiten zählt der schon verarbeitete Teil der
                // aktuellen Seite mit (SmGrid.ExportRowStep).
                if (_rowStep is { Count: > 0 } step)
                    return Math.Round(100.0 * Math.Min(_loadTotal, _loaded + step.Done) / _loadTotal, 1);

                // Während das Paket einer Seite geht, zählt dessen geladener Anteil mit.
                if (_download is { } download
                    && download.Response is { Complete: false, Expected: > 0 } response)
                {
                    // The last page can be shorter than the page size, so only the rows still
                    // missing are counted as pending.
                    var pending = Math.Min(download.PageSize, _loadTotal - _loaded);
                    // Received is clamped to Expected so the fraction never exceeds 1 if more
                    // bytes arrive than announced.
                    var fraction = Math.Min(1.0, (double)response.Received / response.Expected.Value);

                    // Example: 1000 rows, 400 loaded, page size 200, half received gives (400 +
                    // 100) / 1000 = 50.0 percent.
                    return Math.Round(100.0 * (_loaded + (pending * fraction)) / _loadTotal, 1);
                }

                // Before the first page arrives nothing is known, so the bar stays indeterminate
                // instead of showing 0 percent.
                return _loaded <= 0 ? null : Math.Round(100.0 * _loaded / _loadTotal, 1);
            }
        }

        /// <summary>Der Stand der Laufbalken-Anzeige (D30).</summary>
        private string ProgressText => _reportText
            ?? $"Lade {_loadTotal:N0} Zeilen:";

        /// <summary>
        /// Die kleinere Anzeige im selben Fenster, über dem Laufbalken: die Seite
        /// mit ihrem Fortschritt beim lokalen Vorbereiten, oder der Empfang der
        /// Daten vom Server.
        /// </summary>
        private string LoadStepText
        {
            get
            {
                // Während eines Berichts zeigt das Fenster nur dessen Stand.
                if (_reportText is not null)
                    return null;

                // Beim lokalen Vorbereiten zeigt das Fenster die Seite der gerade
                // laufenden Export-Tranche in Zeilen statt in Bytes.
                if (_rowStep is { } step)
                    return RowStepText(step);

                // A local source has no download to report, so only a generic processing text is
                // shown.
                if (!_fromServer)
                    return "Daten werden verarbeitet ...";

                // Order matters: a complete response is matched before the expected size, so a
                // finished page shows processing instead of a full byte count; an unknown size
                // falls through to the received bytes only.
                return _download switch
                {
                    null => "Server liest Daten ...",
                    { Response: { Complete: true } } => $"Daten werden verarbeitet ...",
                    { Response.Expected: > 0 } d
                        => $"{ToMegabytes(Math.Min(d.Response.Received, d.Response.Expected!.Value)):N1} "
                            + $"von {ToMegabytes(d.Response.Expected!.Value):N1} MB empfangen ...",
                    { } d => $"{ToMegabytes(d.Response.Received):N1} MB empfangen ..."
                };
            }
        }

        /// <summary>Die kleinere Anzeige mit dem Stand der Vorbereitung.</summary><param name="rowStep">Die inkrementelle Bilanz einer Teiltranche.</param>
        private string RowStepText(SmGrid.ExportRowStep rowStep)
        {
            var phase = rowStep.Work == SmGrid.ExportRowWork.Decode
                ? "Verarbeite"
                : "Formatiere";

            // The count is clamped to the total like the percentage, so the text never reports
            // more rows than were selected.
            return $"{phase} {Math.Min(_loadTotal, _loaded + rowStep.Done):N0} von {_loadTotal:N0} Zeilen ...";
        }

        /// <summary>Die Bytezahl in MB (für die Anzeige beim direkten Abruf).</summary>
        private static double ToMegabytes(long bytes) => bytes / (1024.0 * 1024.0);

        /// <summary>Nach dieser Zeit ohne Ende zeigt das Fenster den Ladestand (D32).</summary>
        private static readonly TimeSpan LoadWindowDelay = TimeSpan.FromSeconds(2.5);

        /// <summary>Eine Anweisung, ein Export oder ein Bericht läuft.</summary>
        private bool IsBusy => _loading || ExportHolder.IsBusy;

        /// <summary>Meldet sich beim Export-Holder an.</summary>
        protected override Task OnInitializedSafeAsync()
        {
            // Other components can claim or release the holder; this subscription keeps the
            // buttons and the busy hint current.
            ExportHolder.Changed += OnExportHolderChanged;

            return Task.CompletedTask;
        }

        /// <summary>Aktualisiert die Anzeige, wenn sich der Export-Stand ändert.</summary>
        private void OnExportHolderChanged() => InvokeAsync(StateHasChanged);

        /// <summary>Löst die Verbindung zum Export-Holder.</summary>
        protected override void Dispose(bool disposing)
        {
            // The holder can outlive this component; without unsubscribing it would keep rendering
            // a disposed component.
            ExportHolder.Changed -= OnExportHolderChanged;

            base.Dispose(disposing);
        }

        /// <summary>Zeigt das Exportfenster.</summary>
        public async Task ShowWindow() => await SetVisibleAsync(true);

        /// <summary>Zeigt oder versteckt das modale Fenster.</summary>
        private async Task SetVisibleAsync(bool visible)
        {
            // Before the first render there is no window, and the request is dropped rather than
            // remembered.
            if (_baseWindow is not null)
            {
                _baseWindow.IsVisible = visible;

                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Meldet den Beginn des Ladens. Den kreisenden Balken (D32) zeigt das Fenster
        /// erst, wenn die Quelle länger als <see cref="LoadWindowDelay"/> braucht – eine
        /// rasch gelieferte Antwort flackert sonst.
        /// </summary>
        /// <param name="total">Die Anzahl der ausgewählten Zeilen.</param>
        /// <param name="cancel">Der Abbruch des Ladens.</param>
        /// <param name="fromServer">
        /// Ob die Zeilen vom Server geladen werden. Bei lokaler Quelle zeigt das
        /// Fenster den Stand aus dem Grid statt des Empfangs.
        /// </param>
        internal Task BeginLoadAsync(int total, Action cancel, bool fromServer)
        {
            _loaded = 0;
            _loadTotal = total;
            _fromServer = fromServer;
            _download = null;
            _rowStep = null;
            _cancelLoad = cancel;
            _loading = true;
            // Eine vorige, inzwischen überholte Verzögerung soll nicht das neue
            // Fenster öffnen – ihre Generation ist dann bereits zu alt.
            var generation = ++_loadGeneration;

            // Deliberately not awaited, so the caller continues loading while the delay runs.
            _ = ShowLoadWindowLaterAsync(generation);

            return Task.CompletedTask;
        }

        /// <summary>Zeigt das Fenster, falls das Laden nach der Verzögerung noch da ist (D32).</summary>
        /// <param name="generation">Die Generation der auslösenden <see cref="BeginLoadAsync"/>.</param>
        private async Task ShowLoadWindowLaterAsync(int generation)
        {
            try
            {
                await Task.Delay(LoadWindowDelay);

                // Both checks are needed: a finished load clears _loading, and a newer load
                // changes the generation.
                if (_loading && generation == _loadGeneration)
                    await SetVisibleAsync(true);
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>Meldet die Anzahl der bisher geladenen Zeilen.</summary>
        internal async Task ReportLoadedAsync(int loaded)
        {
            _loaded = loaded;
            // A reported row count replaces the download and step state of the page just finished,
            // so the percentage falls back to whole rows.
            _download = null;
            _rowStep = null;

            await InvokeAsync(StateHasChanged);
        }

        /// <summary>Meldet die Antwort der Seite, die gerade über die Leitung kommt.</summary>
        /// <param name="download">Der noch offene Anfang der Antwort.</param>
        internal async Task ReportDownloadAsync(SmGrid.ExportPageDownload download)
        {
            _download = download;
            // A new download supersedes the step state, because the step count belongs to the
            // previous phase.
            _rowStep = null;

            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Meldet, wieviele Zeilen der Teiltranche der aktuellen Seite vorbereitet
        /// sind.
        /// </summary>
        /// <param name="rowStep">Die inkrementelle Bilanz einer Teiltranche.</param>
        internal async Task ReportRowStepAsync(SmGrid.ExportRowStep rowStep)
        {
            _rowStep = rowStep;

            await InvokeAsync(StateHasChanged);
        }

        /// <summary>Meldet das Ende des Ladens.</summary>
        internal async Task EndLoadAsync()
        {
            _loading = false;
            // Eine noch wartende Verzögerung darf das Fenster nicht mehr mit dem
            // Ladebalken öffnen (D32).
            _loadGeneration++;
            _cancelLoad = null;
            _download = null;
            _rowStep = null;
            // Also clears the report state, so the next export is not shown with a stale report
            // text.
            _reportText = null;
            _reportPercent = null;

            await SetVisibleAsync(false);
        }

        /// <summary>
        /// Zeigt im Exportfenster den Stand eines laufenden Berichts mit demselben
        /// Laufbalken wie der Export – der Anwender soll sehen, daß es vorangeht, und
        /// den Bericht abbrechen können.
        /// </summary>
        /// <param name="text">Der Stand des Berichts.</param>
        /// <param name="percent">
        /// Der Stand in Prozent, oder <c>null</c> für den kreisenden Balken.
        /// </param>
        /// <param name="cancel">Der Abbruch des Berichts.</param>
        internal async Task ShowReportProgressAsync(string text, double? percent, Action cancel)
        {
            _reportText = text;
            _reportPercent = percent;
            _cancelLoad = cancel;
            // The same loading flag is used, so a report also blocks closing the window and both
            // export buttons.
            _loading = true;

            await SetVisibleAsync(true);
        }

        /// <summary>Meldet das Ende eines Berichts (<see cref="ShowReportProgressAsync"/>).</summary>
        internal async Task EndReportAsync()
        {
            // Nur ein angezeigter Bericht beendet die Anzeige; ein laufendes Laden
            // eines Exports bleibt stehen.
            if (_reportText is not null)
                await EndLoadAsync();
        }

        private void CancelLoad() => _cancelLoad?.Invoke();

        private async Task ExportExcel()
        {
            if (Grid != null && !IsBusy)
            {
                // The window is hidden before the script command runs, so it does not stay open
                // over what the script shows.
                await SetVisibleAsync(false);

                await StateProvider.ExecuteCommandAsync(Grid, new ExecuteScriptArgs
                {
                    Command = "execscript:MsExcel.ixvonix [PrintObjects]",
                    Sender = Grid
                });
            }
        }

        private async Task ExportClipboard()
        {
            // The claim is made only when nothing is busy; a null operation means another export
            // holds the holder.
            var operation = Grid is not null && !IsBusy ? ExportHolder.TryClaimLocal() : null;

            if (operation is null)
                return;

            try
            {
                await Grid.ExportToClipboard(operation.CancellationToken);
            }
            finally
            {
                // The operation is released even when the clipboard export throws, so the holder
                // does not stay busy.
                operation.Dispose();
                await SetVisibleAsync(false);
            }
        }

        /// <summary>Hält den laufenden Export (<see cref="GridExportOperationHolder"/>).</summary>
        [Inject] private GridExportOperationHolder ExportHolder { get; set; }

        /// <summary>Der Zugriff auf die Grid-Befehle (<see cref="IAccountManagement.ExecuteCommandAsync"/>).</summary>
        [Inject] private IAccountManagement StateProvider { get; set; }

        /// <summary>Der Zwischenspeicher der geladenen Bilder (nicht benutzt).</summary>
        [Inject] private IImageCacheService ImageCacheService { get; set; }

        /// <summary>Die Server-Anfragen (nicht benutzt).</summary>
        [Inject] private IHelperService HelperService { get; set; }

        /// <summary>Die Kamera-Anfragen (nicht benutzt).</summary>
        [Inject] private ICameraService CameraService { get; set; }

        /// <summary>Die Wartebildschirm-Anzeige (nicht benutzt).</summary>
        [Inject] private SplashScreenHandler Splash { get; set; }

        /// <summary>Der Protokollspeicher (nicht benutzt).</summary>
        [Inject] private MemoryLogger Logger { get; set; }

        /// <summary>Die Fabrik der Themen (nicht benutzt).</summary>
        [Inject] private PririDex.Common.DisplaySettings.ThemeFactory ThemesFactory { get; set; }

        /// <summary>Die Anzeige der Mandantenwahl (nicht benutzt).</summary>
        [Inject] private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; }

        /// <summary>Die Anzeige der Optionen (nicht benutzt).</summary>
        [Inject] private OptionsWindowHandler OptionsWindowHandling { get; set; }

        /// <summary>Der Zugriff auf die Zwischenablage (nicht benutzt).</summary>
        [Inject] private ClipboardService ClipboardService { get; set; }

        /// <summary>Die Objekte der Anzeige (nicht benutzt).</summary>
        [Inject] private BasicObjectManager Bom { get; set; }

        /// <summary>Die Verbindung zum Server (nicht benutzt).</summary>
        [Inject] private ISeltavanClientClient SeltavanClient { get; set; }

        /// <summary>Die JavaScript-Aufrufe des Browsers (nicht benutzt).</summary>
        [Inject] private IJSRuntime Js { get; set; }

    }
}
