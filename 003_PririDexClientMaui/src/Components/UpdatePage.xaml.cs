/*
 * Runs the visible update flow. When the page appears it either asks the user to confirm an update
 * or, after a failed automatic update, shows recovery choices. While the view model performs the
 * update, a splash overlay mirrors its phase, progress and status text through property-change
 * notifications. If an update attempt returns without the app quitting, a panel of up to three
 * buttons offers a visible retry, a browser download or "later". Choosing "later" either
 * relaunches the installed app or swaps this page's window for the main window.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using System.ComponentModel;
using System;
using PririDex.Common.Splash;
using PririDex.Common.Logging;
using PririDex.ClientMaui.Services;
using Exception = System.Exception;
using PririDex.ClientMaui.Components.SplashOverlay;
using System.Diagnostics;

namespace PririDex.ClientMaui.Components;

public partial class UpdatePage : ContentPage
{
    private readonly UpdateViewModel _vm;
    private readonly UpdateMode _mode;
    private readonly string? _failedVersion;
    private readonly string? _failureStep;
    private readonly string? _failureError;
    private readonly int _attempts;
    private readonly ISplashTemplateService _splashTemplateService;
    private MauiSplashOverlayService? _splash;
    /// <summary>
    /// Holds the last mapped splash percentage, which is passed back into UpdateSplashProgress.Map
    /// as the previous value on each progress change.
    /// </summary>
    private int _lastSplashPercent;
    /// <summary>
    /// Raised with this page as sender whenever the splash overlay reports its first content as
    /// ready, so outside code can react without knowing the overlay.
    /// </summary>
    internal event EventHandler? FirstSplashContentReady;

    /// <summary>
    /// These values are stored in each choice button's CommandParameter and compared in
    /// OnChoiceClicked, so they must stay in sync with the switch there.
    /// </summary>
    private const string ChoiceRetry = "retry";
    private const string ChoiceBrowser = "browser";
    private const string ChoiceLater = "later";


    /// <summary>
    /// A true startUpdate selects AutomaticCheck and a false one selects UserInitiatedCheck.
    /// </summary>
    public UpdatePage(ISplashTemplateService splashTemplateService, bool startUpdate = false)
        : this(splashTemplateService, startUpdate ? UpdateMode.AutomaticCheck : UpdateMode.UserInitiatedCheck)
    {
    }

    public UpdatePage(
        ISplashTemplateService splashTemplateService,
        UpdateMode mode,
        string? failedVersion = null,
        string? failureStep = null,
        string? failureError = null,
        int attempts = 0)
    {
        InitializeComponent();
        _splashTemplateService = splashTemplateService;
        _vm = new UpdateViewModel();
        _mode = mode;
        // The pending update target is restored up front for a retry, or for a forced run when an
        // update marker exists. The result is ignored here, and OnChoiceClicked checks it again
        // before acting.
        if (mode == UpdateMode.RetryAfterFailure ||
            (mode == UpdateMode.Forced && UpdateMarker.TryRead(UpdateViewModel.UpdateStateDirectory) != null))
        {
            UpdateViewModel.RestorePendingSelection();
        }
        _failedVersion = failedVersion;
        _failureStep = failureStep;
        _failureError = failureError;
        _attempts = attempts;

        BindingContext = _vm;
    }

    async Task AskForUpdateAsync()
    {
        try
        {
            // Only non-forced modes ask first, and declining quits the application rather than
            // continuing startup.
            if (_mode != UpdateMode.Forced)
            {
                var update = await DisplayAlertAsync(
                        "Update verfügbar",
                        "Es steht ein neues Update zur Verfügung. Möchten Sie das Update jetzt starten?",
                        "Ja",
                        "Nein");

                if (update)
                {
                    ShowSplash();
                    // The first argument is always false here, because this branch runs only when
                    // the mode is not Forced.
                    await _vm.StartUpdateAsync(_mode == UpdateMode.Forced, true);
                    // StartUpdateAsync returning means the app is still running, so the user is
                    // given recovery choices instead of being left on the splash.
                    ShowFailureChoicesIfStillOpen();
                }
                else
                {
                    await DisplayAlertAsync("Info", "Das Update wurde abgebrochen. Die Anwendung wird jetzt beendet.", "OK");
                    Application.Current?.Quit();
                }
            }
            else
            {
                ShowSplash();
                await _vm.StartUpdateAsync(true, true);
                ShowFailureChoicesIfStillOpen();
            }
        }
        catch (Exception ex)
        {
            // Ensure a failure can never leave the user on a blank/dead screen
            await DisplayAlertAsync("Fehler", ex.Message, "OK");
        }
    }

    private async void OnPageAppearing(object? sender, System.EventArgs e)
    {
        // Waits 100 ms, then dispatches the mode-dependent flow onto the main thread.
        await Task.Delay(100);

        await MainThread.InvokeOnMainThreadAsync(
            async () =>
            {
                if (_mode == UpdateMode.RetryAfterFailure)
                {
                    // This call is synchronous despite its name and only fills and shows the
                    // choice panel.
                    OfferRetryAsync();
                }
                else
                {
                    await AskForUpdateAsync();
                }
            });
    }

    private void OnPageUnloaded(object? sender, EventArgs e)
    {
        HideSplash();
        // The view-model subscription is made only together with splash creation in ShowSplash, so
        // it is removed only when a splash exists.
        if (_splash is not null)
        {
            _vm.PropertyChanged -= OnViewModelPropertyChanged;
        }
    }

    private void ShowSplash()
    {
        // The overlay and the property subscription are created once, starting at the Preparing
        // percentage. Later calls, such as a retry after the panel hid the splash, only
        // re-register the host.
        if (_splash == null)
        {
            _splash = new MauiSplashOverlayService(_splashTemplateService);
            _splash.FirstContentReady += (_, e) => FirstSplashContentReady?.Invoke(this, e);
            _vm.PropertyChanged += OnViewModelPropertyChanged;
            _lastSplashPercent = UpdateSplashProgress.Map(UpdatePhase.Preparing, 0, 0);
            _splash.Update(_lastSplashPercent, "Update wird vorbereitet...");
        }
        _splash.RegisterHost(SplashHost);
    }

    private void HideSplash()
    {
        _splash?.Hide();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only phase, percent and status text changes affect the overlay, and all other property
        // notifications are ignored.
        if (e.PropertyName is not (nameof(UpdateViewModel.Phase) or nameof(UpdateViewModel.ProgressPercent) or nameof(UpdateViewModel.StatusText)))
        {
            return;
        }

        _lastSplashPercent = UpdateSplashProgress.Map(_vm.Phase, _vm.ProgressPercent, _lastSplashPercent);
        // A blank or whitespace status text is passed as null.
        _splash?.Update(_lastSplashPercent, string.IsNullOrWhiteSpace(_vm.StatusText) ? null : _vm.StatusText);
    }

    /// <summary>Runs on autostart after a failed automatic update: asks whether the update should be retried visibly.</summary>
    private void OfferRetryAsync()
    {
        try
        {
            var extra = "";
            // The detail suffix appears when either value is present. For example, step "download"
            // with no error gives " (Schritt: download, Fehler: )".
            if (!string.IsNullOrEmpty(_failureStep) || !string.IsNullOrEmpty(_failureError))
            {
                extra = $" (Schritt: {_failureStep}, Fehler: {_failureError})";
            }

            // An exact ordinal match on this step replaces the generic failure message with
            // instructions to close the connected app.
            var isLockedMcpExe = string.Equals(_failureStep, "abort-mcp-exe-locked", StringComparison.Ordinal);
            var message = isLockedMcpExe
                ? "Die MCP-Programmdatei ist gesperrt. Beenden Sie die verbundene KI-App (z. B. Claude Desktop oder Codex) und wählen Sie „Update sichtbar wiederholen“."
                : $"Das automatische Update auf Version {_failedVersion} konnte nicht abgeschlossen werden.{extra}";
            // From the second attempt on, the browser download moves to the first button and a
            // manual-download hint is appended, except in the locked-executable case.
            if (_attempts >= 2)
            {
                if (!isLockedMcpExe)
                {
                    message += " Wir empfehlen, das Update manuell über den Browser herunterzuladen.";
                }
                ShowChoices("Update fehlgeschlagen", message,
                    ("Download im Browser öffnen", ChoiceBrowser),
                    ("Update sichtbar wiederholen", ChoiceRetry),
                    ("Später", ChoiceLater));
            }
            else
            {
                ShowChoices("Update fehlgeschlagen", message,
                    ("Update sichtbar wiederholen", ChoiceRetry),
                    ("Download im Browser öffnen", ChoiceBrowser),
                    ("Später", ChoiceLater));
            }
        }
        catch (Exception ex)
        {
            Log4NetLogger.Debug(typeof(UpdatePage), "[AutoUpdate] Retry choices failed - continuing normal startup", ex);
            ContinueNormalStartup();
        }
    }

    /// <summary>
    /// Fills the three fixed button slots in order. Slots without a tuple are hidden, and tuples
    /// beyond the third are ignored. The splash is hidden before the panel appears so the panel is
    /// not left behind the overlay.
    /// </summary>
    private void ShowChoices(string title, string message, params (string Caption, string Choice)[] buttons)
    {
        ChoiceTitle.Text = title;
        ChoiceMessage.Text = message;

        var slots = new[] { ChoiceButton1, ChoiceButton2, ChoiceButton3 };
        for (var i = 0; i < slots.Length; i++)
        {
            if (i < buttons.Length)
            {
                slots[i].Text = buttons[i].Caption;
                slots[i].CommandParameter = buttons[i].Choice;
                slots[i].IsVisible = true;
            }
            else
            {
                slots[i].IsVisible = false;
            }
        }

        HideSplash();
        ChoicePanel.IsVisible = true;
    }

    private async void OnChoiceClicked(object? sender, EventArgs e)
    {
        // A sender that is not a Button or has no string parameter is treated as "later".
        var choice = (sender as Button)?.CommandParameter as string ?? ChoiceLater;
        try
        {
            // Retry and browser choices in retry mode need the stored target. If it cannot be
            // restored, an alert is shown and the panel stays open for another choice.
            if (_mode == UpdateMode.RetryAfterFailure && choice != ChoiceLater)
            {
                if (!UpdateViewModel.RestorePendingSelection())
                {
                    await DisplayAlertAsync(
                        "Update fehlgeschlagen",
                        "Das gespeicherte Updateziel ist unvollstaendig. Bitte laden Sie die gewuenschte Version manuell herunter.",
                        "OK");
                    return;
                }
            }

            switch (choice)
            {
                case ChoiceRetry:
                    // The panel is hidden before the splash is shown again, and a failed retry
                    // re-enters ShowFailureChoicesIfStillOpen, which can show the panel again.
                    ChoicePanel.IsVisible = false;
                    ShowSplash();
                    await _vm.StartUpdateAsync(true, false);
                    ShowFailureChoicesIfStillOpen();
                    break;
                case ChoiceBrowser:
                    // An invalid DownloadUrl makes the Uri constructor throw, so the catch below
                    // falls back to normal startup instead of quitting.
                    await Microsoft.Maui.ApplicationModel.Browser.Default.OpenAsync(new Uri(UpdateViewModel.DownloadUrl));
                    Application.Current?.Quit();
                    break;
                default:
                    ContinueNormalStartup();
                    break;
            }
        }
        catch (Exception ex)
        {
            // Any failure in a recovery action ends in normal startup, so the user is not stranded
            // on the choice panel.
            Log4NetLogger.Debug(typeof(UpdatePage), "[AutoUpdate] Recovery action failed - continuing normal startup", ex);
            ContinueNormalStartup();
        }
    }

    /// <summary>
    /// Shows recovery buttons based on the failure type.
    /// Sig-check: no retry — nothing was staged/applied, the running install may be jeopardised.
    /// Other failures after an update attempt: no silent startup — let the user decide.
    /// </summary>
    private void ShowFailureChoicesIfStillOpen()
    {
        // Nothing is shown once the view model reports the app is quitting.
        if (_vm.HasQuit)
        {
            return;
        }

        // The checks run in order: signature failure first, then installer verification, then
        // retry mode. The first match decides which choices appear, and only the last two offer a
        // retry.
        if (_vm.SignatureCheckFailed)
        {
            ShowSignatureFailedChoices();
            return;
        }

        if (_vm.InstallerVerificationFailed)
        {
            ShowInstallerVerificationFailedChoices();
            return;
        }

        // In retry mode the original failure details, version and attempt count are shown again
        // rather than the current status text.
        if (_mode == UpdateMode.RetryAfterFailure)
        {
            OfferRetryAsync();
            return;
        }

        // The generic fallback shows the view model's current status text as the message.
        ShowChoices("Update fehlgeschlagen", _vm.StatusText,
            ("Update sichtbar wiederholen", ChoiceRetry),
            ("Download im Browser öffnen", ChoiceBrowser),
            ("Später", ChoiceLater));
    }

    private void ShowSignatureFailedChoices()
    {
        // Only browser and "later" are offered here, with no retry button.
        ShowChoices(
            "Signaturprüfung fehlgeschlagen",
            "Die Signatur des heruntergeladenen Updates konnte nicht bestätigt werden. Das Update wurde nicht gestartet. Sie können das Update manuell über den Browser herunterladen.",
            ("Download im Browser öffnen", ChoiceBrowser),
            ("Später", ChoiceLater));
    }

    private void ShowInstallerVerificationFailedChoices()
    {
        // The view model's status text comes first and the browser hint is appended after a space.
        ShowChoices(
            "Installationsdatei konnte nicht geprüft werden",
            _vm.StatusText + " Sie können das Update manuell über den Browser herunterladen.",
            ("Download im Browser öffnen", ChoiceBrowser),
            ("Später", ChoiceLater));
    }

    private void ContinueNormalStartup()
    {
        // When running from a temporary copy, the installed app is relaunched and this process
        // quits instead of opening the main window here.
        if (UpdateViewModel.IsRunningFromTempCopy)
        {
            UpdateViewModel.TryRelaunchInstalledApp();
            Application.Current?.Quit();
            return;
        }

        // The main window is opened before this page's window is closed. If the current
        // application is not App, nothing happens.
        if (Application.Current is App app)
        {
            var mainWindow = app.CreateMainWindow();
            app.OpenWindow(mainWindow);
            if (Window != null)
            {
                app.CloseWindow(Window);
            }
        }
    }
}
