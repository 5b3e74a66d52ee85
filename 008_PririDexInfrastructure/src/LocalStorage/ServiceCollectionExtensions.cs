/*
 * Registers local storage: a System.Text.Json serializer, a LocalStorageOptions instance and an
 * ISyncLocalStorageService implementation chosen by those options. Every registration uses TryAdd,
 * so any service already registered for these types is kept.
 */
using System;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

using PririDex.Common.Infrastructure;
using PririDex.Infrastructure.LocalStorage.JsonConverters;
using PririDex.Infrastructure.LocalStorage.Serialization;
using PririDex.Infrastructure.LocalStorage.StorageOptions;

namespace PririDex.Infrastructure.LocalStorage;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddSeltavanLocalStorage(this IServiceCollection services) =>
         AddSeltavanLocalStorage(services, null);

    public static IServiceCollection AddSeltavanLocalStorage(this IServiceCollection services, Action<LocalStorageOptions>? configure)
    {
        services.TryAddScoped<IJsonSerializer>(sp => new SystemTextJsonSerializer(sp.GetRequiredService<IOptions<LocalStorageOptions>>()));

        // If any IConfigureOptions<LocalStorageOptions> is already registered, the configure
        // delegate is ignored and this method registers no options and no storage service, only
        // the serializer.
        var hasConfigureOptions = false;

        foreach (var serviceDescriptor in services)
        {
            if (serviceDescriptor.ServiceType == typeof(IConfigureOptions<LocalStorageOptions>))
            {
                hasConfigureOptions = true;
                break;
            }
        }

        if (!hasConfigureOptions)
        {
            var opts = new LocalStorageOptions();
            configure?.Invoke(opts);

            services.TryAddSingleton(opts);
            services.TryAddSingleton<IOptions<LocalStorageOptions>>(Microsoft.Extensions.Options.Options.Create(opts));

            // Added after Options.Create, yet the serializer still sees it, because the registered
            // IOptions wraps this same opts object.
            opts.JsonSerializerOptions.Converters.Add(new TimespanJsonConverter());

            // When UseLocalDb is true, entries go to the SQLite file at DatabasePath; otherwise
            // the SeltavanNewDb store is used.
            if (opts.UseLocalDb == true)
            {
                services.TryAddScoped<SqLiteDatabase>(serviceProvider => new SqLiteDatabase(opts.DatabasePath));
                services.TryAddScoped<ISyncLocalStorageService, SqlIteLocalStorageService>();
            }
            else
            {
                services.TryAddScoped<SeltavanNewDb>();
                services.TryAddScoped<ISyncLocalStorageService, LocalDbStorageServiceNew>();
            }
        }

        return services;
    }
}
