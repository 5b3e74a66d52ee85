namespace PririDex.SharedComponents.Scheduler;

/// <summary>
/// Opens and drives the separate windows a detached planning view lives in. Hosts that cannot open
/// windows use <see cref="UnsupportedPlanningViewWindowService"/>.
/// </summary>
public interface IPlanningViewWindowService
{
    bool IsSupported { get; }

    Task OpenOrActivateAsync(PlanningViewSession session, CancellationToken cancellationToken = default);

    Task FocusAsync(Guid ownerId, CancellationToken cancellationToken = default);

    Task RefreshAsync(Guid ownerId, CancellationToken cancellationToken = default);

    Task<bool> DropPlanningTokenAtPointerAsync(Guid ownerId, string token, CancellationToken cancellationToken = default);

    Task DockInAsync(Guid ownerId, CancellationToken cancellationToken = default);

    Task CloseAsync(Guid ownerId, PlanningWindowCloseReason reason, CancellationToken cancellationToken = default);

    Task OwnerDisposedAsync(Guid ownerId, CancellationToken cancellationToken = default);

    IDisposable RegisterHost(Guid ownerId, IPlanningViewWindowHost host);
}

/// <summary>The scheduler shown inside a detached planning window, as the window service reaches it.</summary>
public interface IPlanningViewWindowHost
{
    Task ReloadAsync(CancellationToken cancellationToken);

    Task<bool> DropPlanningTokenAtClientPointAsync(string token, double clientX, double clientY, CancellationToken cancellationToken);

    Task EnsureSchedulerDisposedAsync(CancellationToken cancellationToken);
}
