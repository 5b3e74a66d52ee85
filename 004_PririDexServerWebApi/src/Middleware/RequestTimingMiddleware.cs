/*
 * Measures how long each HTTP request takes until its response headers are sent, but only while
 * the Requests logger has debug output enabled. InvokeAsync decides before calling the rest of the
 * pipeline whether to time the request. If so, it registers an OnStarting callback that stops the
 * stopwatch, logs the duration, adds an X-Response-Time-ms header and echoes any
 * X-Client-Start-Time request header. Paths containing the hub segment tested below and the
 * password-reset routes are neither logged nor timed.
 */
using log4net;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using PririDex.Infrastructure.Data;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace PririDex.Server.WebApi.Middleware
{
    /// <summary>
    /// Middleware für Zeitmessung von HTTP Requests.
    /// </summary>
    public class RequestTimingMiddleware
    {
        private static readonly ILog Log = LogManager.GetLogger("Requests");
        private static readonly string[] UntimedRouteSuffixes =
        {
            "/PasswordReset/Request",
            "/PasswordReset/Redeem",
        };
        private readonly RequestDelegate _next;
        private readonly ILogger<RequestTimingMiddleware> _logger;

        public RequestTimingMiddleware(RequestDelegate next, ILogger<RequestTimingMiddleware> logger)
        {
            _next = next;
            _logger = logger;
        }

        internal static bool SkipsTiming(string path)
        {
            // Trailing slashes are removed before the case-insensitive suffix test, so
            // /WebApi/passwordreset/redeem/ is skipped too.
            return Array.Exists(
                UntimedRouteSuffixes,
                suffix => path.TrimEnd('/').EndsWith(
                    suffix,
                    StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Methode zum starten der Middleware.
        /// </summary>
        public async Task InvokeAsync(HttpContext context)
        {
            Stopwatch? stopwatch = null;
            string? clientStartTime = null;

            // Debug logging is checked when the request starts; if it is off, no callback is
            // registered and no timing headers are added.
            if (Log.IsDebugEnabled &&
                context.Request?.Path.Value != null &&
                context.Request.Path.Value.IndexOf(@"/samtechhub/", StringComparison.Ordinal) < 0)
            {
                if (!SkipsTiming(context.Request.Path.Value))
                {
                    if (context.Request.Headers.TryGetValue("X-Client-Start-Time", out var start))
                    {
                        // Only the first value of the header is kept.
                        clientStartTime = start.First();
                    }

                    var strMessage = $@"Start HTTP {context.Request?.Method} {context.Request?.Path.Value} ";
                    Log.Debug(strMessage);

                    stopwatch = Stopwatch.StartNew(); // Starten der Zeitmessung
                }
            }

            if (stopwatch != null)
            {
                // OnStarting fires just before headers are sent, the last point where headers can
                // still be added, so the time measured excludes writing the response body.
                context.Response.OnStarting(() =>
                {
                    stopwatch.Stop(); // Stoppen der Zeitmessung

                    if (Log.IsDebugEnabled)
                    {
                        var strMessage = $@"HTTP {context.Request?.Method} {context.Request?.Path.Value} " +
                            $@"responded {context.Response?.StatusCode} " +
                            $@"in {stopwatch.ElapsedMilliseconds}ms";

                        HelpFunctions.LogDebug(Log, strMessage, stopwatch, false, null);
                    }

                    if (stopwatch != null && context.Response != null)
                    {
                        // ElapsedMilliseconds is a whole number, so the format always has zero
                        // decimals, e.g. 42 becomes 42.000 with the current culture's decimal
                        // separator.
                        context.Response.Headers["X-Response-Time-ms"] = stopwatch.ElapsedMilliseconds.ToString("0.000");

                        if (!string.IsNullOrEmpty(clientStartTime))
                        {
                            context.Response.Headers["X-Client-Start-Time"] = clientStartTime.ToString();
                        }
                    }
                    return Task.CompletedTask;
                });

            }

            // The callback is registered before this call, so timing covers the whole downstream
            // pipeline up to the first response write.
            await _next(context); // Weiter zur nächsten Middleware
        }
    }
}
