/*
 * Holds one class definition (ids, names, table and icon strings, scripts, columns and link
 * combinations) plus helpers over it. Column lookups scan Columns in list order. Rights checks and
 * hierarchy traversal go through an optional ClassManager; with a null manager every right is
 * granted and no children are returned.
 */
using PririDex.Common.Enum;

namespace PririDex.Common.Objects.Seltavan
{
    public class Class
    {
        #region Public properties

        public int Type { get; set; }
        /// <summary>
        /// Starts at -1 until assigned, so a fresh instance has no positive id.
        /// </summary>
        public int Id { get; set; } = -1;
        public int SuperClassId { get; set; }
        /// <summary>
        /// Defaults to -1, while SuperClassId defaults to 0.
        /// </summary>
        public int HierarchyParentClassId { get; set; } = -1;
        public List<int> HierarchyChildClassIds { get; set; } = new List<int>();
        public string Name { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string TableName { get; set; } = string.Empty;
        public string RealTableName { get; set; } = string.Empty;
        public string Prefix { get; set; } = string.Empty;
        public string IconOpen { get; set; } = string.Empty;
        public string IconClose { get; set; } = string.Empty;
        public string IconLeaf { get; set; } = string.Empty;
        public string DisplayName2 { get; set; } = string.Empty;
        public string DisplayName3 { get; set; } = string.Empty;
        public string License { get; set; } = string.Empty;
        public string DisplayMask { get; set; } = string.Empty;
        public int IndexUnique { get; set; }
        public int Service { get; set; }
        public ClassScripts Scripts { get; set; } = new ClassScripts();
        public List<ClassColumn> Columns { get; set; } = new List<ClassColumn>();
        public List<LinkCombination> LinkCombinations { get; set; } = new List<LinkCombination>();
        /// <summary>
        /// Unlike the other lists, this has no initializer and starts out null.
        /// </summary>
        public List<Class> ChildClasses { get; set; }

        #endregion

        /// <summary>
        /// Returns true if the class has the column.
        /// </summary>
        public bool HasColumn(string colName)
        {
            // Linear scan comparing names with ordinal, case-sensitive string equality.
            for (int i = 0; i < Columns.Count; i++)
                if (Columns[i].Name == colName) return true;

            return false;
        }

        public ClassColumn? GetColumn(string colName)
        {
            // Returns the first column whose name matches, or null when none does, including when
            // Columns is empty.
            for (int i = 0; i < Columns.Count; i++)
                if (Columns[i].Name == colName) return Columns[i];

            return null;
        }

        public bool IsStructureClass()
        {
            // Both conditions must hold: a class with children but SuperClassId 0 is not a
            // structure class.
            return (SuperClassId > 0) && (HierarchyChildClassIds.Count > 0);
        }

        public bool HasRight(RightType rightType, ClassManager? cm)
        {
            // A missing manager means no restriction, so every right is granted.
            if (cm == null) return true;
            return cm.HasRight(Id, rightType);
        }

        public async Task<List<Class>> GetHierarchyChildClassesAsync(ClassManager? cm, bool drillDown = false)
        {
            var childClasses = new List<Class>();
            if (cm == null) return childClasses;
            for (int i = 0; i < HierarchyChildClassIds.Count; i++)
            {
                // Ids the manager does not resolve to a class are skipped silently.
                var childClass = await cm.GetClassAsync(HierarchyChildClassIds[i]);
                if (childClass != null)
                {
                    childClasses.Add(childClass);
                    // Depth-first pre-order: with ids [2,3] where 2 has child 4, drilling down
                    // yields [2,4,3].
                    if (drillDown) childClasses.AddRange(await childClass.GetHierarchyChildClassesAsync(cm, true));
                }
            }

            return childClasses;
        }
    }
}
