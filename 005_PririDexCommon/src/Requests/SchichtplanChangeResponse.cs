/*
 * Reports success or an error message, and whether a following-day decision is needed, naming that
 * Dienst.
 */
namespace PririDex.Common.Requests;

public class SchichtplanChangeResponse
{
	public bool Success { get; set; }
	public string ErrorMessage { get; set; }
	public bool RequiresFollowingDayDecision { get; set; }
	public string FollowingDayDienstName { get; set; }
}
