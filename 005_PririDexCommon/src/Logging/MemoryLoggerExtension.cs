/*
 * Adds an in-memory logger to a logging builder. Its configuration is read from the factory
 * singleton under the "Logger" key and resolved once during setup, and a provider built from that
 * configuration replaces every provider registered before.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Configuration;

namespace PririDex.Common.Logging;

public static class MemoryLoggerExtension
{
    public static ILoggingBuilder AddMemoryLogger(this ILoggingBuilder builder)
    {
        builder.AddConfiguration();

        builder.Services.AddSingleton(c => MemoryLoggerConfigurationFactory.GetInstance().GetLoggerConfiguration("Logger"));

        builder.Services.TryAddEnumerable(ServiceDescriptor
            .Singleton<ILoggerProvider, MemoryLoggerProvider>());

        LoggerProviderOptions.RegisterProviderOptions<MemoryLoggerConfiguration, MemoryLoggerProvider>(builder.Services);

        // A separate container is built here so the singleton factory runs now, at setup time, and
        // the configuration can be passed to the provider's constructor.
        var serviceProvider = builder.Services.BuildServiceProvider();
        var config = serviceProvider.GetRequiredService<MemoryLoggerConfiguration>();

        // This removes every provider registered so far, including the one registered above, so
        // only the instance added next remains.
        builder.ClearProviders();
        builder.AddProvider(new MemoryLoggerProvider(config));
        
        return builder;
    }
}
