namespace PririDex.ClientMaui.Components;

using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using PririDex.Common.Models.Identity;
using PririDex.Infrastructure.Service;

/// <summary>IAiChatWindowService-Implementierung: Oeffnet/schliesst ein eigenstaendiges MAUI-Fenster.</summary>
public sealed class MauiAiChatWindowService : IAiChatWindowService
{
    private Window? _window;

    /// <summary>
    /// Only one chat window exists at a time; a second call while it is open activates it and
    /// returns without touching the token, base URL or lease.
    /// </summary>
    public void OpenChatWindow(string token, string apiBaseUrl)
    {
        if (_window is not null)
        {
            // Bereits offen: nur in den Vordergrund holen statt eines zweiten Fensters.
            try
            {
                Application.Current?.ActivateWindow(_window);
            }
            catch
            {
                // Fenster bereits geschlossen o.ae. - ignorieren.
            }

            return;
        }

        // The page reads its token and base URL from this static context, so they must be set
        // before the page is constructed.
        AiChatWindowContext.Token = token;
        AiChatWindowContext.ApiBaseUrl = apiBaseUrl;
        // The lease on the secondary WebView scope is held for the window's lifetime and released
        // in Destroying or in the rollback below.
        AiChatWindowContext.SetSecondaryScopeLease(SecondaryWebViewScope.Acquire());

        Window window = new(new AiChatPage())
        {
            Title = "KI-Assistent",
            Width = 720,
            Height = 760
        };

        try
        {
            Microsoft.Maui.Devices.DisplayInfo info = Microsoft.Maui.Devices.DeviceDisplay.Current.MainDisplayInfo;
            // A non-positive density falls back to 1 so the division cannot yield infinity or NaN.
            // Example: 2560x1440 px at density 2 gives 1280x720 DIPs, so X = (1280 - 720) / 2 =
            // 280.
            double density = info.Density <= 0 ? 1 : info.Density;
            window.X = ((info.Width / density) - window.Width) / 2;
            window.Y = ((info.Height / density) - window.Height) / 2;
        }
        catch
        {
            // Zentrieren ist optional - bei Fehler wird das OS-Default-Placement verwendet.
        }

        // Clearing the field on Destroying lets the next OpenChatWindow create a fresh window
        // instead of activating a dead one.
        window.Destroying += (_, _) =>
        {
            _window = null;
            AiChatWindowContext.ReleaseSecondaryScopeLease();
        };

        // The field is set before OpenWindow, so a reentrant call during opening sees the window
        // and does not open a second one.
        _window = window;
        try
        {
            Application.Current?.OpenWindow(window);
        }
        catch
        {
            // Rollback: ein fehlgeschlagener Open darf weder stale State
            // noch den zweiten WebView-Scope fuer immer stehen lassen.
            _window = null;
            AiChatWindowContext.ReleaseSecondaryScopeLease();
            throw;
        }
    }

    public void CloseChatWindow()
    {
        if (_window is null)
        {
            return;
        }

        // The field is cleared before closing, so a failure inside CloseWindow still leaves the
        // service able to open a new window.
        Window window = _window;
        _window = null;

        try
        {
            Application.Current?.CloseWindow(window);
        }
        catch
        {
            // Fenster bereits zerstoert - ignorieren.
        }
    }

    public void ActivateMainWindow()
    {
        // Der Window-Zugriff gehoert auf den UI-Thread. BeginInvokeOnMainThread plant fire-and-forget.
        try
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    Application? app = Application.Current;
                    // The main window is taken to be the first application window that is not the
                    // chat window; with no other window, nothing is activated.
                    Window? mainWindow = app?.Windows.FirstOrDefault(window => !ReferenceEquals(window, _window));
                    if (app is not null && mainWindow is not null)
                    {
                        app.ActivateWindow(mainWindow);
                    }
                }
                catch
                {
                    // Fenster weg/auf dem falschen Thread - still ignorieren.
                }
            });
        }
        catch
        {
            // MainThread-Dispatch fehlgeschlagen - ignorieren.
        }
    }
}
