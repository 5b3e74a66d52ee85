/*
 * Carries a request about objects of one class: a token, the class id and name, mode, script and
 * action text, plus key and value field lists.
 */
using System;
using System.Collections.Generic;

namespace PririDex.Common.Objects
{
    public class HandleObject
    {
        public string Token { get; set; }
        public int ClassId { get; set; }
        public string ClassName { get; set; }
        public string Mode { get; set; }
        public string Script { get; set; }
        public string DokAction { get; set; }
        /// <summary>
        /// Keys and Values start as empty arrays, so enumerating them needs no null check unless a
        /// caller sets null.
        /// </summary>
        public IEnumerable<SeltavanObjectValue> Keys { get; set; } = Array.Empty<SeltavanObjectValue>();
        public IEnumerable<SeltavanObjectValue> Values { get; set; } = Array.Empty<SeltavanObjectValue>();
    }
}
