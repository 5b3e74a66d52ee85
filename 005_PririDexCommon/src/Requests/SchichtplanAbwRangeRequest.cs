/*
 * Requests Abw entries between optional dates, optionally for several user IDs.
 */
namespace PririDex.Common.Requests;

public class SchichtplanAbwRangeRequest : SeltavanApiRequest
{
	public DateTime? StartDate { get; set; }
	public DateTime? EndDate { get; set; }
	public List<string>? UserIds { get; set; }
}
