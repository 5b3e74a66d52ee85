/*
 * Wraps the SchichtplanSchichtart entries; the list may be null.
 */
namespace PririDex.Common.Requests;

public class SchichtplanSchichtartResponse
{
	public List<SchichtplanSchichtart>? Data { get; set; }
}
