/*
 * Holds one configured theme entry: name, path, profile-card colours, text colours and header
 * height, all nullable strings bound from configuration.
 */
namespace PririDex.Common.DisplaySettings
{
    public class ThemeItem
    {
        public string? Name { get; set; }
        public string? Path { get; set; }
        public string? ProfileCardGradientFrom { get; set; }
        public string? ProfileCardGradientTo { get; set; }
        public string? ProfileCardReadonlyColor { get; set; }
        public string? TextColor { get; set; }
        public string? FrameTextColor { get; set; }
        public string? MainHeaderHeight { get; set; }
    }
}
