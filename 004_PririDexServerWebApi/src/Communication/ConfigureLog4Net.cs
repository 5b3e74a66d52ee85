/*
 * Sets up log4net from the service's config file and watches that file for changes. It stamps
 * global log properties and logs startup begin and end messages. After configuring, it reads the
 * first appender's error handler and writes the recorded error, or a success line, to Log.txt
 * under the configured app path. It also serializes objects to indented camel-case JSON.
 */
namespace PririDex.Server.WebApi.Communication;

using log4net;

using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Util;
using Microsoft.Extensions.Configuration;
using PririDex.Server.WebApi.Objects;
using System;
using System.IO;
using System.Text.Json;

public class ConfigureLog4Net
{


    public static void Configure(ConfigurationManager conf)
    {
        try
        {
            // ConfigureAndWatch reloads the logging configuration whenever the file changes.
            XmlConfigurator.ConfigureAndWatch(new FileInfo(PririDexServiceCore.GetServiceExeConfig(conf)));
            GlobalContext.Properties["app"] = "WebServer";
            GlobalContext.Properties["pid"] = "NONE";
            GlobalContext.Properties["timing"] = -1;
            ILog logger = LogManager.GetLogger("StartUp");
            IAppender[] appenders = (logger.Logger.Repository?.GetAppenders()) ?? [];
            logger.Info("PririDex.Server Starting");
            if (appenders.Length > 0)
            {
                // Only the first appender is inspected, and only when its error handler is an
                // OnlyOnceErrorHandler, which keeps the first error it records.
                if ((appenders[0] as AppenderSkeleton)?.ErrorHandler is OnlyOnceErrorHandler handler)
                {
                    // A missing AppPath becomes an empty string, so Log.txt lands in the working
                    // directory. The writer overwrites any existing file.
                    string appPath = conf.GetValue<string>("SeltavanConfiguration:AppPath") ?? "";
                    try
                    {
                        using StreamWriter sw = new(Path.Combine(appPath, "Log.txt"));
                        if (!string.IsNullOrEmpty(handler.ErrorMessage))
                        {
                            sw?.WriteLine(handler.ErrorMessage);
                        }

                        if (handler.Exception != null)
                        {
                            sw?.WriteLine(handler.Exception.Message);
                            sw?.WriteLine(handler.Exception.StackTrace);
                        }
                        else
                        {
                            sw?.WriteLine("All good!");
                        }

                        sw?.Close();
                    }
                    catch { }
                }
            }

        }
        catch { }
        return;
    }

    public static string ExtractUser(string data)
    {
        string result = string.Empty;
        return result;
    }

    public static string ConvertJsonObjectToString(object data)
    {
        string Output = string.Empty;
        // Null input yields the text "(null)" instead of being serialized.
        if (data != null)
        {
            JsonSerializerOptions options = new()
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                WriteIndented = true,
            };
            Output = JsonSerializer.Serialize(data, options);
        }
        else
        {
            Output = "(null)";
        }
        return Output;
    }

    /// <summary>
    /// Logs the matching completion message on the same StartUp logger, and swallows any failure.
    /// </summary>
    public static void StartupEnded()
    {
        try
        {
            ILog logger = LogManager.GetLogger("StartUp");
            logger.Info("PririDex.Server Started");
        }
        catch { }
    }
}
