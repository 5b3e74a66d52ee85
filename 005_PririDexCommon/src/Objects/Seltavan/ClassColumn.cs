/*
 * Describes one column of a class: name, type codes, reference type, mask, language items and
 * per-class overrides. Most override lookups take a class id, then fall back to an entry under -1
 * and then to a default; number formats have no -1 fallback. Two mapping methods turn the numeric
 * Type and RefType codes into a CLR type for stored values and into an AttributeType. Both test
 * cases in order and return null for combinations they don't list.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;
using Microsoft.CSharp.RuntimeBinder;
using PririDex.Common.Enum;
using PririDex.Common.Infrastructure;
using PririDex.Common.Objects.Language;

namespace PririDex.Common.Objects.Seltavan
{
    public class ClassColumn
    {
        public int ClassId { get; set; } = -1;
        public string Name { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public int Order { get; set; }
        public int IndexOrder { get; set; } = -1;
        public int Type { get; set; }
        public int Length { get; set; }
        public string Description { get; set; } = string.Empty;
        public int Lang { get; set; }
        public string Mask { get; set; } = String.Empty;
        public int Mandatory { get; set; }
        /// <summary>
        /// Starts as DisplayOrder.NotSet rather than 0.
        /// </summary>
        public int DefaultDisplayOrder { get; set; } = (int)DisplayOrder.NotSet;
        public int RefClassId { get; set; }
        public int RefType { get; set; }
        public int IsSystemField { get; set; }
        public int IsAvailableForSettings { get; set; }
        /// <summary>
        /// No initializer, so it can be null; GetDisplayName(Class) checks for that before reading
        /// it.
        /// </summary>
        public List<LanguageItem> LanguageItems { get; set; }

        // Per-class properties (multiple classes can have this column)
        public Dictionary<int, bool> HasRefControlIdByClass { get; set; } = new Dictionary<int, bool>();
        /// <summary>
        /// Keyed by class id; HasRefControlId, HasLabelControl and GetDisplayName(int) treat key -1
        /// as the entry for any class without its own.
        /// </summary>
        public Dictionary<int, bool> HasLabelByClass { get; set; } = new Dictionary<int, bool>();
        public Dictionary<int, string> DisplayNameByClass { get; set; } = new Dictionary<int, string>();
        public Dictionary<int, string> NumberFormatByClass { get; set; } = new Dictionary<int, string>();

        #region Public methods

        public string GetNumberFormat(int classId)
        {
            // Exact class id only, with no -1 fallback; a missing entry gives an empty string.
            if (NumberFormatByClass.TryGetValue(classId, out string result))
                return result;
            return string.Empty;
        }

        public bool HasRefControlId(int classId)
        {
            bool hasRefControlId = false;
            // A class's own entry wins even when false: with {-1: true, 7: false}, class 7 gives
            // false and class 8 gives true. With no entries at all the result is false.
            if (HasRefControlIdByClass.TryGetValue(classId, out bool hasRefControlIdClassId))
            {
                hasRefControlId = hasRefControlIdClassId;
            }
            else
            {
                if (HasRefControlIdByClass.TryGetValue(-1, out bool hasRefControlIdValue))
                    hasRefControlId = hasRefControlIdValue;
            }
            return hasRefControlId;
        }

        public bool HasLabelControl(int classId)
        {
            bool hasLabel = false;
            // Same precedence as HasRefControlId: the class's own entry first, then -1, then
            // false.
            if (HasLabelByClass.TryGetValue(classId, out bool hasLabelClassId))
            {
                hasLabel = hasLabelClassId;
            }
            else
            {
                if (HasLabelByClass.TryGetValue(-1, out bool hasLabelValue))
                    hasLabel = hasLabelValue;
            }
            return hasLabel;
        }

        public string GetDisplayName(int classId)
        {
            // Falls back to the plain DisplayName property; unlike the Class overload,
            // LanguageItems are not consulted here.
            string displayName = DisplayName;
            if (DisplayNameByClass.TryGetValue(classId, out string displayNameClass))
            {
                displayName = displayNameClass;
            }
            else
            {
                if (DisplayNameByClass.TryGetValue(-1, out string displayNameValue))
                    displayName = displayNameValue;
            }
            return displayName;
        }

        /// <summary>
        /// Display Name is now deprecated.
        /// But you can have columns that have custom display names. Those are in LangItems inside 
        /// this column.
        /// </summary>
        public string GetDisplayName(Class c)
        {
            // DisplayName comes back unchanged when there are no language items or no class is
            // given.
            string displayName = DisplayName;
            if ((LanguageItems != null) && (LanguageItems.Count > 0) && (c != null))
            {
                // The key an English item should match; class Id 12 and column NAME give
                // "COL12.NAME".
                string key = $"COL{c.Id}.{Name}";
                // A single item with LanguageId 9 is used as is, even if its caption is empty.
                if ((LanguageItems.Count == 1) && (LanguageItems[0].LanguageId == 9))
                {
                    displayName = LanguageItems[0].Caption;
                }
                else
                {
                    LanguageItem enLang = null;
                    // Among English items, the last one whose Key matches wins; if none matches,
                    // the first English item is kept. So [English key X, English key COL12.NAME]
                    // picks the second, and [English key X, English key Y] picks the first.
                    for (int i = 0; i < LanguageItems.Count; i++)
                    {
                        if (LanguageItems[i].LanguageId == (int)SSLanguageType.English)
                        {
                            if (LanguageItems[i].Key == key || enLang == null)
                            {
                                enLang = LanguageItems[i];
                            }
                        }
                    }

                    // An empty caption on the chosen item leaves DisplayName in place.
                    if (enLang != null && !string.IsNullOrEmpty(enLang.Caption))
                        displayName = enLang.Caption;
                }
            }

            return displayName;
        }

        public Type? GetInternalColumnType()
        {
            // Checks run top to bottom and the first match returns.
            if (Type == (int)SSColumnType.Character) return typeof(string);
            if (Type == (int)SSColumnType.Integer) return typeof(int);
            if (Type == (int)SSColumnType.IntegerLong) return typeof(long);
            if (Type == (int)SSColumnType.Double) return typeof(decimal);  // Needs to be of decimal type to match DOUBLE type in SAMTECIISAG table.
            if (Type == (int)SSColumnType.Memo) return typeof(string);
            if (Type == (int)SSColumnType.Date) return typeof(DateTime);
            // Reference columns are split by RefType: None maps to long, every other listed
            // RefType to int, and an unlisted RefType falls through to null.
            if (Type == (int)SSColumnType.Reference && RefType == (int)SSRefType.None) return typeof(long);
            if (Type == (int)SSColumnType.Reference && RefType == (int)SSRefType.LookupTable) return typeof(int);
            if (Type == (int)SSColumnType.Reference && RefType == (int)SSRefType.Class) return typeof(int);
            if (Type == (int)SSColumnType.Reference && RefType == (int)SSRefType.ClassAttribute) return typeof(int);
            if (Type == (int)SSColumnType.Reference && RefType == (int)SSRefType.ClassKey) return typeof(int);  //if code set modifies this, those fields cannot be edited!
            if (Type == (int)SSColumnType.Reference && RefType == (int)SSRefType.ClassInstance) return typeof(int);
            if (Type == (int)SSColumnType.Reference && RefType == (int)SSRefType.MultiLookupTable) return typeof(int);
            if (Type == (int)SSColumnType.Reference && RefType == (int)SSRefType.ItemKey) return typeof(int);
            if (Type == (int)SSColumnType.Reference && RefType == (int)SSRefType.Message) return typeof(int);
            if (Type == (int)SSColumnType.Reference && RefType == (int)SSRefType.Reflex) return typeof(int);
            if (Type == (int)SSColumnType.SSDate) return typeof(DateTime);
            if (Type == (int)SSColumnType.SSDateUntil) return typeof(DateTime);
            if (Type == (int)SSColumnType.SSTimeStamp) return typeof(DateTime);
            // Boolean values are held as int, and RelativeTime below as decimal like Double.
            if (Type == (int)SSColumnType.Boolean) return typeof(int);
            if (Type == (int)SSColumnType.RelativeTime) return typeof(decimal);
            if (Type == (int)SSColumnType.Url) return typeof(string);
            if (Type == (int)SSColumnType.Table) return typeof(string);
            // Ref2Link maps to int whatever its RefType; Vector has no case here, so it returns
            // null.
            if (Type == (int)SSColumnType.Ref2Link) return typeof(int);
            if (Type == (int)SSColumnType.Binary) return typeof(byte[]);
            return null;
        }

        public AttributeType? GetColumnType()
        {
            // Unlike GetInternalColumnType, this maps Vector and requires RefType Link for
            // Ref2Link, so a Ref2Link column with another RefType returns null here but int there.
            if (Type == (int)SSColumnType.Character) return AttributeType.Char;
            if (Type == (int)SSColumnType.Integer) return AttributeType.Integer;
            if (Type == (int)SSColumnType.IntegerLong) return AttributeType.LongInteger;
            if (Type == (int)SSColumnType.Double) return AttributeType.Double;
            if (Type == (int)SSColumnType.Memo) return AttributeType.Memo;
            if (Type == (int)SSColumnType.Date) return AttributeType.Date;
            // Among reference columns only LookupTable gets its own attribute type; every other
            // listed RefType, including None, becomes ReferenceToClass.
            if (Type == (int)SSColumnType.Reference && RefType == (int)SSRefType.None) return AttributeType.ReferenceToClass;
            if (Type == (int)SSColumnType.Reference && RefType == (int)SSRefType.LookupTable) return AttributeType.LookupTable;
            if (Type == (int)SSColumnType.Reference && RefType == (int)SSRefType.Class) return AttributeType.ReferenceToClass;
            if (Type == (int)SSColumnType.Reference && RefType == (int)SSRefType.ClassAttribute) return AttributeType.ReferenceToClass;
            if (Type == (int)SSColumnType.Reference && RefType == (int)SSRefType.ClassKey) return AttributeType.ReferenceToClass; //if code set modifies this, those fields cannot be edited!
            if (Type == (int)SSColumnType.Reference && RefType == (int)SSRefType.ClassInstance) return AttributeType.ReferenceToClass;
            if (Type == (int)SSColumnType.Reference && RefType == (int)SSRefType.MultiLookupTable) return AttributeType.ReferenceToClass;
            if (Type == (int)SSColumnType.Reference && RefType == (int)SSRefType.ItemKey) return AttributeType.ReferenceToClass;
            if (Type == (int)SSColumnType.Reference && RefType == (int)SSRefType.Message) return AttributeType.ReferenceToClass;
            if (Type == (int)SSColumnType.Reference && RefType == (int)SSRefType.Reflex) return AttributeType.ReferenceToClass;
            // These three date-like types map to distinct attribute types, though
            // GetInternalColumnType gives all of them DateTime.
            if (Type == (int)SSColumnType.SSDate) return AttributeType.EffectiveDateFrom;
            if (Type == (int)SSColumnType.SSDateUntil) return AttributeType.EffectiveDateUntil;
            if (Type == (int)SSColumnType.SSTimeStamp) return AttributeType.TimeStamp;
            if (Type == (int)SSColumnType.Boolean) return AttributeType.Boolean;
            if (Type == (int)SSColumnType.RelativeTime) return AttributeType.RelativeTime;
            if (Type == (int)SSColumnType.Url) return AttributeType.Url;
            if (Type == (int)SSColumnType.Table) return AttributeType.Table;
            if (Type == (int)SSColumnType.Ref2Link && RefType == (int)SSRefType.Link) return AttributeType.RefToLink;
            if (Type == (int)SSColumnType.Binary) return AttributeType.Binary;
            if (Type == (int)SSColumnType.Vector) return AttributeType.Vector;
            return null;
        }

        #endregion
    }
}
