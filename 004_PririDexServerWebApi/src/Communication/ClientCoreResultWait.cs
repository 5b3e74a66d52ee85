/*
 * Polls at 50 ms intervals until a file exists and can be opened for shared reading. Returns true
 * once it can, or false once the timeout has passed.
 */
using System.Diagnostics;
using Sentry;

namespace PririDex.Server.WebApi.Communication;

/// <summary>Waits until a result file exists and can be opened for reading.</summary>
internal static class ClientCoreResultWait
{
    internal static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(50);
    internal static bool WaitForResult(string path, TimeSpan timeout)
    {
        var sw = Stopwatch.StartNew();
        while (true)
        {
            if (IsReady(path)) return true;
            var remaining = timeout - sw.Elapsed;
            if (remaining <= TimeSpan.Zero) return false;
            // The sleep never exceeds the time left, so a 120 ms timeout sleeps 50, 50, then 20
            // ms.
            Thread.Sleep(remaining < PollInterval ? remaining : PollInterval);
        }
    }
    private static bool IsReady(string path)
    {
        if (!File.Exists(path)) return false;
        try
        {
            // An IOException here means not ready, for example when a writer holds the file
            // without read sharing.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            return true;
        }
        catch (IOException) { return false; }
    }
}
