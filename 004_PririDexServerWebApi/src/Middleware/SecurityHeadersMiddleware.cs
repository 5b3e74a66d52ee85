using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PririDex.Server.WebApi.Middleware
{
    /// <summary>
    /// Adds global HTTP security headers.
    /// </summary>
    public sealed class SecurityHeadersMiddleware
    {
        /// <summary>
        /// Strict CSP for browser-facing JSON API responses.
        /// </summary>
        public const string ApiContentSecurityPolicy = "default-src 'none'; frame-ancestors 'none'";

        /// <summary>
        /// CSP for HTML responses.
        /// </summary>
        public const string HtmlContentSecurityPolicy =
            "default-src 'none'; style-src 'unsafe-inline'; img-src 'self' data:; " +
            "base-uri 'self'; form-action 'none'; frame-ancestors 'none'";

        private readonly RequestDelegate _next;

        /// <summary>
        /// Initializes the middleware in the ASP.NET Core request pipeline.
        /// </summary>
        public SecurityHeadersMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        /// <summary>
        /// Applies headers immediately before ASP.NET Core writes each eventual response.
        /// </summary>
        public Task InvokeAsync(HttpContext context)
        {
            // Registered before the rest of the pipeline so the headers are added even to
            // responses written by later middleware or error handlers.
            context.Response.OnStarting(static state =>
            {
                ApplyHeaders(((HttpContext)state).Response);
                return Task.CompletedTask;
            }, context);

            return _next(context);
        }

        private static void ApplyHeaders(HttpResponse response)
        {
            IHeaderDictionary headers = response.Headers;
            // TryAdd keeps any value an endpoint has already set.
            headers.TryAdd("X-Content-Type-Options", "nosniff");
            headers.TryAdd("Referrer-Policy", "no-referrer");
            headers.TryAdd("X-Frame-Options", "DENY");

            // Keep the already-verified Swagger assets untouched.
            if ((response.HttpContext.Request.PathBase + response.HttpContext.Request.Path)
                .Value?.Contains("/swagger", StringComparison.OrdinalIgnoreCase) ?? false)
            {
                return;
            }

            // The content type is read at send time, so HTML pages get the looser policy and
            // everything else gets the strict one.
            bool html = response.ContentType?.StartsWith(
                "text/html",
                StringComparison.OrdinalIgnoreCase) ?? false;
            headers.TryAdd(
                HeaderNames.ContentSecurityPolicy,
                html ? HtmlContentSecurityPolicy : ApiContentSecurityPolicy);
        }
    }
}
