/*
 * Serializable mirror of System.Exception that keeps only the message, the stack trace and the
 * inner-exception chain, and renders them as text in ToString.
 */
namespace PririDex.Common.Logging;

public class Exception
{
    public Exception()
    {
        Message = string.Empty;
    }

    public Exception(System.Exception ex)
    {
        // A null exception leaves Message and StackTrace null, unlike the parameterless
        // constructor, which sets Message to empty.
        if (ex is null) return;

        Message = ex.Message;
        StackTrace = ex.StackTrace;

        // Recurses down the whole inner chain, building one nested mirror per level.
        if (ex.InnerException is not null)
            InnerException = new Exception(ex.InnerException);
    }

    /// <summary>
    /// Wraps ex as the inner entry under a new message; if either argument is null, every property
    /// stays null.
    /// </summary>
    public Exception(System.Exception ex, string message)
    {
        if (ex is null || message is null) return;

        Message = message;
        StackTrace = string.Empty;
        InnerException = new Exception(ex);
    }

    public Exception(string message)
    {
        Message = message;
    }

    public string Message { get; set; }

    public string StackTrace { get; set; }

    public Exception InnerException { get; set; }
    
    public override string ToString()
    {
        var result = string.Empty;
        result += Message + Environment.NewLine;

        if (!string.IsNullOrEmpty(StackTrace))
        {
            result += StackTrace;
        }

        if (InnerException is not null)
        {
            // Each inner exception is printed after a dashed separator line, so a chain of two
            // exceptions prints as two blocks.
            result += Environment.NewLine + "--------------------";
            result += Environment.NewLine;
            result += InnerException;
        }

        return result;
    }
}
