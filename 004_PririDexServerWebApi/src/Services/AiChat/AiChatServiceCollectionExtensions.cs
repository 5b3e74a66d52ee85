/*
 * Registers the AI chat services for dependency injection: options are read from configuration
 * once, a named HTTP client is configured, and the other services are singletons, so each
 * container shares one instance of each.
 */
using System.Net.Http;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

namespace PririDex.Server.WebApi.Services.AiChat;

public static class AiChatServiceCollectionExtensions
{
    public static IServiceCollection AddAiChat(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddSingleton(Options.Create(AiChatOptions.Load(configuration)));

        services.AddHttpClient("AiChatResponses", client =>
            {
                // An infinite timeout turns off HttpClient's own limit, so request duration is
                // bounded only by cancellation tokens.
                client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
            })
            .ConfigurePrimaryHttpMessageHandler(CreatePrimaryHandler);

        services.AddSingleton<IAiResponsesClient, AiResponsesClient>();
        services.AddSingleton<AiProviderLimiter>();
        services.AddSingleton<IAiChatRowRestrictionSource>(_ => new AiChatRowRestrictionSource(configuration));
        services.AddSingleton<AiChatConversationStore>();
        services.AddSingleton<IAiChatService, AiChatService>();

        return services;
    }

    internal static HttpMessageHandler CreatePrimaryHandler()
    {
        // Redirects are not followed, so a 3xx response reaches the caller unchanged.
        return new SocketsHttpHandler
        {
            AllowAutoRedirect = false
        };
    }
}
