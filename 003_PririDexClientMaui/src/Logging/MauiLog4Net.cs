/*
 * Configures log4net once from a log4net.config file next to the app binaries. It then points
 * every file appender at logs/app.log under the given path or the app data directory. GetLogPath
 * returns null until Init has found the config file and set the path.
 */
using System.Reflection;
using PririDex.Common.Logging;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using log4net.Repository;

namespace PririDex.ClientMaui.Logging;

public static class MauiLog4Net
{
    private static bool _initialized;
    private static string? _logPath;

    public static string? GetLogPath() => _logPath;

    public static void Init(string? initPath = null)
    {
        if (_initialized)
            return;

        // The flag is set before the config check, so later calls do not retry after a missing
        // config file.
        _initialized = true;
        ILoggerRepository repo = LogManager.GetRepository(
            Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly());

        FileInfo configFile = new(Path.Combine(AppContext.BaseDirectory, "log4net.config"));
        if (!configFile.Exists)
            return;

        XmlConfigurator.Configure(repo, configFile);

        string basePath = string.IsNullOrEmpty(initPath)
            ? FileSystem.AppDataDirectory
            : initPath;

        Directory.CreateDirectory(Path.Combine(basePath, "logs"));
        string logFile = Path.Combine(basePath, "logs", "app.log");
        _logPath = logFile;

        // Overrides whatever file each FileAppender had in the config; ActivateOptions makes the
        // new path take effect.
        foreach (IAppender appender in repo.GetAppenders())
        {
            if (appender is FileAppender fileAppender)
            {
                fileAppender.File = logFile;
                fileAppender.ActivateOptions();
            }
        }

        Log4NetLogger.Info(typeof(MauiLog4Net), $"Logging to: {logFile}");
    }
}
