namespace PririDex.Common.Requests;

/// <summary>
/// Answer to OpenViewAdvancedDts: the request as handled, the name of the generated database view
/// and the column types (UTF-8 JSON).
/// </summary>
public class OpenViewAdvancedDtsResponse
{
    public OpenViewAdvancedJsonRequest? Request { get; set; }
    public string? ViewName { get; set; }
    public byte[]? Columns { get; set; }
}
