using log4net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using PririDex.Common.Requests;
using Sentry;
using System;
using System.Threading.Tasks;

namespace PririDex.Server.WebApi.Middleware
{
    /// <summary>
    /// Returns a stable unexpected-server-error JSON response for unhandled
    /// exceptions that belong to real server failures (not client disconnects).
    /// </summary>
    internal static class UnexpectedErrorHandler
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(UnexpectedErrorHandler));
        internal const string ErrorCode = "UNEXPECTED_SERVER_ERROR";

        /// <summary>
        /// Writes a centralized JSON body for the exception that reached the
        /// exception handler.
        /// </summary>
        internal static async Task HandleAsync(HttpContext context)
        {
            // This short id, for example "err-1a2b3c4d5e6f", appears in the log, the Sentry tag
            // and the response, so users can quote it.
            string correlationId = "err-" + Guid.NewGuid().ToString("N").Substring(0, 12);
            var exception = context.Features.Get<IExceptionHandlerFeature>()?.Error;
            string endpoint = context.GetEndpoint()?.DisplayName ?? "unknown endpoint";
            Log.Error($"Unhandled request failure [{correlationId}] {context.Request.Method} {endpoint}", exception);
            try
            {
                SentrySdk.ConfigureScope(scope =>
                    scope.SetTag("seltavan.correlation_id", correlationId));
            }
            catch
            {
                // The response and correlation id are more important than breadcrumb enrichment.
            }

            // The body carries only the correlation id and a fixed message, never exception
            // details.
            context.Response.StatusCode = StatusCodes.Status500InternalServerError;
            await context.Response.WriteAsJsonAsync(new SeltavanApiResponse<object>
            {
                ErrorMessage = "Unerwarteter Serverfehler. Fehler-ID: " + correlationId,
                ErrorCode = ErrorCode,
                CorrelationId = correlationId,
                StatusCode = "500",
            });
        }
    }
}
