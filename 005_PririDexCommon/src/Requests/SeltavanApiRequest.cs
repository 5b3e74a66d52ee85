namespace PririDex.Common.Requests;

/// <summary>
/// Base of every request the client posts to the server: carries the caller's session token,
/// which the server reads to find the session.
/// </summary>
public class SeltavanApiRequest
{
    public string? Token { get; set; }
}
