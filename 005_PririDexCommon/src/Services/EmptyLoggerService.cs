/*
 * No-op ILoggerService. Every logging method does nothing, every count returns an empty string,
 * every debug check reports false, and GetService yields null. Code can therefore log without a
 * configured logger.
 */
namespace PririDex.Common.Services;

public class EmptyLoggerService : ILoggerService
{
    public Task StartLoggingAsync()
    {
        return Task.CompletedTask;
    }

    public Task StopLoggingAsync()
    {
        return Task.CompletedTask;
    }

    public Task<string> GetCurrentCountAsync()
    {
        return Task.FromResult(string.Empty);
    }

    public void Debug(string loggerName, string message)
    {
        return;
    }

    public void Debug(string loggerName, string message, Exception exception)
    {
        return;
    }

    /// <summary>
    /// This explicit interface implementation is reachable only through an ILoggerService
    /// reference. The public IsDebugEnabled property below is a separate member.
    /// </summary>
    bool ILoggerService.IsDebugEnabled(string loggerName)
    {
        return false;
    }

    public bool IsDebugEnabled => false;

    public Task DebugAsync(string loggerName, string message, Exception exception)
    {
        return Task.CompletedTask;
    }

    public Task<ILoggerService?> GetService()
    {
        return Task.FromResult<ILoggerService?>(null);
    }

    public Task InternalStartLoggingAsync()
    {
        return Task.CompletedTask;
    }

    public Task InternalStopLoggingAsync()
    {
        return Task.CompletedTask;
    }

    public Task<string> InternalGetCurrentCountAsync()
    {
        return Task.FromResult(string.Empty);
    }

    public Task InternalDebug(string loggerName, string message, Exception exception)
    {
        return Task.CompletedTask;
    }

    public bool InternalIsDebugEnabled => false;
}
