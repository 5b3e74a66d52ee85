/*
 * Blazor code-behind for a modal window that runs one connection measurement at a time and shows
 * its phase, then the result or a failure. ShowAndRunAsync starts RunInteractiveAsync and keeps
 * its task in _activeRun, so repeat calls join the running task. A call made after cancellation
 * first waits for the cancelled run to unwind, then starts anew. Each run owns a fresh
 * CancellationTokenSource in _cancellationSource, and the run and its progress callbacks compare
 * against it, so a cancelled or superseded run never writes a result or phase. Dispose sets
 * _disposed and cancels, and renders that fail after disposal are swallowed.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.DisplaySettings;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Services;
using System.Globalization;
using Exception = System.Exception;

namespace PririDex.SharedComponents.Controls
{
  /// <summary>
  /// Interactive connection test window.
  /// </summary>
  public partial class SpeedtestResultWindow : ComponentBase, IDisposable
  {
    /// <summary>
    /// A run that returns after 0.5 s waits another 1.5 s before its result replaces the measuring
    /// view.
    /// </summary>
    private static readonly TimeSpan MinimumMeasuringDuration = TimeSpan.FromSeconds(2);

    /// <summary>
    /// _state is Measuring while a run is in flight, then Result if the service reports success or
    /// Failed otherwise.
    /// </summary>
    private enum SpeedtestWindowState
    {
      Measuring,
      Result,
      Failed
    }

    private SmModalWindow? _baseWindow;
    private LogWindows? _logWindow;
    /// <summary>
    /// Belongs to the current run and is null when none is active; only that run's finally block
    /// clears and disposes it.
    /// </summary>
    private CancellationTokenSource? _cancellationSource;
    /// <summary>
    /// Lets later calls and RestartAfterRunAsync join the running measurement; the run's finally
    /// block resets it to null.
    /// </summary>
    private Task? _activeRun;
    private SpeedtestResult? _result;
    private SpeedtestPhase _phase = SpeedtestPhase.Preparing;
    private SpeedtestWindowState _state;
    private bool _disposed;

    /// <summary>
    /// Gets or sets the service that performs the measurement.
    /// </summary>
    [Parameter, EditorRequired]
    public SpeedtestExecutionService ExecutionService { get; set; } = default!;

    /// <summary>
    /// Shows the window and runs the measurement once, or shows the existing result without restarting.
    /// </summary>
    public Task ShowAndRunAsync()
    {
      // With no window reference yet or after disposal there is nothing to show or run.
      if (_baseWindow == null || _disposed)
      {
        return Task.CompletedTask;
      }

      var activeRun = _activeRun;
      if (activeRun != null)
      {
        var activeCancellationSource = _cancellationSource;
        // A cancelled run is still unwinding, so wait for it and start fresh instead of handing
        // back the dying task.
        if (activeCancellationSource?.IsCancellationRequested == true)
        {
          return RestartAfterRunAsync(activeRun);
        }

        // Otherwise re-show the window and let the caller await the measurement already running.
        _baseWindow.IsVisible = true;
        return activeRun;
      }

      var runTask = RunInteractiveAsync();
      _activeRun = runTask;
      return runTask;
    }

    private async Task RestartAfterRunAsync(Task activeRun)
    {
      try
      {
        // Failures of the cancelled run are only logged; the restart goes ahead.
        await activeRun;
      }
      catch (Exception ex)
      {
        Log4NetLogger.Debug(typeof(SpeedtestResultWindow), "Cancelled speedtest cleanup failed", ex);
      }

      if (!_disposed)
      {
        // By now the old run's finally has cleared _activeRun, so this starts a new run unless
        // another caller already did.
        await ShowAndRunAsync();
      }
    }

    private async Task RunInteractiveAsync()
    {
      var modalWindow = _baseWindow;
      if (modalWindow == null)
      {
        return;
      }

      modalWindow.IsVisible = true;
      // Captured locally so this run and its callbacks can tell whether the field still points at
      // them.
      var cancellationSource = new CancellationTokenSource();
      _cancellationSource = cancellationSource;
      _result = null;
      _phase = SpeedtestPhase.Preparing;
      _state = SpeedtestWindowState.Measuring;
      // Renders the Measuring state with the Preparing text before the service starts.
      await InvokeAsync(StateHasChanged);

      var measuringStartedUtc = DateTime.UtcNow;
      // Each phase report is tagged with this run's source, so phases from an older run are
      // dropped.
      var progress = new Progress<SpeedtestPhase>(phase => UpdatePhase(phase, cancellationSource));
      try
      {
        var result = await ExecutionService.RunAsync(cancellationSource.Token, progress);
        var remaining = MinimumMeasuringDuration - (DateTime.UtcNow - measuringStartedUtc);
        // No padding after cancellation; a cancel during the delay ends the run without a result.
        if (!cancellationSource.IsCancellationRequested && remaining > TimeSpan.Zero)
        {
          try
          {
            await Task.Delay(remaining, cancellationSource.Token);
          }
          catch (OperationCanceledException)
          {
            return;
          }
        }

        // A cancel, or a newer run replacing _cancellationSource, discards this result.
        if (cancellationSource.IsCancellationRequested || !ReferenceEquals(_cancellationSource, cancellationSource))
        {
          return;
        }

        _result = result;
        _state = result.Success ? SpeedtestWindowState.Result : SpeedtestWindowState.Failed;
      }
      catch (Exception ex)
      {
        // Exceptions caused by cancellation are a normal exit with no result.
        if (cancellationSource.IsCancellationRequested)
        {
          return;
        }

        Log4NetLogger.Debug(typeof(SpeedtestResultWindow), "Interactive speedtest failed unexpectedly", ex);
        // Any other exception is shown as a generic failure instead of reaching the caller.
        _result = CreateUnexpectedFailureResult();
        _state = SpeedtestWindowState.Failed;
      }
      finally
      {
        // A newer run's source is left untouched.
        if (ReferenceEquals(_cancellationSource, cancellationSource))
        {
          _cancellationSource = null;
          cancellationSource.Dispose();
        }

        _activeRun = null;
        try
        {
          if (!_disposed)
          {
            await InvokeAsync(StateHasChanged);
          }
        }
        catch (Exception) when (_disposed)
        {
          // The Blazor renderer may already have been torn down. The completed
          // speedtest state is no longer observable and must not crash the caller.
        }
      }
    }

    private static SpeedtestResult CreateUnexpectedFailureResult()
    {
      return new SpeedtestResult(
        Success: false,
        ErrorMessage: "Die Messung konnte nicht abgeschlossen werden.",
        DownloadMbps: 0,
        UploadMbps: 0,
        DownloadBytes: 0,
        UploadBytes: 0,
        DownloadSeconds: 0,
        UploadSeconds: 0,
        HttpVersion: string.Empty);
    }

    private void UpdatePhase(SpeedtestPhase phase, CancellationTokenSource owner)
    {
      // Progress callbacks are synchronous, so the hop onto the renderer's dispatcher is
      // fire-and-forget.
      _ = UpdatePhaseAsync(phase, owner);
    }

    private async Task UpdatePhaseAsync(SpeedtestPhase phase, CancellationTokenSource owner)
    {
      try
      {
        await InvokeAsync(() =>
        {
          // Ignores phases arriving after disposal or from a run that is no longer current.
          if (_disposed || !ReferenceEquals(_cancellationSource, owner))
          {
            return;
          }

          _phase = phase;
          StateHasChanged();
        });
      }
      catch (Exception) when (_disposed)
      {
        // The component has been disposed. Late progress cannot be applied.
      }
    }

    private string GetPhaseText()
    {
      // Any other phase value falls back to the generic running text.
      return _phase switch
      {
        SpeedtestPhase.Preparing => "Verbindung wird vorbereitet …",
        SpeedtestPhase.Download => "Download wird gemessen …",
        SpeedtestPhase.Upload => "Upload wird gemessen …",
        _ => "Messung läuft …"
      };
    }

    private static string FormatMbps(double megabitsPerSecond)
    {
      // One decimal with the current culture's separator: 93.456 gives "93.5", or "93,5" under a
      // German culture.
      return megabitsPerSecond.ToString("F1", CultureInfo.CurrentCulture);
    }

    private async Task OnWindowCloseRequestedAsync(Microsoft.AspNetCore.Components.Web.MouseEventArgs e)
    {
      // Cancels the run but, unlike the cancel button, does not set IsVisible here.
      CancelActiveRun();
      await InvokeAsync(StateHasChanged);
    }

    private async Task CancelClickHandlerAsync(Microsoft.AspNetCore.Components.Web.MouseEventArgs e)
    {
      CancelActiveRun();
      if (_baseWindow != null)
      {
        _baseWindow.IsVisible = false;
      }

      await InvokeAsync(StateHasChanged);
    }

    private Task RerunClickHandlerAsync(Microsoft.AspNetCore.Components.Web.MouseEventArgs e)
    {
      // Joins a run still in progress or starts a new one, following ShowAndRunAsync.
      return ShowAndRunAsync();
    }

    private async Task LogClickHandlerAsync(Microsoft.AspNetCore.Components.Web.MouseEventArgs e)
    {
      if (_logWindow != null)
      {
        await _logWindow.ShowDialog();
      }
    }

    private async Task CloseClickHandlerAsync(Microsoft.AspNetCore.Components.Web.MouseEventArgs e)
    {
      // Hides without cancelling, so a running measurement continues and a later ShowAndRunAsync
      // shows it again.
      if (_baseWindow != null)
      {
        _baseWindow.IsVisible = false;
      }

      await InvokeAsync(StateHasChanged);
    }

    private void CancelActiveRun()
    {
      try
      {
        // Disposal and an explicit modal close can race. Once the token source is
        // disposed, its non-blocking cancellation work has already been superseded.
        _cancellationSource?.Cancel();
      }
      catch (ObjectDisposedException)
      {
        // The token source has already been disposed.
      }
    }

    /// <summary>
    /// Cancels the active measurement when the component is disposed.
    /// </summary>
    public void Dispose()
    {
      // Set before cancelling so the run's finally block and late progress skip rendering.
      _disposed = true;
      CancelActiveRun();
    }
  }
}
