/*
 * Requests Schichtart entries for a user and date, with an IncludeAll flag.
 */
namespace PririDex.Common.Requests;

public class SchichtplanSchichtartRequest : SeltavanApiRequest
{
	public int UserId { get; set; }
	public DateTime Date { get; set; }
	public bool IncludeAll { get; set; }
}
