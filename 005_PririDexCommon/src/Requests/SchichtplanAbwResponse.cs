/*
 * Returns two SchichtplanAbweichung lists, Data and BusinessHours, either of which may be null.
 */
namespace PririDex.Common.Requests;

public class SchichtplanAbwResponse
{
	public List<SchichtplanAbweichung>? Data { get; set; }
	public List<SchichtplanAbweichung>? BusinessHours { get; set; }
}
