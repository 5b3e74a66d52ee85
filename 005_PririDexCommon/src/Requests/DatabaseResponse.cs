/*
 * Database list request with an options string, and a response listing database names.
 */
namespace PririDex.Common.Requests;

public class DatabaseRequest : SeltavanApiRequest
{
    public string? Options { get; set; }
}

public class DatabaseResponse
{
    public List<string> Databases { get; set; }
}
