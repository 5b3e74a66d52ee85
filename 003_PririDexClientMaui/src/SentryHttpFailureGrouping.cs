using Sentry;

namespace PririDex.ClientMaui
{
    /// <summary>
    /// Groups generic transport failures (connection refused, timeouts, cancelled requests, broken
    /// streams) by their kind rather than by the stack that happened to hit them, so each kind is
    /// one issue instead of one per call site.
    /// </summary>
    internal static class SentryHttpFailureGrouping
    {
        private static readonly string[] TransportFailureTypes =
        [
            "System.Net.Http.HttpRequestException",
            "System.Net.Sockets.SocketException",
            "System.Net.WebException",
            "System.Threading.Tasks.TaskCanceledException",
            "System.TimeoutException",
            "System.IO.IOException",
        ];

        internal static void Apply(SentryEvent sentryEvent)
        {
            string? failureType = sentryEvent.SentryExceptions?
                .Select(exception => exception.Type)
                .FirstOrDefault(type => type is not null && TransportFailureTypes.Contains(type, StringComparer.Ordinal));
            if (failureType is null)
            {
                return;
            }

            sentryEvent.SetTag("failure.class", failureType);
            sentryEvent.SetFingerprint("http-transport-failure", failureType);
        }
    }
}
