using Microsoft.AspNetCore.SignalR;
using PririDex.Common.Infrastructure;
using PririDex.Server.WebApi.Hubs;

namespace PririDex.Server.WebApi.Services;

/// <summary>
/// Defines the HeartBeatService class.
/// </summary>
public class HeartBeatService(IHubContext<SeltavanClientHub, ISeltavanClientClient> seltavanClientHub) : IHostedLifecycleService
{
    /// <summary>
    /// Pushes a heartbeat to every connected client every two minutes while the host runs.
    /// </summary>
    private readonly IHubContext<SeltavanClientHub, ISeltavanClientClient> _hubContext = seltavanClientHub;
    private bool _stopServices = false;

    /// <summary>
    /// Represents the StartAsync method.
    /// </summary>
    /// <param name = "cancellationToken">The CancellationToken object.</param>
    /// <returns>The Task object.</returns>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Represents the StopAsync method.
    /// </summary>
    /// <param name = "cancellationToken">The CancellationToken object.</param>
    /// <returns>The Task object.</returns>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Represents the StartedAsync method.
    /// </summary>
    /// <param name = "cancellationToken">The CancellationToken object.</param>
    /// <returns>The Task object.</returns>
    public Task StartedAsync(CancellationToken cancellationToken)
    {
        _ = Task.Run(async () =>
        {
            // The loop ends once stopping begins or the token is cancelled; Task.Delay throws on
            // cancellation, so the loop is usually left by that exception.
            while (_stopServices == false && cancellationToken.IsCancellationRequested == false)
            {
                // The wait comes first, so the first heartbeat goes out two minutes after start, not
                // at start.
                await Task.Delay(new TimeSpan(0, 2, 0), cancellationToken);
                await _hubContext.Clients.All.ReceiveHeartBeatFromServer();
            }
        }, CancellationToken.None);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Represents the StartingAsync method.
    /// </summary>
    /// <param name = "cancellationToken">The CancellationToken object.</param>
    /// <returns>The Task object.</returns>
    public Task StartingAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Represents the StoppedAsync method.
    /// </summary>
    /// <param name = "cancellationToken">The CancellationToken object.</param>
    /// <returns>The Task object.</returns>
    public Task StoppedAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Represents the StoppingAsync method.
    /// </summary>
    /// <param name = "cancellationToken">The CancellationToken object.</param>
    /// <returns>The Task object.</returns>
    public Task StoppingAsync(CancellationToken cancellationToken)
    {
        // Checked only between delays, so the loop can still send one more heartbeat after this is
        // set.
        _stopServices = true;
        return Task.CompletedTask;
    }
}
