/*
 * Requests Abw data for an optional start date, user and SchichtCode.
 */
namespace PririDex.Common.Requests;

public class SchichtplanAbwRequest : SeltavanApiRequest
{
	public DateTime? StartDate { get; set; }
	public int? UserId { get; set; }
	public string? SchichtCode { get; set; }
}
