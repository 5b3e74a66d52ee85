/*
 * Flat, string-only record of one log line and its context fields. The strings default to empty,
 * except Thread, which defaults to "1", and Pid, which defaults to "NONE"; Exception defaults to
 * null.
 */
namespace PririDex.Common.Logging;

public class Message
{
    public string DateTime { get; set; } = string.Empty;
    
    public string Thread { get; set; } = "1";

    public string Level { get; set; } = string.Empty;

    public string Logger { get; set; } = string.Empty;

    public string DbName { get; set; } = string.Empty;

    public string User { get; set; } = string.Empty;

    public string Session { get; set; } = string.Empty;

    public string App { get; set; } = string.Empty;
    
    public string Pid { get; set; } = "NONE";

    public string MessageText { get; set; } = string.Empty;

    public Exception Exception { get; set; }
}
