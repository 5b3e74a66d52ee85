/*
 * ILogger implementation that keeps log entries in an in-memory bag until a caller drains them
 * with GetCurrentLog. Each instance shares its level setting with every logger of the same
 * category name through MemoryLoggerConfigurationFactory. That setting starts at None, so nothing
 * is stored until SetLogLevel lowers it. A message starting with '*' opens a nested action and
 * gets one dash per level of depth; EndAction closes the innermost action, logs an end line and
 * can backdate matching entries.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace PririDex.Common.Logging;

/// <summary>
/// A logger that stores log messages in memory.
/// </summary>
public class MemoryLogger : ILogger
{
    private readonly string _name;
    private readonly MemoryLoggerConfiguration _currentConfig;
    private readonly ConcurrentBag<MemoryLoggerItem> _log;
    /// <summary>
    /// Depth of open actions: '*' messages raise it and EndAction lowers it, and after EndAction it
    /// is never below zero.
    /// </summary>
    private int _actionCounter;
    
    public MemoryLogger(string name)
    {
        _name = name;

        _currentConfig = MemoryLoggerConfigurationFactory.GetInstance().GetLoggerConfiguration(name);

        _log = new ConcurrentBag<MemoryLoggerItem>();
    }
    
    // Log adapter
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, System.Exception exception, Func<TState, System.Exception, string> formatter)
    {

        if (!IsEnabled(logLevel))
            return;

        var text = formatter(state, exception);

        // Example: with one action already open, '*Load' is stored as '--*Load' and the depth
        // becomes 2.
        if (text.StartsWith("*"))
        {
            _actionCounter++;
            text = new string('-', _actionCounter) + text;
        }
        
        AddLogItem(logLevel, text, eventId, exception);
    }

    /// <summary>
    /// Log an error and optionally an exception 
    /// </summary>
    public void LogCritical(string message, System.Exception exception = null)
    {
        Log(LogLevel.Critical, message, exception);
    }
    
    /// <summary>
    /// Log an error and optionally an exception 
    /// </summary>
    public void LogError(string message, System.Exception exception = null)
    {
        Log(LogLevel.Error, message, exception);
    }
    
    /// <summary>
    /// Log a message
    /// </summary>
    public void Log(LogLevel logLevel, string message, System.Exception exception = null)
    {
        if (!IsEnabled(logLevel))
            return;

        if (message.StartsWith("*"))
        {
            _actionCounter++;
            message = new string('-', _actionCounter) + message;
        }
        
        AddLogItem(logLevel, message, 0, exception);

    }

    private void AddLogItem(LogLevel logLevel, string text, EventId? eventId = null, System.Exception exception = null, DateTime? dt = null )
    {
        // The exception is always wrapped, even when it is null, so every item has a non-null
        // Exception whose fields may be null.
        var logItem = new MemoryLoggerItem
        {
            LogTime = dt ?? DateTime.Now,
            EventId = eventId,
            Exception = new Logging.Exception(exception),
            LogLevel = logLevel,
            LogText = text
        };

        _log.Add(logItem);        
    }

    public void EndAction(string text, double timeCorrectionInMs = 0)
    {
        // When Debug is disabled, the action depth is left unchanged.
        if (!IsEnabled(LogLevel.Debug))
            return;
        
        // An EndAction with no open action is treated as closing depth 1.
        if (_actionCounter <= 0) _actionCounter = 1;
            
        text = new string('-', _actionCounter)+text;
                
        _actionCounter--;
        var dtAdjusted = DateTime.Now;

        if (timeCorrectionInMs > 0)
        {
            var log = _log.ToList();
            // Sets the time of every stored entry whose text contains the dashed end text to now
            // minus the correction, truncated to whole milliseconds: 250.7 ms becomes 250 ms.
            for (var i = log.Count - 1; i > -1; i--)
            {
                if (log[i].LogText == null || log[i].LogText.IndexOf(text, StringComparison.Ordinal) == -1) continue;

                log[i].LogTime = dtAdjusted.Subtract(TimeSpan.FromMilliseconds((int)timeCorrectionInMs));
            }
        }

        AddLogItem(LogLevel.Debug, text, null, null, dtAdjusted);
    }
    
    public List<MemoryLoggerItem> GetCurrentLog()
    {
        // Drains the bag by taking a snapshot and then emptying it; ConcurrentBag keeps no
        // insertion order, so sort by LogTime if order matters.
        var temp = _log.ToList();
        _log.Clear();

        return temp;
    }

    public void SetLogLevel(LogLevel logLevel)
    {
        // This changes the shared configuration, so every logger with this category name picks up
        // the new level.
        _currentConfig.MemoryLogLevel = logLevel;
    }

    public bool IsEnabled(LogLevel logLevel) => logLevel >= _currentConfig.MemoryLogLevel;
    
    /// <summary>
    /// Begins a logical operation scope.
    /// </summary>
    /// <param name="state">The identifier for the scope.</param>
    /// <typeparam name="TState">The type of the state to begin scope for.</typeparam>
    /// <returns>An <see cref="IDisposable"/> that ends the logical operation scope on dispose.</returns>
    public IDisposable BeginScope<TState>(TState state) => null;
}
