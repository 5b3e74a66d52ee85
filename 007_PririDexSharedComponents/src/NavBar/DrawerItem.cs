/*
 * Holds the display data for one drawer entry: text, icon, image, CSS class, group and an optional
 * profile card.
 */
namespace PririDex.SharedComponents.NavBar;

public class DrawerItem
{
    /// <summary>
    /// Each new item gets a fresh GUID string as its Id unless one is assigned; Group has no
    /// default and stays null until set.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Text { get; set; } = string.Empty;
    public object Icon { get; set; } = string.Empty;
    public string ImageUrl { get; set; } = string.Empty;
    public string CssClass { get; set; } = string.Empty;
    public string Group { get; set; }
    public PririDex.Common.Objects.ProfileCard.ProfileCard ProfileCard { get; set; } = null;
}
