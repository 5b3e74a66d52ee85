/*
 * Wraps the SchichtplanData rows; the list may be null.
 */
namespace PririDex.Common.Requests;

public class SchichtplanDataResponse
{
	public List<SchichtplanData>? Data { get; set; }
}
