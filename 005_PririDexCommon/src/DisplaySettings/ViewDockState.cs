/*
 * Carries a dock layout state as a Base64 string, tagged with an Id and a Version.
 */
namespace PririDex.Common.DisplaySettings;

public class ViewDockState
{
    public string Id { get; set; }
    public string Version { get; set; }
    public string DockManagerStateBase64 { get; set; }
}
