/*
 * Text cleanup request with an optional language, and its response holding the cleaned text.
 */
namespace PririDex.Common.Requests;

public class CleanupTextRequest : SeltavanApiRequest
{
    public string? Text { get; set; }
    public string? Language { get; set; }
}

public class CleanupTextResponse
{
    public string? CleanedText { get; set; }
}
