/*
 * Requests Schichtplan data between optional start and end dates.
 */
namespace PririDex.Common.Requests;

public class SchichtplanDataRequest : SeltavanApiRequest
{
	public DateTime? StartDate { get; set; }
	public DateTime? EndDate { get; set; }
}
