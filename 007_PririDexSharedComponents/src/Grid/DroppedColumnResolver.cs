using PririDex.Common.Objects;
using System.Collections.Generic;

namespace PririDex.SharedComponents.Grid
{
    public static class DroppedColumnResolver
    {
        /// <summary>
        /// resolve the index of the dropped column inside the current grid view given by
        /// the drop class and column names
        /// </summary>
        /// <param name="columns">current grid view columns</param>
        /// <param name="columnName">drop event - unresolved drop column name</param>
        /// <param name="classId">drop event - id of the class</param>
        /// <returns>the index of the dropped column or -1 when not found</returns>
        public static int FindDroppedColumn(List<GridViewColumn> columns, string columnName, int? classId)
        {
            //indexing using class id and column name
            if (classId.HasValue && classId > 0)
            {
                // This first pass requires both the class id and the name to match. A column name
                // that repeats across classes therefore resolves to the right class's column.
                for (int i = 0; i < columns.Count; i++)
                {
                    if (columns[i].ClassId == classId.Value && columnName == columns[i].ColName)
                    {
                        return i;
                    }
                }
            }

            //fallback col name only
            for (int i = 0; i < columns.Count; i++)
            {

                // The fallback returns the first column with a matching name, whatever its class.
                // It is also used when the class id is missing or not positive.
                if (columnName == columns[i].ColName)
                {
                    return i;
                }
            }

            return -1;
        }
    }
}
