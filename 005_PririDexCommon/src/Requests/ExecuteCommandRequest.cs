/*
 * Command request with an id, a command name and key/value string pairs as values.
 */
namespace PririDex.Common.Requests;

public class ExecuteCommandRequest
{
    public string? Id { get; set; }

    public string? Command { get; set; }

    public List<RequestValue>? Values { get; set; }
}

public class RequestValue
{
    public string? Key { get; set; }
    public string? Value { get; set; }
}
