/*
 * Carries one theme's name with its light background, tab, selected-tab and on-background text
 * colour strings.
 */
namespace PririDex.Common.DisplaySettings
{
    public class ThemeStyle
    {
        public string? ThemeName { get; set; }
        public string? MainBackColorLight { get; set; }
        public string? MainTabColorLight { get; set; }
        public string? MainTabColorSelectedLight { get; set; }
        public string? TextOnBack { get; set; }
    }
}
