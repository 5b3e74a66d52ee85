/*
 * Blocks requests that carry an LLM-typed JWT anywhere except under the /llm and /WebApi/llm path
 * prefixes, and answers them with 403 and a JSON error code. InvokeAsync checks the route first,
 * so on LLM routes neither the query nor the body is inspected. On other routes
 * ContainsLlmTokenAsync checks the token and tokenId query values, then a top-level Token property
 * in small JSON POST bodies. IsLlmToken tests each candidate string by decoding the JWT and
 * looking for the seltavanTokenType claim with value llm. The body is buffered and rewound so
 * later middleware can still read it.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using System;
using System.IO;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace PririDex.Server.WebApi.Middleware
{
    /// <summary>
    /// Rejects LLM tokens that are presented outside the LLM routes.
    /// </summary>
    public sealed class LlmTokenContainmentMiddleware
    {
        /// <summary>
        /// Stable error code when an LLM token is found outside the LLM boundary.
        /// </summary>
        public const string ContainmentErrorCode = "LLM_TOKEN_OUTSIDE_LLM";

        /// <summary>
        /// Keys are compared case-insensitively, so TOKEN and tokenid are inspected too, and every
        /// value of a repeated key is checked.
        /// </summary>
        private static readonly string[] QueryTokenParameterNames =
        {
            "token",
            "tokenId",
        };

        /// <summary>
        /// 64 KiB (65536 bytes) is the limit for the declared Content-Length, for the bytes
        /// actually read and for the buffering threshold.
        /// </summary>
        private const int MaximumJsonBodyBytes = 64 * 1024;

        private readonly RequestDelegate _next;

        /// <summary>
        /// Initializes the middleware in the ASP.NET Core request pipeline.
        /// </summary>
        public LlmTokenContainmentMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        /// <summary>
        /// Rejects LLM tokens outside LLM routes before endpoint routing can treat them as user tokens.
        /// </summary>
        public async Task InvokeAsync(HttpContext context)
        {
            // Short-circuits on LLM routes so their body is never read; other routes pass only
            // when no LLM token turns up.
            bool allowed = IsLlmRoute(context.Request)
                || !await ContainsLlmTokenAsync(context.Request);

            if (allowed)
            {
                await _next(context);
                return;
            }

            // The response is finished here and _next is never called, so the request does not
            // reach routing or any endpoint.
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            context.Response.ContentType = "application/json";
            await JsonSerializer.SerializeAsync(
                context.Response.Body,
                new { error = ContainmentErrorCode });
        }

        private static bool IsLlmRoute(HttpRequest request)
        {
            // StartsWithSegments matches whole segments: /llm and /LLM/chat match, /llmx does not.
            return request.Path.StartsWithSegments("/llm", StringComparison.OrdinalIgnoreCase)
                || request.Path.StartsWithSegments("/WebApi/llm", StringComparison.OrdinalIgnoreCase);
        }

        private static async Task<bool> ContainsLlmTokenAsync(HttpRequest request)
        {
            // The query is checked before the body, so a query hit avoids reading the request body
            // at all.
            if (request.Query
                .Where(pair => QueryTokenParameterNames.Any(name =>
                    string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase)))
                .SelectMany(pair => pair.Value)
                .Any(IsLlmToken))
            {
                return true;
            }

            return IsLlmToken(await ReadJsonBodyTokenAsync(request));
        }

        private static async Task<string?> ReadJsonBodyTokenAsync(HttpRequest request)
        {
            // Only POST bodies whose content type begins with application/json are read. A
            // declared length above the limit skips reading. Without a declared length the counted
            // read loop below enforces the limit.
            if (!HttpMethods.IsPost(request.Method) ||
                request.ContentType is null ||
                !request.ContentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase) ||
                request.ContentLength > MaximumJsonBodyBytes)
            {
                return null;
            }

            // Buffering makes Body seekable so it can be rewound in finally before downstream
            // readers get it.
            request.EnableBuffering(MaximumJsonBodyBytes);
            try
            {
                using var bufferedBody = new MemoryStream();
                byte[] buffer = new byte[8192];
                int totalBytes = 0;
                int readBytes;
                while ((readBytes = await request.Body.ReadAsync(buffer)) > 0)
                {
                    totalBytes += readBytes;
                    // The count is checked per chunk: a 70000-byte body passes 65536 on the ninth
                    // 8192-byte read (73728) and yields no token.
                    if (totalBytes > MaximumJsonBodyBytes)
                    {
                        return null;
                    }

                    await bufferedBody.WriteAsync(buffer.AsMemory(0, readBytes));
                }

                bufferedBody.Position = 0;
                using JsonDocument json = await JsonDocument.ParseAsync(bufferedBody);
                // Only a top-level object is searched; arrays or scalars yield no token, and
                // nested Token properties are not examined.
                if (json.RootElement.ValueKind != JsonValueKind.Object)
                {
                    return null;
                }

                foreach (JsonProperty property in json.RootElement.EnumerateObject())
                {
                    // The first property named Token, in any letter case, with a string value
                    // decides; non-string values are passed over.
                    if (string.Equals(property.Name, "Token", StringComparison.OrdinalIgnoreCase) &&
                        property.Value.ValueKind == JsonValueKind.String)
                    {
                        return property.Value.GetString();
                    }
                }
            }
            catch (JsonException)
            {
                // Malformed JSON counts as carrying no token.
                return null;
            }
            finally
            {
                // This runs on every exit, including the early returns inside try, so the next
                // reader starts at byte 0.
                request.Body.Position = 0;
            }

            return null;
        }

        private static bool IsLlmToken(string? token)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return false;
            }

            // A Bearer prefix is removed and whitespace trimmed, e.g. "Bearer  x.y.z " becomes
            // "x.y.z".
            string jwt = token.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                ? token.Substring("Bearer ".Length).Trim()
                : token.Trim();

            var handler = new JwtSecurityTokenHandler();
            // Strings that are not in JWT form are rejected before parsing, so non-JWT tokens are
            // never classed as LLM tokens.
            if (!handler.CanReadToken(jwt))
            {
                return false;
            }

            try
            {
                // ReadJwtToken only decodes the token; the claim type and value must both match
                // exactly, including letter case.
                var parsedToken = handler.ReadJwtToken(jwt);
                return parsedToken.Claims.Any(claim =>
                    string.Equals(claim.Type, "seltavanTokenType", StringComparison.Ordinal) &&
                    string.Equals(claim.Value, "llm", StringComparison.Ordinal));
            }
            catch (Exception exception) when (
                exception is ArgumentException ||
                exception is Microsoft.IdentityModel.Tokens.SecurityTokenException)
            {
                return false;
            }
        }
    }
}
