/*
 * Names a column with an optional ListSortDirection, and can nest further elements through Items.
 */
using System.ComponentModel;

namespace PririDex.Common.FilterAndGroups
{
    public class GroupElement
    {
        public string ColumnName { get; set; }
        public ListSortDirection? SortOrder { get; set; }
        public List<GroupElement> Items { get; set; }
    }
}
