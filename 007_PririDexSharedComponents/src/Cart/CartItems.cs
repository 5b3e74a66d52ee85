/*
 * Plain data holder for a cart entry: class id, key and description.
 */
namespace PririDex.SharedComponents.Cart
{
    public class CartItems
    {
        public int? ClassId { get; set; }
        public string? Key { get; set; }
        public string? Description { get; set; }
    }
}
