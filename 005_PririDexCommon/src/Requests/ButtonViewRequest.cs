/*
 * Button view request entries with optional fields, and a batch wrapper that holds a list of them
 * plus its own callback.
 */
namespace PririDex.Common.Requests;

public class ButtonViewRequest
{
    public string? Generic { get; set; }
    public string? CallBack { get; set; }
    public int? Count { get; set; }
    public string? Exception { get; set; }
}

public class ButtonViewRequests
{
    public List<ButtonViewRequest> Requests { get; set; }
    public string? CallBack { get; set; }
}
