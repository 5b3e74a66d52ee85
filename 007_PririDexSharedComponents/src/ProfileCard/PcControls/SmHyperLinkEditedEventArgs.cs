/*
 * Carries the URL and description of an edited hyperlink.
 */
namespace PririDex.SharedComponents.ProfileCard.PcControls
{
    public class SmHyperLinkEditedEventArgs
    {
        public string? Url { get; set; }
        public string? Description { get; set; }
    }
}
