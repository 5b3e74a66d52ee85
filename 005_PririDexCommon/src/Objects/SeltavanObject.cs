/*
 * Data shapes for objects stored as field values. An object holds values, a collection holds
 * objects, and each value names its field and class and carries a class id and an untyped value.
 */
using System;
using System.Collections.Generic;

namespace PririDex.Common.Objects
{
    public class SeltavanObject
    {
        /// <summary>
        /// Values and Objects start as empty arrays rather than null.
        /// </summary>
        public IEnumerable<SeltavanObjectValue> Values { get; set; } = Array.Empty<SeltavanObjectValue>();
    }
    public class SeltavanObjects
    {
        public IEnumerable<SeltavanObject> Objects { get; set; } = Array.Empty<SeltavanObject>();
    }

    public class SeltavanObjectValue
    {
        public string FieldName { get; set; }
        public string ClassName { get; set; }
        public int ClassId { get; set; }
        public object Value { get; set; }
    }
}
