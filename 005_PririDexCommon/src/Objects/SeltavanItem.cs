/*
 * Holds one record as string-keyed field values and works out its identity from the OBJECT_ID and
 * CLASS_ID fields. When DialogClass is set and the class behind LINKED_CLASS_ID has that name, the
 * linked ids replace the record's own ids. Equality and hashing are built on those derived ids.
 * Member reads on a dynamic reference are bound to key lookups through a nested meta-object.
 */
using PririDex.Common.Objects.Seltavan;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Dynamic;

namespace PririDex.Common.Objects {
    public class SeltavanItem : Dictionary<string, object>, IDynamicMetaObjectProvider {
        /// <summary>
        /// Resolves LINKED_CLASS_ID to a Class whose Name is compared with DialogClass; when it is
        /// null, the linked ids never apply.
        /// </summary>
        ClassManager _cm;
        public SeltavanItem(ClassManager cm) {
            _cm = cm;
        }
        /// <summary>
        /// When null or empty, both id getters return only the record's own OBJECT_ID and CLASS_ID.
        /// </summary>
        public string DialogClass { get; set; }

        public SeltavanItem(ClassManager cm, IDictionary<string, object> dictionary)
            : base(dictionary) {
            _cm = cm;

        }
        private void AvoidNullValues() {
            List<string> keys = new List<string>(this.Keys);
            for (int i = 0; i < keys.Count; i++) {
                if (this[keys[i]] == null) {
                    this[keys[i]] = string.Empty;
                }
            }
        }

        /// <summary>
        /// Returns -1 when OBJECT_ID is absent. For example, with DialogClass "Order",
        /// LINKED_CLASS_ID 7 resolving to a class named "Order" and LINKED_OBJECT_ID 42, it returns
        /// 42 instead of OBJECT_ID.
        /// </summary>
        public int GetObjectId() {
            int result = -1;
            if (this.ContainsKey("OBJECT_ID")) {
                // OBJECT_ID must hold integer text, because this conversion sits outside the try
                // block.
                result = Convert.ToInt32(this["OBJECT_ID"].ToString());
            }
            if (!string.IsNullOrEmpty(this.DialogClass)) {
                if (this.ContainsKey("LINKED_OBJECT_ID")) {
                    if (this["LINKED_OBJECT_ID"] != null) {
                        // Any conversion or lookup failure is swallowed, which keeps the OBJECT_ID
                        // result.
                        try {
                            int classId = Convert.ToInt32(this["LINKED_CLASS_ID"].ToString());
                            if (_cm != null) {
                                Class cls = _cm.GetClass(classId);
                                if (cls != null) {
                                    if (cls.Name == this.DialogClass) {
                                        result = Convert.ToInt32(this["LINKED_OBJECT_ID"].ToString());
                                    }
                                }
                            }
                        }
                        catch {

                        }
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Uses the same class-name match as GetObjectId, so both getters switch to the linked ids
        /// together. Returns -1 when CLASS_ID is absent.
        /// </summary>
        public int GetClassId() {
            int result = -1;
            if (this.ContainsKey("CLASS_ID")) {
                result = Convert.ToInt32(this["CLASS_ID"].ToString());
            }
            if (!string.IsNullOrEmpty(this.DialogClass)) {
                if (this.ContainsKey("LINKED_CLASS_ID")) {
                    if (this["LINKED_CLASS_ID"] != null) {
                        try {
                            int classId = Convert.ToInt32(this["LINKED_CLASS_ID"].ToString());
                            if(_cm != null) {
                                Class cls = _cm.GetClass(classId);
                                if (cls != null) {
                                    if (cls.Name == this.DialogClass) {
                                        result = classId;
                                    }
                                }
                            }
                        } catch {

                        }
                    }
                }
            }
            return result;
        }
        public override bool Equals(object obj) {
            if (obj is SeltavanItem other) {
                // The id comparison is used only when both items carry both keys.
                if (other.ContainsKey("OBJECT_ID")
                    && other.ContainsKey("CLASS_ID")
                    && this.ContainsKey("OBJECT_ID")
                    && this.ContainsKey("CLASS_ID")) {
                    return other.GetClassId() == this.GetClassId() &&
                        other.GetObjectId() == this.GetObjectId() &&
                        this.EqualsLinkedObject(other);
                } else {
                    // Otherwise the key/value pairs are compared in enumeration order, using each
                    // value's own Equals.
                    return this.SequenceEqual(other);
                }
            }
            return false;
 
        }

        /// <summary>
        /// Returns true when either item lacks a linked key, so linked data decides equality only
        /// when both sides have it.
        /// </summary>
        private bool EqualsLinkedObject(SeltavanItem other) {
            if (!other.ContainsKey("LINKED_OBJECT_ID")
                || !other.ContainsKey("LINKED_CLASS_ID")
                || !ContainsKey("LINKED_OBJECT_ID")
                || !ContainsKey("LINKED_CLASS_ID")) {
                return true;
            }

            return this.HasSameValue(other, "CLASS_ID")
                && this.HasSameValue(other, "OBJECT_ID")
                && this.HasSameValue(other, "LINKED_CLASS_ID")
                && this.HasSameValue(other, "LINKED_OBJECT_ID")
                && this.HasSameValue(other, "LINK_CLASS_ID")
                && this.HasSameValue(other, "LINK_OBJECT_ID");
        }

        /// <summary>
        /// A key missing on either side counts as a match. Values are compared as text, so the int
        /// 5 and the string "5" match, and a null value compares as an empty string.
        /// </summary>
        private bool HasSameValue(SeltavanItem other, string key) {
            if (!this.TryGetValue(key, out object? leftValue)
                || !other.TryGetValue(key, out object? rightValue)) {
                return true;
            }

            string leftText = leftValue?.ToString() ?? string.Empty;
            string rightText = rightValue?.ToString() ?? string.Empty;
            return string.Equals(leftText, rightText, StringComparison.Ordinal);
        }

        public override int GetHashCode() {
            // For class 3 and object 10, this hashes the string "3,10".
            string combined = this.GetClassId().ToString() + "," + this.GetObjectId().ToString();
            return combined.GetHashCode(StringComparison.OrdinalIgnoreCase);
        }

        DynamicMetaObject IDynamicMetaObjectProvider.GetMetaObject(Expression parameter) {
            return new SeltavanItemMetaObject(parameter, this);
        }
        /// <summary>
        /// Returns null for a missing key, so a dynamic read of an absent field gives null and does
        /// not throw.
        /// </summary>
        private object GetDynamicValue(string memberName) {
            if (!TryGetValue(memberName, out object? value)) {
                return null;
            }

            return value;
        }

        private sealed class SeltavanItemMetaObject : DynamicMetaObject {
            public SeltavanItemMetaObject(Expression expression, SeltavanItem value)
                : base(expression, BindingRestrictions.Empty, value) {
            }

            /// <summary>
            /// Binds member reads to a key lookup on this item; the type restriction re-binds when
            /// the target is not a SeltavanItem.
            /// </summary>
            public override DynamicMetaObject BindGetMember(GetMemberBinder binder) {
                // Compiles a call that passes the member name as the key, so item.Foo reads
                // this["Foo"].
                MethodCallExpression call = Expression.Call(
                    Expression.Convert(this.Expression, typeof(SeltavanItem)),
                    nameof(SeltavanItem.GetDynamicValue),
                    null,
                    Expression.Constant(binder.Name));
                BindingRestrictions restrictions = BindingRestrictions.GetTypeRestriction(
                    this.Expression,
                    typeof(SeltavanItem));
                return new DynamicMetaObject(call, restrictions);
            }
        }
    }
}
