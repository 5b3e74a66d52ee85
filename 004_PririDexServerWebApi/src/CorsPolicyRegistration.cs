using Microsoft.AspNetCore.Http;

namespace PririDex.Server.WebApi;

/// <summary>
/// Registers the named CORS policies. The document viewer policy lets any origin read documents
/// with GET and HEAD requests, including range requests.
/// </summary>
public static class CorsPolicyRegistration
{
    public static void Configure(Microsoft.AspNetCore.Cors.Infrastructure.CorsOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        options.AddPolicy("DocumentViewer", policy => policy
            .AllowAnyOrigin()
            .AllowAnyHeader()
            .WithMethods(HttpMethods.Get, HttpMethods.Head)
            .WithExposedHeaders("Accept-Ranges", "Content-Length", "Content-Range"));
    }
}
