/*
 * Holds one lookup value: object and class ids, key, description, image and value order.
 */
namespace PririDex.Common.Objects.Seltavan;

public class LookupItem
{
    public int? ObjectId { get; set; }
    public int? ClassId { get; set; }
    public string? Key { get; set; }
    public string? Description { get; set; }
    public string? Image { get; set; }
    public int? ValueOrder { get; set; }
}
