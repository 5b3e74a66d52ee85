/*
 * Hosts a scheduler for a planning session and keeps a local view state in step with the session.
 * Parameter sets and reloads copy the view state from a fresh session snapshot, while captures and
 * change events write it back. Disposal requests a render before releasing the scheduler.
 */
using Microsoft.AspNetCore.Components;
using PririDex.Common.Objects;
using PririDex.SharedComponents.Core;

namespace PririDex.SharedComponents.Scheduler;

public partial class PlanningViewHost : SeltavanComponentBase
{
    [Parameter, EditorRequired] public PlanningViewSession Session { get; set; } = null!;
    [Parameter] public bool CanDockOut { get; set; }
    [Parameter] public EventCallback DockOutRequested { get; set; }
    [Parameter] public EventCallback FocusRequested { get; set; }
    [Parameter] public EventCallback DockInRequested { get; set; }

    private Scheduler? _scheduler;
    private SchedulerViewState _viewState = new();

    /// <summary>
    /// True only with a scheduler present and the session docked, so a scheduler kept while not
    /// docked does not count.
    /// </summary>
    public bool HasLiveScheduler => _scheduler != null && Session.DockState == PlanningDockState.Docked;

    protected override Task OnParametersSetSafeAsync()
    {
        _viewState = Session.CaptureSnapshot().ViewState;
        return base.OnParametersSetSafeAsync();
    }

    public async Task CaptureViewStateAsync()
    {
        if (_scheduler == null) return;
        _viewState = await _scheduler.CaptureViewStateAsync();
        Session.UpdateViewState(_viewState);
    }

    public async Task EnsureSchedulerDisposedAsync(CancellationToken cancellationToken)
    {
        // Taken before the awaits so that the instance present on entry is the one disposed.
        var schedulerToDispose = _scheduler;
        await InvokeAsync(StateHasChanged);
        await Task.Yield();
        // If the token is cancelled here, the delay throws, so disposal is skipped and the field
        // keeps its reference.
        await Task.Delay(1, cancellationToken);

        if (schedulerToDispose != null)
        {
            await schedulerToDispose.DisposeAsync();
        }

        _scheduler = null;
    }

    public async Task ReloadAsync()
    {
        var snapshot = Session.CaptureSnapshot();
        _viewState = snapshot.ViewState;
        // With no scheduler or no data call nothing reloads, but the view state above is still
        // refreshed.
        if (_scheduler != null && snapshot.DataCall != null)
        {
            await _scheduler.ReloadAsync(snapshot.ClassId, snapshot.DataCall);
        }
    }

    private Task OnViewStateChangedAsync(SchedulerViewState state)
    {
        _viewState = state;
        Session.UpdateViewState(state);
        return Task.CompletedTask;
    }

    private async Task OnSelectionChangedAsync(List<SeltavanItem> items)
    {
        await Session.SelectOwnerItemsAsync(items);
    }
}
