/*
 * Orders menu objects by comparing Order as four-digit zero-padded strings ordinally, so 7
 * ("0007") precedes 12 ("0012"); equal Orders, or a null argument, give 0.
 */
namespace PririDex.Common.Objects.Menu
{
    public class MenuItemSortComparer : IComparer<MenuObject>
    {
        public int Compare(MenuObject? x, MenuObject? y)
        {
            if (x == null || y == null)
                return 0;
            if (x.Order != y.Order)
            {
                return string.CompareOrdinal(x.Order.ToString("0000"), y.Order.ToString("0000"));
            }

            return string.CompareOrdinal(x.Order.ToString(), y.Order.ToString());
        }
    }
}
