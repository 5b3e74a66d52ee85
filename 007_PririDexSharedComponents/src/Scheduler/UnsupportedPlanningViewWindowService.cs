/*
 * Implements the planning window service for clients without detached planning windows.
 * IsSupported is false and opening a window throws PlatformNotSupportedException. Every other call
 * finishes at once without effect, and a drop reports false.
 */
namespace PririDex.SharedComponents.Scheduler;

public sealed class UnsupportedPlanningViewWindowService : IPlanningViewWindowService
{
    /// <summary>
    /// One shared instance is enough, since the class holds no state.
    /// </summary>
    public static UnsupportedPlanningViewWindowService Instance { get; } = new();

    public bool IsSupported => false;

    public Task OpenOrActivateAsync(
        PlanningViewSession session,
        CancellationToken cancellationToken = default)
    {
        // The exception is thrown by the call itself rather than stored in a returned Task.
        throw new PlatformNotSupportedException(
            "Detached planning windows are only available in the Windows MAUI client.");
    }

    public Task FocusAsync(Guid ownerId, CancellationToken cancellationToken = default)
    {
        return Task.CompletedTask;
    }

    public Task RefreshAsync(Guid ownerId, CancellationToken cancellationToken = default)
    {
        return Task.CompletedTask;
    }

    public Task<bool> DropPlanningTokenAtPointerAsync(
        Guid ownerId,
        string token,
        CancellationToken cancellationToken = default)
    {
        // False tells the caller the token was not dropped anywhere.
        return Task.FromResult(false);
    }

    public Task DockInAsync(Guid ownerId, CancellationToken cancellationToken = default)
    {
        return Task.CompletedTask;
    }

    public Task CloseAsync(
        Guid ownerId,
        PlanningWindowCloseReason reason,
        CancellationToken cancellationToken = default)
    {
        return Task.CompletedTask;
    }

    public Task OwnerDisposedAsync(Guid ownerId, CancellationToken cancellationToken = default)
    {
        return Task.CompletedTask;
    }

    public IDisposable RegisterHost(Guid ownerId, IPlanningViewWindowHost host)
    {
        // Returns a shared no-op handle, so disposing the registration any number of times does
        // nothing.
        return NoopDisposable.Instance;
    }

    private sealed class NoopDisposable : IDisposable
    {
        public static NoopDisposable Instance { get; } = new();

        public void Dispose()
        {
        }
    }
}
