/*
 * Declares logging start and stop, a current count returned as a string, and debug writes per
 * logger name with an enabled check. The Internal-prefixed counterparts of start, stop, count and
 * debug all return tasks.
 */
namespace PririDex.Common.Services
{
    public interface ILoggerService
    {
        Task StartLoggingAsync();
        Task StopLoggingAsync();
        Task<string> GetCurrentCountAsync();

        void Debug(string loggerName, string message);
        void Debug(string loggerName, string message, Exception exception);

        bool IsDebugEnabled(string loggerName);

        Task DebugAsync(string loggerName, string message, Exception exception);

        public Task InternalStartLoggingAsync();
        public Task InternalStopLoggingAsync();
        public Task<string> InternalGetCurrentCountAsync();
        public Task InternalDebug(string loggerName, string message, Exception exception);
    }
}
