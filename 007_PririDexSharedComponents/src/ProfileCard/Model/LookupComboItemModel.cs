/*
 * One entry of a lookup combo: optional ids, display and key text, and image data, with strings
 * defaulting to empty rather than null.
 */
namespace PririDex.SharedComponents.ProfileCard.Model;

public class LookupComboItemModel
{
    public int? Id { get; set; }
    public int? ClassId { get; set; }
    public string DisplayText { get; set; } = string.Empty;
    public string KeyText { get; set; } = string.Empty;
    public string Image { get; set; } = string.Empty;
    public string ImageBase64 { get; set; } = string.Empty;
    public string ImageType { get; set; } = string.Empty;
}
