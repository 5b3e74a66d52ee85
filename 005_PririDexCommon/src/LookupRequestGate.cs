using System.Net.Http;

namespace PririDex.Common;

/// <summary>
/// Opt-in gate for outbound read-only lookup HTTP calls: at most
/// <see cref="MaxConcurrent"/> in flight per process. Never wrap mutating calls in the gate.
/// </summary>
public static class LookupRequestGate
{
    public const int MaxConcurrent = 4;

    /// <summary>
    /// Runs <paramref name="client"/>.GetAsync(url), holding a gate slot while the request
    /// is in flight when the gate is enabled.
    /// </summary>
    public static async Task<HttpResponseMessage> GetAsync(HttpClient client, string url)
    {
        if (!_enabled)
            return await client.GetAsync(url).ConfigureAwait(false);

        // The slot is taken before the request and always released in finally, so a failed or
        // faulted request never leaks a slot.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            return await client.GetAsync(url).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Shared by the whole process; at most four lookups run at once and the rest wait without
    /// limit.
    /// </summary>
    private static readonly SemaphoreSlim _gate = new(MaxConcurrent, MaxConcurrent);

    /// <summary>
    /// The gate is active only when not running on Windows.
    /// </summary>
    private static readonly bool _enabled = !OperatingSystem.IsWindows();
}
