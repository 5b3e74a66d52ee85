/*
 * Static wrapper around log4net that fetches a logger by type or by name on each call and forwards
 * the text to it. Debug output is indented by a nesting depth shared by all callers. DebugEnter
 * raises the depth before logging, and DebugExit logs before lowering it, so matching enter and
 * exit lines line up.
 */
namespace PririDex.Common.Logging;

public static class Log4NetLogger
{
    /// <summary>
    /// Current nesting depth used for debug indentation, shared by every logger and caller.
    /// </summary>
    private static int _logLevel;
    
    public static void Shutdown()
    {
        // Shuts down log4net's repositories and their appenders.
        log4net.LogManager.Shutdown();
    }

    public static void Fatal(Type t, string text)
    {
        log4net.LogManager.GetLogger(t).Fatal(text);
    }

    public static void Info(Type t, string text)
    {
        log4net.LogManager.GetLogger(t).Info(text);
    }

    public static void Warn(Type t, string text)
    {
        log4net.LogManager.GetLogger(t).Warn(text);
    }

    public static void Error(Type t, string text, System.Exception exception = null)
    {
        log4net.LogManager.GetLogger(t).Error(text, exception);
    }

    public static bool InfoEnabled(Type t)
    {
        var l = log4net.LogManager.GetLogger(t);
        return l.IsInfoEnabled;
    }    
    
    public static bool DebugEnabled(string name)
    {
        var l = log4net.LogManager.GetLogger(name);
        return l.IsInfoEnabled;
    }    
    
    public static bool DebugEnabled(Type t)
    {
        var l = log4net.LogManager.GetLogger(t);
        return l.IsInfoEnabled;
    }

    public static void DebugEnter(string name, string text)
    {
        _logLevel++;
        Debug(name, text, null, _logLevel);
    }

    public static void DebugExit(string name, string text)
    {
        Debug(name, text, null, _logLevel);
        _logLevel--;
    }
    
    public static void Debug(string name, string text, System.Exception exception = null, int level = 0)
    {
        var l = log4net.LogManager.GetLogger(name);

        var ll = string.Empty;
        // Indents by one tab group for each level above the first: a depth of 3 gives two groups,
        // and a depth of 0 or 1 gives none.
        for (var i = 1; i < _logLevel; i++)
        {
            ll += "\t ";
        }
        
        l.Debug(ll+text, exception);
    }

    public static void DebugEnter(Type t, string text)
    {
        _logLevel++;
        Debug(t, text, null, _logLevel);
    }

    public static void DebugExit(Type t, string text)
    {
        Debug(t, text, null, _logLevel);
        _logLevel--;
    }
    
    public static void Debug(Type t, string text, System.Exception exception = null, int level = 0)
    {
        var l = log4net.LogManager.GetLogger(t);

        var ll = string.Empty;
        for (var i = 1; i < _logLevel; i++)
        {
            ll += "\t ";
        }

        l.Debug(ll+text, exception);         
    }
}
