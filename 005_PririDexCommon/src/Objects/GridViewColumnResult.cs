/*
 * Holds two lists of grid columns, one for columns in use and one for columns not in use, and each
 * starts empty so callers can add to it directly.
 */
using System.Collections.Generic;

namespace PririDex.Common.Objects
{
    public class GridViewColumnResult
    {
        public List<GridViewColumn> UsedColumns
        {
            get;
            set;
        } = new List<GridViewColumn>();
        public List<GridViewColumn> UnUsedColumns
        {
            get;
            set;
        } = new List<GridViewColumn>();
    }
}
