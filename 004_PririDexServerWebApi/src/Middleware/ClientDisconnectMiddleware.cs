using log4net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Http;
using Sentry;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace PririDex.Server.WebApi.Middleware
{
    /// <summary>
    /// Handles connection resets caused by an already-disconnected client in a
    /// single place instead of logging full exception details from every action.
    /// </summary>
    public sealed class ClientDisconnectMiddleware
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ClientDisconnectMiddleware));
        private readonly RequestDelegate _next;

        /// <summary>
        /// Creates the middleware.
        /// </summary>
        public ClientDisconnectMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        /// <summary>
        /// Invokes the next middleware and suppresses client-disconnect exceptions.
        /// </summary>
        public async Task InvokeAsync(HttpContext context)
        {
            // Taken before calling the pipeline so the logged duration covers the whole request up
            // to the disconnect.
            long startTimestamp = Stopwatch.GetTimestamp();
            try
            {
                await _next(context);
            }
            catch (Exception exception) when (IsClientDisconnect(exception, context.RequestAborted))
            {
                // The exception is swallowed after logging, so nothing further runs and no error
                // response is written to the gone client.
                string endpoint = context.GetEndpoint()?.DisplayName ?? "unknown endpoint";
                long durationMs = (long)Stopwatch.GetElapsedTime(startTimestamp).TotalMilliseconds;

                Log.Info($"Client disconnected during {context.Request.Method} {endpoint} after {durationMs} ms.");
                try
                {
                    SentrySdk.Logger.LogInfo(log =>
                    {
                        log.SetAttribute("http.endpoint", endpoint);
                        log.SetAttribute("http.duration_ms", durationMs);
                    }, "request.client_disconnected");
                }
                catch
                {
                    // Telemetry must not hide the client disconnect itself.
                }
            }
        }

        /// <summary>
        /// Identifies a connection reset as a client disconnect and not a server failure.
        /// </summary>
        internal static bool IsClientDisconnect(Exception exception, CancellationToken requestAborted)
        {
            // A reset counts only when the request was also aborted. A reset without abort still
            // propagates as a real failure.
            if (!requestAborted.IsCancellationRequested) return false;

            // The reset is often wrapped, so the whole inner-exception chain is searched.
            for (Exception? current = exception; current is not null; current = current.InnerException)
            {
                if (current is ConnectionResetException)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
