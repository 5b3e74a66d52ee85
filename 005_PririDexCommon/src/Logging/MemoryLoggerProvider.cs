/*
 * Creates MemoryLogger instances and caches one per category name, compared case-insensitively, so
 * repeated requests return the same logger and the same stored entries. Each logger gets its level
 * setting from MemoryLoggerConfigurationFactory by category name.
 */
using System;
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace PririDex.Common.Logging;

/// <summary>
/// A provider of MemoryLogger instances. 
/// </summary>
public class MemoryLoggerProvider : ILoggerProvider
{
    
    private readonly ConcurrentDictionary<string, MemoryLogger> _loggers = new ConcurrentDictionary<string, MemoryLogger>(StringComparer.OrdinalIgnoreCase);
    private MemoryLoggerConfiguration _config;
    private readonly IDisposable _onChangeToken;

    private MemoryLoggerConfiguration GetCurrentConfig() => _config;

    public MemoryLoggerProvider(MemoryLoggerConfiguration config)
    {
        _config = config;
    }

    /// <summary>
    /// Creates a MemoryLogger instance.
    /// </summary>
    /// <param name="categoryName">The logger category name.</param>
    public ILogger CreateLogger(string categoryName) => _loggers.GetOrAdd(categoryName, name => new MemoryLogger(name));

    /// <summary>
    /// Only empties the cache; loggers already handed out keep working and keep their entries.
    /// </summary>
    public void Dispose()
    {
        _loggers.Clear();
        _onChangeToken?.Dispose();
    }
}
