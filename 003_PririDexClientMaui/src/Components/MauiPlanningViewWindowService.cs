/*
 * Manages detached native MAUI windows for planning views, at most one per owner id, kept in a
 * registry of WindowEntry records that tie together the session, window, page, placement manager,
 * secondary WebView scope lease and a weak host reference. Opening, activating and closing windows
 * run on the main thread. Refresh and drop calls read the registered host inside the registry's
 * TryUse and then call it outside. Closing either goes through the session's redock, which first
 * disposes the host's scheduler, or closes the window directly. The Destroying handler then saves
 * placement and, after a native close, redocks the session itself.
 */
namespace PririDex.ClientMaui.Components;

using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using PririDex.Common.Models.Identity;
using PririDex.ClientMaui.Platforms.Windows;
using PririDex.SharedComponents.Scheduler;

public sealed class MauiPlanningViewWindowService : IPlanningViewWindowService
{
    public bool IsSupported => true;

    public async Task OpenOrActivateAsync(
        PlanningViewSession session,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);

        // Cancellation is checked once before dispatching and again on the main thread, because
        // the token can fire while the call waits for the UI thread.
        cancellationToken.ThrowIfCancellationRequested();
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A second open for the same owner only brings the existing window to the front; no
            // new page or lease is created.
            WindowEntry? existingEntry = GetEntry(session.OwnerId);
            if (existingEntry is not null)
            {
                Application.Current?.ActivateWindow(existingEntry.Window);
                return;
            }

            Application application = Application.Current
                ?? throw new InvalidOperationException("The MAUI application is not available.");

            // Dieser Scope lebt bewusst ueber die ganze native Fensterzeit.
            IDisposable secondaryScopeLease = SecondaryWebViewScope.Acquire();
            // Declared outside the try so the rollback can dispose it; it stays null if the page
            // constructor throws, hence the null-conditional dispose below.
            PlanningWindowPage page = null!;
            WindowEntry? entryToRegister = null;

            try
            {
                page = new PlanningWindowPage(session, secondaryScopeLease);
                Window window = new(page)
                {
                    Title = $"Planungsansicht - {session.ViewName}",
                    Width = 1100,
                    Height = 800
                };
                CenterOnMainDisplay(window);

                entryToRegister = new WindowEntry(session, window, page, secondaryScopeLease);
                WindowEntry entry = entryToRegister;
                // Both Created and Activated try to attach placement; until Placement is assigned
                // further down, they return without effect.
                window.Created += (_, _) => TryAttachPlacement(entry);
                window.Activated += (_, _) => TryAttachPlacement(entry);
                // Teardown order: dispose the page, persist placement, then hand registry and
                // redock work to an unawaited task that captures its own exceptions.
                window.Destroying += (_, _) =>
                {
                    entry.Page.Dispose();
                    entry.Placement?.Save();
                    _ = HandleWindowDestroyedAsync(entry);
                };

                // Registration happens before OpenWindow, so a duplicate owner fails before any
                // native window exists.
                if (!_windows.TryAdd(entry))
                {
                    throw new InvalidOperationException("A planning window already exists for this owner.");
                }

                // Created after TryAdd, so it reads PlacementSlot as the registry left it.
                entry.Placement = new PlanningWindowPlacementManager(entry.ViewName, entry.PlacementSlot);
                application.OpenWindow(window);
            }
            catch
            {
                // Only a registered entry is removed; if the page or window constructor threw,
                // nothing was added to the registry.
                if (entryToRegister is not null)
                {
                    _windows.RemoveFailed(entryToRegister);
                }

                page?.Dispose();
                secondaryScopeLease.Dispose();
                throw;
            }
        });
    }

    public async Task FocusAsync(Guid ownerId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The registry is read off the main thread; an unknown owner is a silent no-op.
        WindowEntry? entry = GetEntry(ownerId);
        if (entry is null)
        {
            return;
        }

        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            Application.Current?.ActivateWindow(entry.Window);
        });
    }

    public async Task RefreshAsync(Guid ownerId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Der Host wird innerhalb von TryUse gelesen; der Reload selbst laeuft ausserhalb.
        IPlanningViewWindowHost? host = null;
        // Only the host reference is captured inside TryUse; the reload is awaited outside it. A
        // missing entry or a collected weak target leaves host null and skips the reload.
        _windows.TryUse(ownerId, entry => entry.Host?.TryGetTarget(out host));
        if (host is not null)
        {
            await host.ReloadAsync(cancellationToken);
        }
    }

    public async Task<bool> DropPlanningTokenAtPointerAsync(
        Guid ownerId,
        string token,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        IPlanningViewWindowHost? host = null;
        PlanningDropPoint clientPoint = default;
        // The host lookup and the pointer position are read together on the main thread; the drop
        // itself is awaited afterwards.
        bool hasPoint = await MainThread.InvokeOnMainThreadAsync(() =>
        {
            bool found = false;
            _windows.TryUse(ownerId, entry =>
            {
                if (entry.Host?.TryGetTarget(out host) == true
                    && entry.Page.TryGetCurrentPointerCssPoint(out PlanningDropPoint point))
                {
                    clientPoint = point;
                    found = true;
                }
            });

            return found;
        });

        // Returns false when the owner has no entry, the weak host is gone or the page reports no
        // current pointer point; otherwise the host's drop result is returned.
        return hasPoint && host is not null
            && await host.DropPlanningTokenAtClientPointAsync(
                token, clientPoint.X, clientPoint.Y, cancellationToken);
    }

    public async Task DockInAsync(
        Guid ownerId,
        CancellationToken cancellationToken = default)
    {
        WindowEntry? entry = GetEntry(ownerId);
        if (entry is null)
        {
            return;
        }

        // The session drives the redock and calls back into DisposeSchedulerAndCloseWindowAsync,
        // which disposes the scheduler before closing the window.
        PlanningDockTransitionResult result = await entry.Session.RedockAsync(
            token => DisposeSchedulerAndCloseWindowAsync(entry, token),
            cancellationToken);

        // Completed and AlreadyCompleted get their own labels; every other result is logged as
        // not_allowed.
        PlanningTelemetry.DockCompleted(
            "in",
            result switch
            {
                PlanningDockTransitionResult.Completed => "completed",
                PlanningDockTransitionResult.AlreadyCompleted => "already_completed",
                _ => "not_allowed"
            },
            entry.ViewName);
    }

    public Task CloseAsync(
        Guid ownerId,
        PlanningWindowCloseReason reason,
        CancellationToken cancellationToken = default)
    {
        // Desktop und MAUI duerfen bei Zeit-/Inaktivitaetsgrenzen ausschliesslich zu IN docken.
        if (reason is PlanningWindowCloseReason.ApplicationExit or
            PlanningWindowCloseReason.UserNativeClose or
            PlanningWindowCloseReason.UserDockOut)
        {
            // Only ApplicationExit, UserNativeClose and UserDockOut reach this branch, which
            // closes the window without a redock.
            WindowEntry? entry = GetEntry(ownerId);
            if (entry is null)
            {
                return Task.CompletedTask;
            }

            PlanningTelemetry.WindowClosed(reason.ToString(), entry.ViewName);
            return CloseWindowAsync(entry, cancellationToken);
        }

        // Every other close reason docks the view back in instead of just closing the window.
        return DockInAsync(ownerId, cancellationToken);
    }

    public async Task OwnerDisposedAsync(Guid ownerId, CancellationToken cancellationToken = default)
    {
        WindowEntry? entry = GetEntry(ownerId);
        if (entry is not null)
        {
            await CloseWindowAsync(entry, cancellationToken);
        }
    }

    public IDisposable RegisterHost(Guid ownerId, IPlanningViewWindowHost host)
    {
        ArgumentNullException.ThrowIfNull(host);

        // Only a weak reference is stored, so the registry does not keep the host alive; with no
        // entry for the owner, the caller gets a registration whose Dispose does nothing.
        if (!_windows.TryUse(ownerId, entry => entry.Host = new WeakReference<IPlanningViewWindowHost>(host)))
        {
            return EmptyRegistration.Instance;
        }

        return new HostRegistration(this, ownerId, host);
    }

    private async Task CloseWindowAsync(
        WindowEntry entry,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The entry goes through BeginClose before the window is closed; HandleDestroyed's
            // result later decides between the native_close and teardown labels.
            _windows.BeginClose(entry);
            entry.SecondaryScopeLease.Dispose();
            Application.Current?.CloseWindow(entry.Window);
        });
    }

    private async Task DisposeSchedulerAndCloseWindowAsync(
        WindowEntry entry,
        CancellationToken cancellationToken)
    {
        IPlanningViewWindowHost? host = null;
        _windows.TryUse(entry.OwnerId, current => current.Host?.TryGetTarget(out host));

        // Without a live registered host, the scheduler step is skipped and the window is still
        // closed.
        if (host is not null)
        {
            await host.EnsureSchedulerDisposedAsync(cancellationToken);
        }

        await CloseWindowAsync(entry, cancellationToken);
    }

    private async Task HandleWindowDestroyedAsync(WindowEntry entry)
    {
        // Runs unawaited from the Destroying handler, so every exception ends here: a cancellation
        // after the session is already disposed is dropped, and anything else goes to telemetry.
        try
        {
            entry.SecondaryScopeLease.Dispose();
            bool wasNativeClose = _windows.HandleDestroyed(entry);
            PlanningTelemetry.WindowClosed(wasNativeClose ? "native_close" : "teardown", entry.ViewName);

            // Only a native close of a session that is not yet disposed triggers a redock; the
            // callback is a no-op because the window is already gone.
            if (wasNativeClose && entry.Session.DockState != PlanningDockState.Disposed)
            {
                PlanningDockTransitionResult result = await entry.Session.RedockAsync(
                    _ => Task.CompletedTask);
                PlanningTelemetry.DockCompleted(
                    "in",
                    result switch
                    {
                        PlanningDockTransitionResult.Completed => "completed",
                        PlanningDockTransitionResult.AlreadyCompleted => "already_completed",
                        _ => "not_allowed"
                    },
                    entry.ViewName);
            }
        }
        catch (OperationCanceledException) when (entry.Session.DockState == PlanningDockState.Disposed)
        {
            // Session wurde bereits beendet; kein zweiter Redock.
        }
        catch (Exception ex)
        {
            PlanningTelemetry.Capture(ex, "window_destroyed", entry.ViewName);
        }
    }

    private WindowEntry? GetEntry(Guid ownerId)
    {
        return _windows.Get(ownerId);
    }

    private static void TryAttachPlacement(WindowEntry entry)
    {
        // Does nothing until Placement is set and the native AppWindow is available, so it can run
        // safely on every Created and Activated event.
        if (entry.Placement is null)
        {
            return;
        }

        Microsoft.UI.Windowing.AppWindow? appWindow = WindowStateManager.GetAppWindow(entry.Window);
        if (appWindow is not null)
        {
            entry.Placement.Attach(appWindow);
        }
    }

    /// <summary>
    /// Holds everything tied to one detached window; PlacementSlot, Placement and Host are set
    /// after construction, and Host is held only weakly.
    /// </summary>
    private sealed class WindowEntry(
        PlanningViewSession session,
        Window window,
        PlanningWindowPage page,
        IDisposable secondaryScopeLease)
        : IPlanningWindowEntry
    {
        public PlanningViewSession Session { get; } = session;
        public Guid OwnerId => Session.OwnerId;
        public Window Window { get; } = window;
        public PlanningWindowPage Page { get; } = page;
        public IDisposable SecondaryScopeLease { get; } = secondaryScopeLease;
        public string ViewName => Session.ViewName;
        public int PlacementSlot { get; set; }
        public PlanningWindowPlacementManager? Placement { get; set; }
        public WeakReference<IPlanningViewWindowHost>? Host { get; set; }
        public bool SuppressRedock { get; set; }
    }

    private sealed class HostRegistration : IDisposable
    {
        private readonly MauiPlanningViewWindowService _owner;
        private readonly Guid _ownerId;
        private readonly IPlanningViewWindowHost _host;
        private int _disposed;

        public HostRegistration(
            MauiPlanningViewWindowService owner,
            Guid ownerId,
            IPlanningViewWindowHost host)
        {
            _owner = owner;
            _ownerId = ownerId;
            _host = host;
        }

        public void Dispose()
        {
            // Interlocked.Exchange lets only the first Dispose unregister, even when Dispose is
            // called concurrently.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                _owner.UnregisterHost(_ownerId, _host);
            }
        }
    }

    private sealed class EmptyRegistration : IDisposable
    {
        /// <summary>
        /// Shared no-op instance returned when RegisterHost finds no entry.
        /// </summary>
        public static EmptyRegistration Instance { get; } = new();
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Keyed by owner id; every lookup and mutation in this class goes through it.
    /// </summary>
    private readonly PlanningWindowEntryRegistry<WindowEntry> _windows = new();

    private void UnregisterHost(Guid ownerId, IPlanningViewWindowHost host)
    {
        _windows.TryUse(ownerId, entry =>
        {
            // Clears the host only if the stored weak target is still this same host, so disposing
            // an older registration cannot remove a newer one.
            if (entry.Host?.TryGetTarget(out IPlanningViewWindowHost? current) == true
                && ReferenceEquals(current, host))
            {
                entry.Host = null;
            }
        });
    }

    private static void CenterOnMainDisplay(Window window)
    {
        try
        {
            // Direkt in MAUI-DIPs ausrechnen.
            DisplayInfo info = DeviceDisplay.Current.MainDisplayInfo;
            // Display Width and Height are pixels, and dividing by density gives DIPs. Example:
            // 2560x1440 at density 2 is 1280x720, so a 1100x800 window gets X 90 and Y -40. A
            // density of zero or less is treated as 1.
            double density = info.Density <= 0 ? 1 : info.Density;
            window.X = ((info.Width / density) - window.Width) / 2;
            window.Y = ((info.Height / density) - window.Height) / 2;
        }
        catch
        {
            // Zentrieren ist optional.
        }
    }
}
