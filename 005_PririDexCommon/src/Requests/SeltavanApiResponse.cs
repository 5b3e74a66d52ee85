using System.Text.Json.Serialization;

namespace PririDex.Common.Requests;

/// <summary>
/// Envelope of every server answer: StatusCode holds the HTTP status as text ("200" on success),
/// Response the payload. ResponseVersion lets a client keep its cached copy when unchanged.
/// </summary>
public class SeltavanApiResponse<T>
{
    public string? StatusCode { get; set; }
    public T? Response { get; set; }
    public string? ResponseVersion { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>A note from the server that comes with a successful answer.</summary>
    public string? Message { get; set; }
    /// <summary>Reference code of a failure, as written to the server log.</summary>
    public string? CorrelationId { get; set; }

    [JsonIgnore]
    public bool IsSuccessStatusCode => StatusCode == "200";
}
