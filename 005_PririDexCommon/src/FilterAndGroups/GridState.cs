/*
 * Bundles a grid's grouping, sorting and filter lists with a nullable IsMobile flag in one object.
 */
namespace PririDex.Common.FilterAndGroups
{
    public class GridState
    {
        public List<GroupElement> Grouping { get; set; }
        public List<GroupElement> Sorting { get; set; }
        public List<FilterSetting> Filters { get; set; }
        public bool? IsMobile { get; set; }
    }
}
