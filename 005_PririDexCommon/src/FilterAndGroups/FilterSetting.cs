/*
 * Holds one filter condition as nullable properties, and nests child conditions in FilterSettings
 * so that a filter can form a tree.
 */
namespace PririDex.Common.FilterAndGroups
{
    public class FilterSetting
    {
        public bool? IsFilterEditor { get; set; }

        public bool? IsSameName { get; set; }

        public FilterLogicalOperator? LogicalOperator { get; set; }

        public bool? NotOperator { get; set; }

        public FilterOperator? Operator { get; set; }

        public string PropertyName { get; set; }

        public string Value { get; set; }
        public List<FilterSetting> FilterSettings { get; set; }
    }
}
