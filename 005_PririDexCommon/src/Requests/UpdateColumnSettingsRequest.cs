/*
 * Sends column settings for a view, with optional link parent and child, a mobile flag and a
 * settings object. The alias binds GridViewColumn to the type in PririDex.Common.Objects.
 */
using PririDex.Common.DisplaySettings;
using PririDex.Common.Objects;
using GridViewColumn = PririDex.Common.Objects.GridViewColumn;

namespace PririDex.Common.Requests;

public class UpdateColumnSettingsRequest
{
	public string Token { get; set; }
	public string ViewName { get; set; }
	public int? LinkParent { get; set; }
	public int? LinkChild { get; set; }
	public List<GridViewColumn> Columns { get; set; }
	public bool? IsMobile { get; set; }
	public ViewSettingsObject SettingsObject { get; set; }
}
