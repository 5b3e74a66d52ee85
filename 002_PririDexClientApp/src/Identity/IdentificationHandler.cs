/*
 * Extends Sentry's message handler. When offline mode is available and the connection is down, it
 * answers locally with 503. Otherwise it stamps requests with client headers and wraps the call in
 * a Sentry child span. TokenHash and UserName are static, so every instance adds the same values.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components.Authorization;
using Sentry;
using PririDex.Common.Infrastructure;
using PririDex.Common.Models.Identity;

namespace PririDex.ClientApp.Identity
{
    public class IdentificationHandler : SentryHttpMessageHandler
    {
        private IConnectionStatus _connectionStatus;

        public IdentificationHandler(IConnectionStatus connectionStatus)
        {
            _connectionStatus = connectionStatus;
        }

        public static string? TokenHash { get; set; }
        public static string? UserName { get; set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, System.Threading.CancellationToken cancellationToken)
        {
            if (OfflineModeHelper.OfflineModeAvailable && !_connectionStatus.IsOnline)
            {
                // This response makes no network call and opens no span.
                return new HttpResponseMessage(HttpStatusCode.ServiceUnavailable)
                {
                    ReasonPhrase = "Offline",
                    RequestMessage = request,
                    Content = new StringContent("No internet connection available.")
                };
            }

            var stopwatch = Stopwatch.StartNew();

            // Add header with timestamp of starting client-time
            if (!request.Headers.Contains("X-Client-Start-Time"))
            {
                // Headers already present are kept. The time comes from the local clock, not UTC.
                request.Headers.Add(
                    "X-Client-Start-Time",
                    DateTime.Now.ToString("yyyMMddHHmmssffff")
                );
            }

            // Add Token
            if (!string.IsNullOrEmpty(TokenHash) && !request.Headers.Contains("X-Client-TokenHash"))
            {
                request.Headers.Add("X-Client-TokenHash", TokenHash);
            }

            // Add User
            if (!string.IsNullOrEmpty(TokenHash) && !request.Headers.Contains("X-Client-UserName"))
            {
                // Added whenever TokenHash is set, whether or not UserName is.
                request.Headers.Add("X-Client-UserName", UserName);
            }

            // Create HTTP client span for detailed tracing
            var parentSpan = SentrySdk.GetSpan();
            ISpan? httpSpan = null;

            // The child span exists only under a current span. Its name holds the method and path
            // without the query.
            if (parentSpan != null)
            {
                var method = request.Method.Method;
                var path = request.RequestUri?.AbsolutePath ?? "unknown";
                httpSpan = parentSpan.StartChild("http.client", $"{method} {path}");
            }

            try
            {
                var response = await base.SendAsync(request, cancellationToken);

                stopwatch.Stop();

                // Any returned response, error status codes included, finishes as Ok. Only
                // exceptions record failure, and they are rethrown.
                httpSpan?.Finish(SpanStatus.Ok);

                return response;
            }
            catch (Exception ex)
            {
                stopwatch.Stop();

                // Finish span with error
                httpSpan?.Finish(ex);

                throw;
            }
        }
    }
}
