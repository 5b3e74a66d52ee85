/*
 * Holds a view name and its column types. Clone builds a new list and calls each ColumnType's own
 * Clone for the copy.
 */
using PririDex.Common.Objects.Seltavan;

namespace PririDex.Common.Grid
{
    [Serializable]
    public class DtsInfo
    {
        public DtsInfo Clone()
        {
            var d = new DtsInfo { ViewName = ViewName };
            foreach (var ct in ColumnTypes)
                d.ColumnTypes.Add(ct.Clone());
            return d;
        }
        public string ViewName { get; set; } = string.Empty;
        public List<ColumnType> ColumnTypes { get; set; } = [];
    }
}
