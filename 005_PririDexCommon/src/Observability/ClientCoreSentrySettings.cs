namespace PririDex.Common.Observability
{
    /// <summary>Typed payload delivered to ClientCore when Sentry is enabled.</summary>
    public sealed class ClientCoreSentrySettings
    {
        /// <summary>
        /// The settings travel Base64 in an environment variable, so every field, the DSN included,
        /// is readable by anyone who can inspect the process environment.
        /// </summary>
        public string? Dsn { get; set; }

        public string? Environment { get; set; }

        public string? Release { get; set; }

        /// <summary>
        /// Null lets the receiver keep its own default sampling.
        /// </summary>
        public double? TracesSampleRate { get; set; }

        public bool SendDefaultPii { get; set; }

        /// <summary>Sentry SDK debug logging.</summary>
        public bool Debug { get; set; }

        /// <summary>
        /// A free-form level name; it is not validated here.
        /// </summary>
        public string? ClientCoreMinimumLogLevel { get; set; }

        /// <summary>Optional synthetic <c>sentry-trace</c> header.</summary>
        public string? SentryTrace { get; set; }

        /// <summary>Optional synthetic <c>baggage</c> header.</summary>
        public string? Baggage { get; set; }
    }
}
