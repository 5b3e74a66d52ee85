/*
 * Holds the in-memory catalogue of classes and projections, built once from Infocenter result rows
 * by BuildClassManager and then either persisted to a key-value local storage service or reloaded
 * from it lazily. Lookups first scan AllClasses or AllProjections. The async variants then fall
 * back to storage, reading each index list once and each stored item at most once, while the sync
 * variants stay in memory. Column and superclass queries walk SuperClassId links through GetClass,
 * so they only see classes already loaded. Rights and locks are set separately through
 * SetClassRights and SetClassLocks and are combined in GetNewMenuAvailability.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PririDex.Common.Enum;
using PririDex.Common.Infrastructure;
using PririDex.Common.Objects.Language;
using PririDex.Common.Requests;

namespace PririDex.Common.Objects.Seltavan
{
    /// <summary>
    /// An instance is either filled by BuildClassManager or starts empty and is filled from
    /// storage. The storage path does nothing until SetStorageService has supplied a service, and
    /// BuildClassManager never sets one.
    /// </summary>
    public class ClassManager
    {
        /// <summary>
        /// Null until SetStorageService runs; until then every storage-backed method returns null
        /// or false without reading anything.
        /// </summary>
        private ISyncLocalStorageService _storage;
        /// <summary>
        /// Cached index lists read lazily from the keys AllClassNames, AllClassIds,
        /// AllProjectionNames and AllProjectionIds, where null means not yet read. An entry is
        /// removed once its item has been requested, so each stored class or projection is fetched
        /// at most once per manager.
        /// </summary>
        private List<string> _classNamesFromStorage = null;
        private List<int> _classIdsFromStorage = null;
        private List<string> _projectionNamesFromStorage = null;
        private List<int> _projectionIdsFromStorage = null;
        /// <summary>
        /// Stays null until SetClassRights runs; HasRight then answers DefaultWhenUnknown for every
        /// class except admins and NONE.
        /// </summary>
        private Dictionary<int, RightType> _classRights = null;
        private bool _isAdmin = false;
        private const bool DefaultWhenUnset = true;
        private const bool DefaultWhenUnknown = true;

        /// <summary>
        /// Names and ids already looked up through the async getters. A key listed here is never
        /// looked up in storage again, so an earlier miss keeps returning null unless the item
        /// reaches AllClasses or AllProjections some other way.
        /// </summary>
        private readonly List<string> _classNamesAsked = new List<string>();
        private readonly List<int> _classIdsAsked = new List<int>();
        private readonly List<string> _projectionNamesAsked = new List<string>();
        private readonly List<int> _projectionIdsAsked = new List<int>();


        /// <summary>
        /// Filled by BuildClassManager or by the storage loaders. Every lookup in this class is a
        /// linear scan, and the first match by Id or Name wins.
        /// </summary>
        public List<Class> AllClasses { get; set; } = new List<Class>();
        public List<Projection> AllProjections { get; set; } = new List<Projection>();
        public string Version { get; set; } = string.Empty;
        public bool? UseSvgIcons { get; set; }
        public bool? UseSqlFunctions { get; set; }

        /// <summary>
        /// Sets the enabled class rights for the current user from the Infocenter
        /// GetClasses response (TSTUSRCLASSES). Rights disable whole menu buttons.
        /// </summary>
        public void SetClassRights(Dictionary<int, RightType> rights, bool isAdmin)
        {
            // Replaces any previous table. The dictionary is held by reference, so later changes
            // the caller makes to it show up in HasRight.
            _classRights = rights;
            _isAdmin = isAdmin;
        }

        /// <summary>
        /// Whether the current user has the given right (or better) on a class via the database credential roles.
        /// Admins and unknown state (no class rights table / right not listed) are not blocked.
        /// </summary>
        public bool HasRight(int classId, RightType rightType)
        {
            // This check runs before the admin check, so NONE is never granted, not even to
            // admins.
            if (rightType == RightType.NONE)
                return false;

            if (_isAdmin)
                return true;

            // With no rights table at all, nothing is blocked.
            if (_classRights == null)
                return DefaultWhenUnknown;

            RightType currentRight;
            // A class missing from the table is allowed. A listed class needs every bit of
            // rightType in its stored value: asking for INSERT returns false when the stored value
            // lacks the INSERT bit, and true when it holds INSERT plus any other bits.
            return !_classRights.TryGetValue(classId, out currentRight)
                || (currentRight & rightType) == rightType;
        }

        private HashSet<int> _newMenuLockedClasses = new HashSet<int>();
        private HashSet<int> _copyLockedClasses = new HashSet<int>();

        /// <summary>
        /// Sets class-level lock flags for NEW menu and AddAsCopy from
        /// the Infocenter GetClassLocks response (TPRCLSLOCKS).
        /// Lock flags disable individual menu buttons.
        /// </summary>
        public void SetClassLocks(IEnumerable<ClassLockEntry> locks)
        {
            // Both sets are built fresh and swapped in at the end, so each call replaces all
            // earlier locks instead of adding to them. A null sequence clears every lock, and a
            // class listed twice is stored once.
            HashSet<int> newMenuLocked = new HashSet<int>();
            HashSet<int> copyLocked = new HashSet<int>();
            if (locks != null)
            {
                foreach (ClassLockEntry lockEntry in locks)
                {
                    if (lockEntry.ForbidNewMenu)
                        newMenuLocked.Add(lockEntry.ClassId);
                    if (lockEntry.ForbidAddAsCopy)
                        copyLocked.Add(lockEntry.ClassId);
                }
            }
            _newMenuLockedClasses = newMenuLocked;
            _copyLockedClasses = copyLocked;
        }

        /// <summary>
        /// Whether adding an object of the given class is forbidden via the TPR_CLS_LOCKS metadata flags.
        /// </summary>
        public bool IsNewMenuLocked(int classId)
        {
            // Reflects only the last SetClassLocks call; before any call, no class is locked.
            return _newMenuLockedClasses.Contains(classId);
        }

        /// <summary>
        /// Whether "Add as copy" for the given class is forbidden via the TPR_CLS_LOCKS metadata flags.
        /// </summary>
        public bool IsCopyLocked(int classId)
        {
            // Independent of HasRight: a locked class reports true even when the user has no
            // rights on it.
            return _copyLockedClasses.Contains(classId);
        }

        /// <summary>
        /// Computes the availability of the NEW button for a single class. Only a class
        /// the user has create rights for comes with a NEW menu; a class lock then disables it.
        /// </summary>
        public NewMenuAvailability GetNewMenuAvailability(int classId)
        {
            // Admins and users with unknown rights pass this check, but the lock below still
            // applies, so an admin can get Disabled.
            if (!HasRight(classId, RightType.INSERT))
                return NewMenuAvailability.Hidden;

            return IsNewMenuLocked(classId)
                ? NewMenuAvailability.Disabled
                : NewMenuAvailability.Enabled;
        }

        /// <summary>
        /// Whether at least one of the given classes allows adding a new object
        /// (user has create rights and the class is not locked).
        /// </summary>
        public bool HasEnabledNewMenuClass(IEnumerable<int> classIds)
        {
            // Any stops at the first Enabled class; an empty sequence gives false.
            return classIds.Any(classId => GetNewMenuAvailability(classId) == NewMenuAvailability.Enabled);
        }

        /// <summary>
        /// Returns the projection with the given name, loading it from local storage if it isn't known yet.
        /// </summary>
        public async Task<Projection> GetProjectionAsync(string name)
        {
            // Memory is checked first, and a hit returns without touching storage or the asked
            // list.
            Projection projection = null;
            foreach (Projection p in this.AllProjections)
            {
                if (p.ProjectionName == name)
                {
                    projection = p;
                    break;
                }
            }
            if (projection != null)
            {
                return projection;
            }
            // Storage is searched only on the first miss for this name; later calls for the same
            // name return null without reading storage.
            if (_projectionNamesAsked.Contains(name) == false)
            {
                projection = await this.GetProjectionByNameFromStorage(name);
            }
            // The name is recorded after the storage lookup whether or not that lookup found
            // anything.
            if (_projectionNamesAsked.Contains(name) == false)
            {
                _projectionNamesAsked.Add(name);
            }
            return projection;
        }

        /// <summary>
        /// Returns the projection with the given id, loading it from local storage if it isn't known yet.
        /// </summary>
        public async Task<Projection> GetProjectionAsync(int id)
        {
            // Same memory-then-storage order as the name overload, keyed by ProjectionId instead.
            Projection projection = null;
            foreach (Projection pRj in this.AllProjections)
            {
                if (pRj.ProjectionId == id)
                {
                    projection = pRj;
                    break;
                }
            }
            if (projection != null)
            {
                return projection;
            }
            // Only the first miss for an id reaches storage; a successful load also puts the
            // projection into AllProjections, so later calls hit memory.
            if (_projectionIdsAsked.Contains(id) == false)
            {
                projection = await this.GetProjectionFromStorage(id);
            }
            if (_projectionIdsAsked.Contains(id) == false)
            {
                _projectionIdsAsked.Add(id);
            }
            return projection;
        }

        /// <summary>
        /// Tests if ALL colNames in the colNames-String are available for this class
        /// colNames is a string containing the colNames delimited with a ;
        /// empty entries are skipped
        /// </summary>
        public Boolean HasColumns(Class c, string colNames)
        {
            // A null class or an empty string gives false. A string holding only separators, such
            // as ";;", skips every entry and gives true. For "A;;B" only A and B are checked, each
            // through the superclass chain of HasColumn.
            if (c == null)
            {
                return false;
            }
            if (string.IsNullOrEmpty(colNames) == true)
            {
                return false;
            }
            string[] sColNames = colNames.Split(';');
            foreach (string sColName in sColNames)
            {
                if (string.IsNullOrEmpty(sColName) == true)
                    continue;
                if (HasColumn(c, sColName) == false)
                {
                    return false;
                }
            }
            return true;
        }


        /// <summary>
        /// tests if a column is available for ONE class
        /// </summary>
        /// <returns>column is available for ONE class</returns>
        public Boolean HasColumn(Class c, string colName)
        {
            if (c == null)
            {
                return false;
            }
            if (c.HasColumn(colName) == true)
            {
                return true;
            }
            // On a miss the search climbs SuperClassId links recursively, using only classes
            // already in AllClasses. It stops at an id of 0 or below, or at a superclass that is
            // not loaded.
            if (c.SuperClassId > 0)
            {
                Class cSuper = GetClass(c.SuperClassId);
                if (cSuper != null)
                    return HasColumn(cSuper, colName);
            }
            return false;
        }


        /// <summary>
        /// Returns the classes for which IsSuperClass holds, in AllClasses order. That includes
        /// every top-level class, not only those that have children.
        /// </summary>
        public List<Class> GetSuperClasses()
        {
            List<Class> lstSuperClasses = new List<Class>();
            for (int i = 0; i < AllClasses.Count; i++)
            {
                if (IsSuperClass(AllClasses[i]))
                {
                    lstSuperClasses.Add(AllClasses[i]);
                }
            }
            return lstSuperClasses;
        }


        public Boolean IsSuperClass(Class c)
        {
            // superclass as represented by classid 1 has superclass id 0
            // top level of superclass
            if (c == null)
                return false;
            // An id of 0 or below marks a top-level class, which counts as a superclass even
            // without children. Any other class counts only if some loaded class names it as its
            // SuperClassId.
            if (c.SuperClassId <= 0)
            {
                return true;
            }
            for (int allClassesIdx = 0; allClassesIdx < AllClasses.Count; allClassesIdx++)
            {
                if (c.Id == AllClasses[allClassesIdx].SuperClassId)
                {
                    return true;
                }
            }
            return false;
        }


        public List<ClassColumn> GetColumns(Class c)
        {
            List<ClassColumn> lstColumns = new List<ClassColumn>();
            if (c == null)
                return lstColumns;
            // Own columns come first, then the columns of the direct superclass; only that one
            // level above is merged.
            if (c.Columns.Count > 0)
            {
                lstColumns.AddRange(c.Columns);
            }
            if (c.SuperClassId > 0)
            {
                Class cNewClass = GetClass(c.SuperClassId);
                if (cNewClass != null)
                {
                    List<ClassColumn> lstSuperColumns = cNewClass.Columns;
                    if (lstSuperColumns != null && lstSuperColumns.Count > 0)
                    {
                        // Names are compared ordinally, so case matters: a superclass column
                        // "Title" is still added beside an own column "TITLE". Superclass columns
                        // with a blank name are always added, since they cannot match anything
                        // here.
                        var currentNames = new HashSet<string>(
                            c.Columns.Where(col => !string.IsNullOrWhiteSpace(col.Name)).Select(col => col.Name),
                            StringComparer.Ordinal);
                        foreach (ClassColumn superColumn in lstSuperColumns)
                        {
                            if (string.IsNullOrWhiteSpace(superColumn.Name) || !currentNames.Contains(superColumn.Name))
                            {
                                lstColumns.Add(superColumn);
                            }
                        }
                    }
                }
            }
            return lstColumns;
        }

        public Boolean IsColumnAvailableForSettings(Class c, ClassColumn column)
        {
            // The column's own flag decides first. Otherwise the column of the same name on the
            // direct superclass decides, and an unnamed column or a top-level class stops with
            // false.
            if (column.IsAvailableForSettings == 1)
            {
                return true;
            }

            if (string.IsNullOrWhiteSpace(column.Name) || c.SuperClassId <= 0)
            {
                return false;
            }

            // The null-conditional call yields null when the superclass is not loaded, which ends
            // in false.
            ClassColumn superColumn = GetClass(c.SuperClassId)?.GetColumn(column.Name);
            return superColumn != null && superColumn.IsAvailableForSettings == 1;
        }

        public ClassColumn GetColumn(Class c, string colName)
        {
            if (c == null)
            {
                return null;
            }
            ClassColumn cc = c.GetColumn(colName);
            if (cc != null)
                return cc;
            // On a miss only the direct superclass is asked, not its ancestors, unlike HasColumn,
            // which keeps climbing.
            if (c.SuperClassId > 0)
            {
                Class cSuper = GetClass(c.SuperClassId);
                if (cSuper != null)
                    return cSuper.GetColumn(colName);
            }
            return null;
        }


        public async Task<Boolean> LoadAllClassesAsync()
        {
            // Without storage nothing can be loaded, so the result is false.
            if (_storage == null) return false;
            
            // Reuses the cached id index if another loader has already read it.
            if (_classIdsFromStorage == null)
            {
                _classIdsFromStorage = await _storage.GetItemAsync<List<int>>("AllClassIds");
            }
            
            if (_classIdsFromStorage != null)
            {
                // The loop runs over a copy because GetClassFromStorage removes each id from
                // _classIdsFromStorage as it loads it. Iterating the cached list directly would
                // skip entries as the indexes shift.
                List<int> classIds = new List<int>(_classIdsFromStorage);
                for (int i = 0; i < classIds.Count; i++)
                {
                    await GetClassAsync(classIds[i]);
                }
            }
            // True only means the loop ran, not that every class was found.
            return true;
        }

        public async Task<Class> GetClassAsync(int classId)
        {
            Class c = null;
            for (int allClassesIdx = 0; allClassesIdx < AllClasses.Count; allClassesIdx++)
            {
                if (AllClasses[allClassesIdx].Id == classId)
                {
                    c = AllClasses[allClassesIdx];
                    break;
                }
            }
            if (c != null)
            {
                // Even on a memory hit the superclass chain is loaded, so GetClass can find the
                // ancestors afterwards. The recursion follows SuperClassId until it reaches an id
                // of 0 or below.
                if (c.SuperClassId > 0)
                {
                    await GetClassAsync(c.SuperClassId);
                }
            }
            if (c != null)
            {
                return c;
            }
            // Storage is read only on the first miss for this id; later misses return null
            // straight away.
            if (_classIdsAsked.Contains(classId) == false)
            {
                c = await this.GetClassFromStorage(classId);
            }
            if (_classIdsAsked.Contains(classId) == false)
            {
                _classIdsAsked.Add(classId);
            }
            // A class just read from storage also has its ancestors loaded before it is returned.
            if (c != null)
            {
                if (c.SuperClassId > 0)
                {
                    await GetClassAsync(c.SuperClassId);
                }
            }
            return c;
        }
        /// <summary>
        /// Memory-only counterpart of GetClassAsync: it returns null for a class not yet loaded and
        /// never reads storage.
        /// </summary>
        public Class GetClass(int classId)
        {
            Class c = null;
            for (int allClassesIdx = 0; allClassesIdx < AllClasses.Count; allClassesIdx++)
            {
                if (AllClasses[allClassesIdx].Id == classId)
                {
                    c = AllClasses[allClassesIdx];
                    break;
                }
            }
            return c;
        }

        /// <summary>
        /// Returns direct children only, meaning classes whose SuperClassId equals classId, in
        /// AllClasses order. Passing 0 returns the classes whose SuperClassId is 0.
        /// </summary>
        public List<Class> GetChildClasses(int classId)
        {
            List<Class> lstChildClasses = new List<Class>();
            for (int allClassesIdx = 0; allClassesIdx < this.AllClasses.Count; allClassesIdx++)
            {
                if (this.AllClasses[allClassesIdx].SuperClassId == classId)
                {
                    lstChildClasses.Add(this.AllClasses[allClassesIdx]);
                }
            }
            return lstChildClasses;
        }

        /// <summary>
        /// Names are compared with ==, so the match is exact and case-sensitive, and a blank name
        /// returns null without any lookup. Unlike GetClassAsync, neither path here loads the
        /// superclass chain.
        /// </summary>
        public async Task<Class> GetClassByClassNameAsync(string className)
        {
            if (String.IsNullOrWhiteSpace(className)) return null;
            Class c = null;
            for (int allClassesIdx = 0; allClassesIdx < AllClasses.Count; allClassesIdx++)
            {
                if (AllClasses[allClassesIdx].Name == className)
                {
                    c = AllClasses[allClassesIdx];
                    break;
                }
            }
            if (c != null)
            {
                return c;
            }
            // The storage lookup by name happens only once per name.
            if (_classNamesAsked.Contains(className) == false)
            {
                c = await this.GetClassByClassNameFromStorage(className);
            }
            if (_classNamesAsked.Contains(className) == false)
            {
                _classNamesAsked.Add(className);
            }
            return c;
        }

        /// <summary>
        /// Memory-only: returns null for a class not yet in AllClasses.
        /// </summary>
        public Class GetClassByClassName(string className)
        {
            if (String.IsNullOrWhiteSpace(className)) return null;
            Class c = null;
            for (int allClassesIdx = 0; allClassesIdx < AllClasses.Count; allClassesIdx++)
            {
                if (AllClasses[allClassesIdx].Name == className)
                {
                    c = AllClasses[allClassesIdx];
                    break;
                }
            }
            return c;
        }

        public void SetStorageService(ISyncLocalStorageService storage)
        {
            // Does not reset the cached index lists, so lists already read from an earlier service
            // stay in use.
            _storage = storage;
        }

        private async Task<Projection> GetProjectionByNameFromStorage(string projectionName)
        {
            if (_storage == null) return null;
            Projection projection = null;
            if (_projectionNamesFromStorage == null)
            {
                // Each entry has the form Name|Id, as written by StoreClassManager. For example,
                // "Article|42" matches the name "Article" and leads to projection id 42.
                _projectionNamesFromStorage = await _storage.GetItemAsync<List<string>>("AllProjectionNames");
            }
            if (_projectionNamesFromStorage != null)
            {
                for (int i = 0; i < _projectionNamesFromStorage.Count; i++)
                {
                    string projectionNameKey = _projectionNamesFromStorage[i];
                    string[] parts = projectionNameKey.Split("|".ToCharArray());
                    if (parts[0] == projectionName)
                    {
                        // The entry is removed before the id is parsed, so a name is resolved from
                        // the index at most once, even when its id part does not parse.
                        _projectionNamesFromStorage.RemoveAt(i);
                        int projectionId;
                        if (Int32.TryParse(parts[1],out projectionId) == false)
                        {
                            break;
                        }
                        // The projection is then loaded by id, which also adds it to
                        // AllProjections.
                        projection = await this.GetProjectionFromStorage(projectionId);
                        break;
                    }
                }
            }
            return projection;
        }

        private async Task<Projection> GetProjectionFromStorage(int projectionId)
        {
            if (_storage == null) return null;
            Projection projection = null;
            if (_projectionIdsFromStorage == null)
            {
                _projectionIdsFromStorage = await _storage.GetItemAsync<List<int>>("AllProjectionIds");
            }
            if (_projectionIdsFromStorage != null)
            {
                for (int i = 0; i < _projectionIdsFromStorage.Count; i++)
                {
                    if (_projectionIdsFromStorage[i] == projectionId)
                    {
                        // Removing the id means a later request will not read the Projection_ key
                        // again. A missing stored item still uses up the id and yields null.
                        _projectionIdsFromStorage.RemoveAt(i);
                        string projectionKey = "Projection_" + projectionId.ToString();
                        projection = await _storage.GetItemAsync<Projection>(projectionKey);
                        if (projection == null)
                        {
                            break;
                        }
                        // Adding the projection to AllProjections is what lets later
                        // GetProjectionAsync calls find it in memory.
                        this.AllProjections.Add(projection);
                        break;
                    }
                }
            }
            return projection;
        }
        
        private async Task<Class> GetClassByClassNameFromStorage(string className)
        {
            if (_storage == null) return null;
            Class foundClass = null;
            if (_classNamesFromStorage == null)
            {
                _classNamesFromStorage = await _storage.GetItemAsync<List<string>>("AllClassNames");
            }
            if (_classNamesFromStorage != null)
            {
                for (int i = 0; i < _classNamesFromStorage.Count; i++)
                {
                    string classNameKey = _classNamesFromStorage[i];
                    string[] parts = classNameKey.Split("|".ToCharArray());
                    if (parts[0] == className)
                    {
                        // As with projections, the entry is dropped before parsing, so each class
                        // name is tried against the index at most once.
                        _classNamesFromStorage.RemoveAt(i);
                        int classId;
                        if (Int32.TryParse(parts[1],out classId) == false)
                        {
                            break;
                        }
                        // The class is loaded by id, which adds it to AllClasses but does not load
                        // its superclass chain.
                        foundClass = await this.GetClassFromStorage(classId);

                        break;
                    }
                }
            }
            return foundClass;
        }

        private async Task<Class> GetClassFromStorage(int classId)
        {
            if (_storage == null) return null;
            Class foundClass = null;
            if (_classIdsFromStorage == null)
            {
                _classIdsFromStorage = await _storage.GetItemAsync<List<int>>("AllClassIds");
            }
            if (_classIdsFromStorage != null)
            {
                for (int i = 0; i < _classIdsFromStorage.Count; i++)
                {
                    if (_classIdsFromStorage[i] == classId)
                    {
                        // Item keys are "Class_" plus the id, for example "Class_12", matching
                        // what StoreClassManager writes.
                        _classIdsFromStorage.RemoveAt(i);
                        string classKey = "Class_" + classId.ToString();
                        foundClass = await _storage.GetItemAsync<Class>(classKey);
                        if (foundClass == null)
                        {
                            break;
                        }
                        // The class is already in AllClasses when GetHierarchyChildClassesAsync is
                        // awaited with this manager and true.
                        this.AllClasses.Add(foundClass);
                        await foundClass.GetHierarchyChildClassesAsync(this, true);
                        break;
                    }
                }
            }
            return foundClass;
        }
        /// <summary>
        /// Persists this ClassManager to local storage via a storage batch.
        /// </summary>
        public async Task<Boolean> StoreClassManager()
        {
            // Returns false only when no storage is set; otherwise it returns true once
            // CommitAsync has completed.
            if (_storage == null) return false;
            
            // The old index lists are read before the batch starts so that every item key they
            // name can be removed, which drops stored classes and projections no longer held in
            // memory.
            List<int> classKeys = await _storage.GetItemAsync<List<int>>("AllClassIds");
            List<int> projectionKeys = await _storage.GetItemAsync<List<int>>("AllProjectionIds");
            // await using disposes the batch when the method leaves, including when a step throws
            // before CommitAsync.
            await using ILocalStorageBatch batch = await _storage.BeginBatchAsync();

            if (classKeys != null)
            {
                for (int i = 0; i < classKeys.Count; i++)
                {
                    string classKey = "Class_" + classKeys[i].ToString();
                    await batch.RemoveItem(classKey);
                }
            }
            if (projectionKeys != null)
            {
                for (int i = 0; i < projectionKeys.Count; i++)
                {
                    string projectionKey = "Projection_" + projectionKeys[i].ToString();
                    await batch.RemoveItem(projectionKey);
                }
            }
            // The ClassManager key is removed as well, although this method writes nothing under
            // it.
            await batch.RemoveItem("ClassManager");

            // Two index forms are written for each list: plain ids for the id lookups, and
            // "Name|Id" strings, such as "Document|12", for the name lookups, which split on '|'.
            List<int> lstClassKeys = new List<int>();
            List<string> lstClassNames = new List<string>();
            
            for (int i = 0; i < AllClasses.Count; i++)
            {
                lstClassKeys.Add(AllClasses[i].Id);
                lstClassNames.Add(AllClasses[i].Name + "|" + AllClasses[i].Id.ToString());
            }
            List<int> lstProjectionKeys = new List<int>();
            List<string> lstProjectionNames = new List<string>();
            
            for (int i = 0; i < AllProjections.Count; i++)
            {
                lstProjectionKeys.Add(AllProjections[i].ProjectionId);
                lstProjectionNames.Add(AllProjections[i].ProjectionName + "|" + AllProjections[i].ProjectionId.ToString());
            }
            
            await batch.SetItemAsync("AllClassIds", lstClassKeys);
            await batch.SetItemAsync("AllProjectionIds", lstProjectionKeys);
            await batch.SetItemAsync("AllClassNames", lstClassNames);
            await batch.SetItemAsync("AllProjectionNames", lstProjectionNames);
            
            // Each item goes under "Class_" or "Projection_" plus its id, the same keys the
            // storage loaders read.
            for (int i = 0; i < AllClasses.Count; i++)
            {
                string classKey = "Class_" + AllClasses[i].Id.ToString();
                await batch.SetItemAsync(classKey, AllClasses[i]);
            }
            
            for (int i = 0; i < AllProjections.Count; i++)
            {
                string projectionKey = "Projection_" + AllProjections[i].ProjectionId.ToString();
                await batch.SetItemAsync(projectionKey, AllProjections[i]);
            }
            
            // Removals and writes take effect only through this commit.
            await batch.CommitAsync();
            return true;
        }

        /// <summary>
        /// Builds ClassManager from the DataSet HashTables returned by Infocenter.get_tdm_class.
        /// </summary>
        public static ClassManager BuildClassManager(
            LanguageData lngData,
            ArrayList tdmClass,
            ArrayList tdmClassDescription,
            ArrayList goClassScripts,
            ArrayList goDbVersion,
            ArrayList goPcData,
            ArrayList goColumnSettings,
            ArrayList classHierarchy,
            ArrayList projections,
            ArrayList possibleLinks,
            Dictionary<string, Dictionary<int, string>> goIcons)
        {
            // The stages run in a fixed order. Link combinations, projections and the
            // column-settings lookup are collected first, then classes are created, and only after
            // every class exists are columns attached, because column handling calls GetClass,
            // GetChildClasses and IsSuperClass on the class list. Every row is a Hashtable; a row
            // missing a required key is skipped, while a present value that is not an integer
            // makes Int32.Parse throw.
            ClassManager classManager = new ClassManager();

            // Lookup: classId -> { columnName -> [isSystemField, isAvailableForSettings] } for SD_COL_SETTINGS
            Dictionary<int, Dictionary<string, List<int>>> colSettingsLookup = new Dictionary<int, Dictionary<string, List<int>>>();
            // Groups projection rows by PROJECTION_ID, since each row carries only one column of a
            // projection.
            Dictionary<int, Projection> projectionLookup = new Dictionary<int, Projection>();

            // Build link combinations lookup (parent class id -> combinations, child class id -> combinations)
            Dictionary<int, List<LinkCombination>> parentLinkCombinations = new Dictionary<int, List<LinkCombination>>();
            Dictionary<int, List<LinkCombination>> childLinkCombinations = new Dictionary<int, List<LinkCombination>>();

            // Each possible-link row is indexed under both its parent (LNK1) and its child (LNK2)
            // class id, so a class on either side can pick it up later.
            for (int i = 0; i < possibleLinks.Count; i++)
            {
                Hashtable ht = (Hashtable)possibleLinks[i];
                if (ht != null && ht.ContainsKey("CLASS_ID") && ht.ContainsKey("LNK1_CLASS_ID") && ht.ContainsKey("LNK2_CLASS_ID") && ht.ContainsKey("CLASS_TYPE"))
                {
                    int linkClassId = Int32.Parse(ht["CLASS_ID"].ToString());
                    int parentClassId = Int32.Parse(ht["LNK1_CLASS_ID"].ToString());
                    int childClassId = Int32.Parse(ht["LNK2_CLASS_ID"].ToString());
                    int cType = Int32.Parse(ht["CLASS_TYPE"].ToString());

                    LinkCombination lc = null;
                    // Only CLASS_TYPE 6 and 7 produce a combination, as Hierarchical and Logical;
                    // rows of any other type are dropped.
                    if (cType == 6)
                    {
                        lc = new LinkCombination
                        {
                            LinkClassId = linkClassId,
                            ParentClassId = parentClassId,
                            ChildClassId = childClassId,
                            ClassType = PririDex.Common.Enum.ClassType.Hierarchical
                        };
                    }
                    else if (cType == 7)
                    {
                        lc = new LinkCombination
                        {
                            LinkClassId = linkClassId,
                            ParentClassId = parentClassId,
                            ChildClassId = childClassId,
                            ClassType = PririDex.Common.Enum.ClassType.Logical
                        };
                    }

                    // The same LinkCombination instance is shared by both lookups and later by
                    // every class that receives it.
                    if (lc != null)
                    {
                        List<LinkCombination> lstParent;
                        if (parentLinkCombinations.TryGetValue(lc.ParentClassId, out lstParent) == false)
                        {
                            lstParent = new List<LinkCombination>();
                            parentLinkCombinations.Add(lc.ParentClassId, lstParent);
                        }
                        lstParent.Add(lc);

                        List<LinkCombination> lstChild;
                        if (childLinkCombinations.TryGetValue(lc.ChildClassId, out lstChild) == false)
                        {
                            lstChild = new List<LinkCombination>();
                            childLinkCombinations.Add(lc.ChildClassId, lstChild);
                        }
                        lstChild.Add(lc);
                    }
                }
            }

            for (int i = 0; i < projections.Count; i++)
            {
                Hashtable ht = (Hashtable)projections[i];
                if (ht != null
                    && ht.ContainsKey("PROJECTION_ID")
                    && ht.ContainsKey("CLASS_ID")
                    && ht.ContainsKey("PROJECTION_NAME")
                    && ht.ContainsKey("COL_NAME")
                    && ht.ContainsKey("COL_ORDER"))
                {
                    int projectionId = Int32.Parse(ht["PROJECTION_ID"].ToString());
                    int classId = Int32.Parse(ht["CLASS_ID"].ToString());
                    int colOrder = Int32.Parse(ht["COL_ORDER"].ToString());
                    string projectionName = ht["PROJECTION_NAME"]?.ToString();
                    string colName = ht["COL_NAME"].ToString();

                    Projection projection;
                    // The first row for a projection id fixes its name, class, QUERY_ID and
                    // SEPARATOR, and later rows only add a column. For example, rows (5, "List",
                    // A, 1) and (5, "List", B, 2) yield one projection 5 with columns A and B in
                    // row order; ColumnOrder is stored but not sorted on here.
                    if (projectionLookup.ContainsKey(projectionId))
                    {
                        projection = projectionLookup[projectionId];
                    }
                    else
                    {
                        projection = new Projection
                        {
                            ProjectionId = projectionId,
                            ProjectionName = projectionName,
                            ClassId = classId
                        };
                        projectionLookup.Add(projectionId, projection);

                        if (ht.ContainsKey("QUERY_ID"))
                        {
                            int queryId = Int32.Parse(ht["QUERY_ID"].ToString());
                            // A QUERY_ID of 0 or below leaves QueryId at its default.
                            if (queryId > 0)
                                projection.QueryId = queryId;
                        }

                        if (ht.ContainsKey("SEPARATOR"))
                        {
                            projection.Separator = ht["SEPARATOR"]?.ToString();
                        }
                    }

                    ProjectionColumn column = new ProjectionColumn
                    {
                        ColumnName = colName,
                        ColumnOrder = colOrder
                    };
                    projection.Columns.Add(column);
                }
            }

            foreach (int key in projectionLookup.Keys)
            {
                classManager.AllProjections.Add(projectionLookup[key]);
            }

            // PC_DATA columns are marked as available for settings
            for (int i = 0; i < goPcData.Count; i++)
            {
                // Each PC_DATA row sets the second slot of [isSystemField, isAvailableForSettings]
                // to 1, creating {0, 1} when the class or column is new. It never touches the
                // system-field slot.
                Hashtable htPc = (Hashtable)goPcData[i];
                if (htPc != null && htPc.ContainsKey("CLASS_ID") && htPc.ContainsKey("COL_NAME"))
                {
                    int pcClassId = Int32.Parse(htPc["CLASS_ID"].ToString());
                    string pcColName = htPc["COL_NAME"].ToString();

                    if (colSettingsLookup.ContainsKey(pcClassId))
                    {
                        Dictionary<string, List<int>> colDict = colSettingsLookup[pcClassId];
                        if (colDict.ContainsKey(pcColName))
                        {
                            colDict[pcColName][1] = 1; // Mark as available for settings
                        }
                        else
                        {
                            colDict.Add(pcColName, new List<int> { 0, 1 });
                        }
                    }
                    else
                    {
                        Dictionary<string, List<int>> newColDict = new Dictionary<string, List<int>>();
                        newColDict.Add(pcColName, new List<int> { 0, 1 });
                        colSettingsLookup.Add(pcClassId, newColDict);
                    }
                }
            }

            // Column-settings rows run after PC_DATA and can only raise flags to 1, never clear
            // them. Example: a PC_DATA row for class 5, column TITLE gives {0, 1}; a settings row
            // for the same pair with IS_SYSTEM_FIELD "1" and AVAILABLE_FOR_SETTINGS "0" then
            // leaves {1, 1}.
            for (int i = 0; i < goColumnSettings.Count; i++)
            {
                Hashtable htColumnSetting = (Hashtable)goColumnSettings[i];
                if (htColumnSetting != null && htColumnSetting.ContainsKey("CLASS_ID") && htColumnSetting.ContainsKey("COL_NAME"))
                {
                    int columnSettingClassId = Int32.Parse(htColumnSetting["CLASS_ID"].ToString());
                    string columnSettingColName = htColumnSetting["COL_NAME"]?.ToString();
                    List<int> columnSettingValues;

                    if (colSettingsLookup.TryGetValue(columnSettingClassId, out Dictionary<string, List<int>> colDict))
                    {
                        if (columnSettingColName != null && colDict.ContainsKey(columnSettingColName) == false)
                        {
                            columnSettingValues = new List<int> { 0, 0 };
                            colDict.Add(columnSettingColName, columnSettingValues);
                        }
                        else if (columnSettingColName != null)
                        {
                            columnSettingValues = colDict[columnSettingColName];
                        }
                        else
                        {
                            // With a null column name the flags go into a list stored nowhere, so
                            // they are discarded; only the class entry may have been created.
                            columnSettingValues = new List<int> { 0, 0 };
                        }
                    }
                    else
                    {
                        Dictionary<string, List<int>> newColDict = new Dictionary<string, List<int>>();
                        columnSettingValues = new List<int> { 0, 0 };
                        if (columnSettingColName != null)
                        {
                            newColDict.Add(columnSettingColName, columnSettingValues);
                        }
                        colSettingsLookup.Add(columnSettingClassId, newColDict);
                    }
                    if (htColumnSetting.ContainsKey("IS_SYSTEM_FIELD"))
                    {
                        // Only the exact string "1" sets a flag; any other value, including null,
                        // leaves the flag as it was.
                        if (htColumnSetting["IS_SYSTEM_FIELD"]?.ToString() == "1")
                        {
                            columnSettingValues[0] = 1; // Mark as system field
                        }
                    }
                    if (htColumnSetting.ContainsKey("AVAILABLE_FOR_SETTINGS"))
                    {
                        if (htColumnSetting["AVAILABLE_FOR_SETTINGS"]?.ToString() == "1")
                        {
                            columnSettingValues[1] = 1; // Mark as available for settings
                        }
                    }
                }
            }

            List<Class> lstSuperClasses;
            int superClassIdx;
            Dictionary<int, Dictionary<string, string>> classScriptsLookup = new Dictionary<int, Dictionary<string, string>>();

            // Scripts are keyed by class id and then by EVENT, and a later row for the same event
            // replaces the earlier one. The stored text is FILENAME followed by METHOD in
            // brackets, for example "rules.js [check]". Rows with a blank event, file or method
            // are ignored.
            for (int i = 0; i < goClassScripts.Count; i++)
            {
                Hashtable ht = (Hashtable)goClassScripts[i];
                if (ht != null && ht.ContainsKey("CLASS_ID") && ht.ContainsKey("EVENT") && ht.ContainsKey("FILENAME") && ht.ContainsKey("METHOD"))
                {
                    int classId = Int32.Parse(ht["CLASS_ID"].ToString());
                    string eventName = ht["EVENT"].ToString();
                    string fileName = ht["FILENAME"].ToString();
                    string methodName = ht["METHOD"].ToString();

                    if (!string.IsNullOrWhiteSpace(eventName) && !string.IsNullOrWhiteSpace(fileName) && !string.IsNullOrWhiteSpace(methodName))
                    {
                        Dictionary<string, string> classScripts;
                        if (classScriptsLookup.ContainsKey(classId))
                        {
                            classScripts = classScriptsLookup[classId];
                        }
                        else
                        {
                            classScripts = new Dictionary<string, string>();
                            classScriptsLookup.Add(classId, classScripts);
                        }

                        if (classScripts.ContainsKey(eventName))
                        {
                            classScripts[eventName] = fileName + " [" + methodName + "]";
                        }
                        else
                        {
                            classScripts.Add(eventName, fileName + " [" + methodName + "]");
                        }
                    }
                }
            }

            for (int i = 0; i < tdmClass.Count; i++)
            {
                Hashtable ht = (Hashtable)tdmClass[i];
                if (ht != null && ht.ContainsKey("CLASS_ID") && ht.ContainsKey("CLASS_NAME"))
                {
                    Class c = new Class();
                    c.Id = Int32.Parse(ht["CLASS_ID"].ToString());
                    c.Name = ht["CLASS_NAME"].ToString();
                    // Each optional key that is absent leaves the Class default in place.
                    if (ht.ContainsKey("CLASS_TYPE"))
                    {
                        c.Type = Int32.Parse(ht["CLASS_TYPE"].ToString());
                    }
                    if (ht.ContainsKey("SUPER_CLASS_ID"))
                    {
                        c.SuperClassId = Int32.Parse(ht["SUPER_CLASS_ID"].ToString());
                    }
                    if (ht.ContainsKey("TABLE_NAME"))
                    {
                        c.TableName = ht["TABLE_NAME"].ToString();
                    }
                    if (ht.ContainsKey("CLASS_PREFIX"))
                    {
                        c.Prefix = ht["CLASS_PREFIX"].ToString();
                    }
                    if (ht.ContainsKey("ICON_OPEN"))
                    {
                        c.IconOpen = ht["ICON_OPEN"].ToString();
                    }
                    if (ht.ContainsKey("ICON_CLOSE"))
                    {
                        c.IconClose = ht["ICON_CLOSE"].ToString();
                    }
                    if (ht.ContainsKey("ICON_LEAF"))
                    {
                        c.IconLeaf = ht["ICON_LEAF"].ToString();
                    }
                    if (ht.ContainsKey("INDEX_UNIQUE"))
                    {
                        c.IndexUnique = Int32.Parse(ht["INDEX_UNIQUE"].ToString());
                    }
                    if (ht.ContainsKey("SERVICE"))
                    {
                        c.Service = Int32.Parse(ht["SERVICE"].ToString());
                    }
                    if (ht.ContainsKey("DSP_CLASS_NAME"))
                    {
                        c.DisplayName = ht["DSP_CLASS_NAME"].ToString();
                    }
                    if (ht.ContainsKey("DSP_CLASS_NAME2"))
                    {
                        c.DisplayName2 = ht["DSP_CLASS_NAME2"].ToString();
                    }
                    if (ht.ContainsKey("DSP_CLASS_NAME3"))
                    {
                        c.DisplayName3 = ht["DSP_CLASS_NAME3"].ToString();
                    }
                    if (ht.ContainsKey("REAL_TABLE_NAME"))
                    {
                        c.RealTableName = ht["REAL_TABLE_NAME"].ToString();
                    }
                    try
                    {
                        // Icons from goIcons replace the icon names read from the table. The key
                        // is a prefix plus the class name: CLSO for open, CLSC for closed and CLSL
                        // for leaf. Only the entry under size key 1 is used, and any exception
                        // here is swallowed, keeping the icons set so far.
                        string classSvgName = GetClassSvgName("CLSO" + c.Name, goIcons);
                        if (!string.IsNullOrEmpty(classSvgName))
                        {
                            c.IconOpen = classSvgName;
                        }

                        classSvgName = GetClassSvgName("CLSC" + c.Name, goIcons);
                        if (!string.IsNullOrEmpty(classSvgName))
                        {
                            c.IconClose = classSvgName;
                        }

                        classSvgName = GetClassSvgName("CLSL" + c.Name, goIcons);
                        if (!string.IsNullOrEmpty(classSvgName))
                        {
                            c.IconLeaf = classSvgName;
                        }
                    }
                    catch
                    {
                        // Error occurred reading svg icon name
                    }
                    // A language item with text under "BasicClass" plus the class id replaces the
                    // DisplayName read from DSP_CLASS_NAME; DisplayName2 and DisplayName3 stay as
                    // read.
                    LanguageItem lng = lngData.GetLanguageItem(9, "BasicClass" + c.Id.ToString());
#pragma warning disable CS8073
                    if (lng != null && lng.HasText())
                    {
                        c.DisplayName = lng.GetText();
                    }
#pragma warning restore CS8073

                    if (classScriptsLookup.ContainsKey(c.Id))
                    {
                        Dictionary<string, string> classScripts = classScriptsLookup[c.Id];
                        // Only the event names listed here map onto ClassScripts properties; any
                        // other EVENT value collected above is not transferred.
                        ClassScripts scripts = new ClassScripts();

                        if (classScripts.ContainsKey("AfterCheckIn"))
                            scripts.AfterCheckIn = classScripts["AfterCheckIn"];
                        if (classScripts.ContainsKey("AfterCheckOut"))
                            scripts.AfterCheckOut = classScripts["AfterCheckOut"];
                        if (classScripts.ContainsKey("AfterCreate"))
                            scripts.AfterCreate = classScripts["AfterCreate"];
                        if (classScripts.ContainsKey("AfterDelete"))
                            scripts.AfterDelete = classScripts["AfterDelete"];
                        if (classScripts.ContainsKey("AfterUpdate"))
                            scripts.AfterUpdate = classScripts["AfterUpdate"];
                        if (classScripts.ContainsKey("BeforeCheckIn"))
                            scripts.BeforeCheckIn = classScripts["BeforeCheckIn"];
                        if (classScripts.ContainsKey("BeforeCheckOut"))
                            scripts.BeforeCheckOut = classScripts["BeforeCheckOut"];
                        if (classScripts.ContainsKey("BeforeCreate"))
                            scripts.BeforeCreate = classScripts["BeforeCreate"];
                        if (classScripts.ContainsKey("BeforeDelete"))
                            scripts.BeforeDelete = classScripts["BeforeDelete"];
                        if (classScripts.ContainsKey("BeforeUpdate"))
                            scripts.BeforeUpdate = classScripts["BeforeUpdate"];
                        if (classScripts.ContainsKey("OnAddAsCopy"))
                            scripts.OnAddAsCopy = classScripts["OnAddAsCopy"];
                        if (classScripts.ContainsKey("OnCreate"))
                            scripts.OnCreate = classScripts["OnCreate"];
                        if (classScripts.ContainsKey("OnSetFileInformation"))
                            scripts.OnSetFileInformation = classScripts["OnSetFileInformation"];
                        if (classScripts.ContainsKey("OnUpdate"))
                            scripts.OnUpdate = classScripts["OnUpdate"];

                        c.Scripts = scripts;
                    }

                    // Every hierarchy row is checked against each class. A row whose
                    // SUPER_CLASS_ID is the class itself only adds children, when the class is the
                    // parent. A row for the class's superclass can add a child and also set the
                    // parent: for class 20 with SuperClassId 3, the row (3, PAR 20, SON 21) gives
                    // 20 the child 21, and class 21, also under 3, gets HierarchyParentClassId 20.
                    for (int classHierarchyIdx = 0; classHierarchyIdx < classHierarchy.Count; classHierarchyIdx++)
                    {
                        Hashtable htHierarchy = (Hashtable)classHierarchy[classHierarchyIdx];
                        if (htHierarchy != null && htHierarchy.ContainsKey("SUPER_CLASS_ID") && htHierarchy.ContainsKey("PAR_CLASS_ID") && htHierarchy.ContainsKey("SON_CLASS_ID"))
                        {
                            int superClassId = Int32.Parse(htHierarchy["SUPER_CLASS_ID"].ToString());

                            if (c.Id == superClassId)
                            {
                                // This is a hierarchy of the super class
                                int parentClassId = Int32.Parse(htHierarchy["PAR_CLASS_ID"].ToString());
                                if (c.Id == parentClassId)
                                {
                                    c.HierarchyChildClassIds.Add(Int32.Parse(htHierarchy["SON_CLASS_ID"].ToString()));
                                }
                            }
                            else if (c.SuperClassId == superClassId)
                            {
                                // This is a hierarchy of the superclass_Id of the class
                                int parentClassId = Int32.Parse(htHierarchy["PAR_CLASS_ID"].ToString());
                                int childClassId = Int32.Parse(htHierarchy["SON_CLASS_ID"].ToString());
                                if (c.Id == parentClassId)
                                {
                                    c.HierarchyChildClassIds.Add(childClassId);
                                }
                                if (c.Id == childClassId)
                                {
                                    c.HierarchyParentClassId = parentClassId;
                                }
                            }
                        }
                    }

                    // Add link combinations to the class
                    if (parentLinkCombinations.ContainsKey(c.Id))
                    {
                        c.LinkCombinations.AddRange(parentLinkCombinations[c.Id]);
                    }
                    if (childLinkCombinations.ContainsKey(c.Id))
                    {
                        c.LinkCombinations.AddRange(childLinkCombinations[c.Id]);
                    }

                    // Also check superclass link combinations
                    if (parentLinkCombinations.ContainsKey(c.SuperClassId))
                    {
                        // A class also receives the combinations of its direct superclass,
                        // appended after its own.
                        c.LinkCombinations.AddRange(parentLinkCombinations[c.SuperClassId]);
                    }
                    if (childLinkCombinations.ContainsKey(c.SuperClassId))
                    {
                        c.LinkCombinations.AddRange(childLinkCombinations[c.SuperClassId]);
                    }

                    // The class is added only after all its properties are set; columns are
                    // attached in the next loop.
                    classManager.AllClasses.Add(c);
                }
            }
            // The key index is built once and shared by every column language lookup below.
            Dictionary<string, List<LanguageItem>> lngKeyIndex = lngData.CreateKeyIndex();

            for (int i = 0; i < tdmClassDescription.Count; i++)
            {
                Hashtable ht = (Hashtable)tdmClassDescription[i];
                if (ht != null && ht.ContainsKey("CLASS_ID") && ht.ContainsKey("COL_NAME") && ht.ContainsKey("COL_TYPE"))
                {
                    int classId = Int32.Parse(ht["CLASS_ID"].ToString());
                    // Column rows for a class id that was not present in tdmClass are dropped.
                    Class targetClass = classManager.GetClass(classId);
                    if (targetClass != null)
                    {
                        ClassColumn cc = new ClassColumn();
                        cc.ClassId = classId;
                        if (ht.ContainsKey("COL_ORDER"))
                        {
                            cc.Order = Int32.Parse(ht["COL_ORDER"].ToString());
                        }
                        if (ht.ContainsKey("COL_NAME"))
                        {
                            cc.Name = ht["COL_NAME"]?.ToString();
                        }
                        if (ht.ContainsKey("COL_TYPE"))
                        {
                            cc.Type = Int32.Parse(ht["COL_TYPE"].ToString());
                        }
                        if (ht.ContainsKey("COL_SIZE"))
                        {
                            cc.Length = Int32.Parse(ht["COL_SIZE"].ToString());
                        }
                        if (ht.ContainsKey("COL_LANG"))
                        {
                            cc.Lang = Int32.Parse(ht["COL_LANG"].ToString());
                        }
                        if (ht.ContainsKey("COL_MANDATORY"))
                        {
                            cc.Mandatory = Int32.Parse(ht["COL_MANDATORY"].ToString());
                        }
                        if (ht.ContainsKey("INDEX_ORDER"))
                        {
                            cc.IndexOrder = Int32.Parse(ht["INDEX_ORDER"].ToString());
                        }
                        if (ht.ContainsKey("REF_CLASS_ID"))
                        {
                            cc.RefClassId = Int32.Parse(ht["REF_CLASS_ID"].ToString());
                        }
                        if (ht.ContainsKey("REF_TYPE"))
                        {
                            cc.RefType = Int32.Parse(ht["REF_TYPE"].ToString());
                        }
                        if (ht.ContainsKey("COL_DISPLAY"))
                        {
                            cc.DisplayName = ht["COL_DISPLAY"].ToString();
                        }
                        if (ht.ContainsKey("COL_DESCRIPTION"))
                        {
                            cc.Description = ht["COL_DESCRIPTION"].ToString();
                        }
                        if (ht.ContainsKey("COL_MASK"))
                        {
                            cc.Mask = ht["COL_MASK"].ToString();
                        }
                        if (ht.ContainsKey("DFLT_DISPLAY_ORDER"))
                        {
                            cc.DefaultDisplayOrder = Int32.Parse(ht["DFLT_DISPLAY_ORDER"].ToString());
                        }

                        // Settings are copied only when at least one flag is 1, so a {0, 0} entry
                        // leaves the ClassColumn defaults in place.
                        if (colSettingsLookup.ContainsKey(classId) && string.IsNullOrWhiteSpace(cc.Name) == false && colSettingsLookup[classId].ContainsKey(cc.Name))
                        {
                            List<int> valueList = colSettingsLookup[classId][cc.Name];
                            if (valueList.Count >= 2)
                            {
                                if (valueList[0] > 0 || valueList[1] > 0)
                                {
                                    cc.IsSystemField = valueList[0];
                                    cc.IsAvailableForSettings = valueList[1];
                                }
                            }
                        }

                        // A column that is not available on its own class becomes available when
                        // any direct child class has the same column name marked available, and
                        // the first such child wins. For example, a superclass column NAME with
                        // {0, 0} becomes available if child 10 has NAME at {0, 1}.
                        if (cc.IsAvailableForSettings == 0)
                        {
                            // Check child classes for availability
                            List<Class> childClasses = classManager.GetChildClasses(classId);
                            for (int childClassIdx = 0; childClassIdx < childClasses.Count; childClassIdx++)
                            {
                                if (colSettingsLookup.ContainsKey(childClasses[childClassIdx].Id) && string.IsNullOrWhiteSpace(cc.Name) == false && colSettingsLookup[childClasses[childClassIdx].Id].ContainsKey(cc.Name))
                                {
                                    List<int> valueList = colSettingsLookup[childClasses[childClassIdx].Id][cc.Name];
                                    if (valueList.Count >= 2 && valueList[1] > 0)
                                    {
                                        cc.IsAvailableForSettings = valueList[1];
                                        break;
                                    }
                                }
                            }
                        }


                        // cDescription is the same class as targetClass, looked up again by id.
                        Class cDescription = classManager.GetClass(classId);
                        // For a superclass, language items are gathered from every direct child
                        // under "COL" + child id + "." + column name, such as "COL10.NAME" and
                        // "COL11.NAME" for children 10 and 11. Only when none are found is the
                        // class's own key, such as "COL1.NAME", tried. Any other class uses only
                        // its own key.
                        if (cDescription != null && classManager.IsSuperClass(cDescription) == true)
                        {
                            lstSuperClasses = classManager.GetChildClasses(classId);
                            for (superClassIdx = 0; superClassIdx < lstSuperClasses.Count; superClassIdx++)
                            {
                                List<LanguageItem>? lstLngItems = lngKeyIndex.GetValueOrDefault("COL" + lstSuperClasses[superClassIdx].Id.ToString() + "." + cc.Name);
                                if (lstLngItems != null && lstLngItems.Count > 0)
                                {
                                    if (cc.LanguageItems == null)
                                        cc.LanguageItems = new List<LanguageItem>();
                                    cc.LanguageItems.AddRange(lstLngItems);
                                }
                            }
                            if (cc.LanguageItems == null)
                            {
                                List<LanguageItem>? lstLngItems = lngKeyIndex.GetValueOrDefault("COL" + cDescription.Id.ToString() + "." + cc.Name);
                                if (lstLngItems != null && lstLngItems.Count > 0)
                                {
                                    if (cc.LanguageItems == null)
                                        cc.LanguageItems = new List<LanguageItem>();
                                    cc.LanguageItems.AddRange(lstLngItems);
                                }
                            }
                        }
                        else
                        {
                            if (cDescription != null)
                            {
                                List<LanguageItem>? lstLngItems = lngKeyIndex.GetValueOrDefault("COL" + cDescription.Id.ToString() + "." + cc.Name);
                                if (lstLngItems != null && lstLngItems.Count > 0)
                                {
                                    if (cc.LanguageItems == null)
                                        cc.LanguageItems = new List<LanguageItem>();
                                    cc.LanguageItems.AddRange(lstLngItems);
                                }
                            }
                        }

                        // Columns are appended in description-row order.
                        targetClass.Columns.Add(cc);
                    }
                }
            }
            // Version becomes Constants.Version.Value, a dot, the LAST_UPDATE stamp as
            // yyyyMMddHHmm plus "_", and then SD_VERSION; with SD_VERSION 7 it ends in a
            // twelve-digit stamp followed by "_7". A LAST_UPDATE that is not a DateTime throws on
            // the cast, is caught, and leaves only SD_VERSION. Without version rows, Version stays
            // empty.
            if (goDbVersion.Count > 0)
            {
                string version = string.Empty;
                Hashtable htVersion = (Hashtable)goDbVersion[0];
                if (htVersion != null && htVersion.ContainsKey("LAST_UPDATE"))
                {
                    try
                    {
                        DateTime dLastUpdate = (DateTime)htVersion["LAST_UPDATE"];
                        version += dLastUpdate.ToString("yyyyMMddHHmm") + "_";
                    }
                    catch { }
                }
                if (htVersion != null && htVersion.ContainsKey("SD_VERSION"))
                {
                    version += htVersion["SD_VERSION"]?.ToString();
                }
                classManager.Version = Constants.Version.Value + "." + version;
            }
            return classManager;
        }
        /// <summary>
        /// Returns the file name stored under size key 1 for keyName, or null when the key or that
        /// size is missing; callers keep their existing icon when the result is null or empty.
        /// </summary>
        private static string GetClassSvgName(string keyName, Dictionary<string, Dictionary<int, string>> goIcons)
        {
            string svgFileName = null;
            if (goIcons.ContainsKey(keyName))
            {
                Dictionary<int, String> svgNameOfSize = goIcons[keyName];
                if (svgNameOfSize.ContainsKey(1))
                {
                    svgFileName = svgNameOfSize[1];
                }
            }
            return svgFileName;
        }
    }
}
