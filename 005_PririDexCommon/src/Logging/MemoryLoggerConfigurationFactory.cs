/*
 * Process-wide registry, created on first use, that hands out one MemoryLoggerConfiguration per
 * category name.
 */
using System;
using System.Collections.Concurrent;

namespace PririDex.Common.Logging;

public class MemoryLoggerConfigurationFactory
{
    private static MemoryLoggerConfigurationFactory _instance;

    public static MemoryLoggerConfigurationFactory GetInstance()
    {
        if (_instance == null)
        {
            _instance = new MemoryLoggerConfigurationFactory();
        }
        return _instance;
    }

    /// <summary>
    /// Keys are case-insensitive: 'App' and 'app' share one configuration object, so a level change
    /// through either affects both.
    /// </summary>
    private readonly ConcurrentDictionary<string, MemoryLoggerConfiguration> _configurations = new ConcurrentDictionary<string, MemoryLoggerConfiguration>(StringComparer.OrdinalIgnoreCase);

    private MemoryLoggerConfigurationFactory()
    {
    }
    
    public MemoryLoggerConfiguration GetLoggerConfiguration(string categoryName)
    {
        // A new category starts with a default configuration whose level is None.
        return _configurations.GetOrAdd(categoryName, name => new MemoryLoggerConfiguration(name));;
    }
}
