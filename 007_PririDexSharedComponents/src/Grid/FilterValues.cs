using System;
using System.Collections.Generic;

namespace PririDex.SharedComponents.Grid
{
    public class FilterValues
    {
        public string Display { get; set; } = string.Empty;

        public object Value { get; set; } = string.Empty;
    }

    /// <summary>
    /// Sorts the filter values by their display text using an ordinal comparison.
    /// </summary>
    public class FilterValueSortComparer : IComparer<FilterValues>
    {
        public int Compare(FilterValues x, FilterValues y)
        {
            // A null on either side compares as equal instead of throwing. A null Display sorts
            // before any text.
            if (x == null || y == null) return 0;

            return string.Compare(x.Display, y.Display, StringComparison.Ordinal);
        }
    }
}
