/*
 * Holds scheduler settings for a view: token, view and class names, user, the field names for
 * start, end and resource, two titles and a user list.
 */
using PririDex.Common.Objects.Seltavan;

namespace PririDex.Common.Requests;

public class SchedulerSettingsResponse
{
	public string Token { get; set; }
	public string ViewName { get; set; }
	public string ClassNames { get; set; }
	public int? UserId { get; set; }
	public string UserName { get; set; }
	public string StartDateField { get; set; }
	public string EndDateField { get; set; }
	public string ResourceField { get; set; }
	
	public string Title1 { get; set; }
	public string Title2 { get; set; }
	
	/// <summary>
	/// Users starts as null, not as an empty list, so readers must check for null.
	/// </summary>
	public List<User> Users { get; set; } = null;
}
