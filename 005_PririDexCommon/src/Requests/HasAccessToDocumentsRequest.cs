using System.Collections.Generic;

using PririDex.Common.IO;

namespace PririDex.Common.Requests
{
    /// <summary>
    /// Request asking whether the caller may access the listed root items; inherits common API
    /// request fields from SeltavanApiRequest.
    /// </summary>
    public class HasAccessToDocumentsRequest : SeltavanApiRequest
    {
        public List<SeltavanIoItem>? RootItems { get; set; }
        public string? JobId { get; set; }
        public string? RootKey { get; set; }
        /// <summary>
        /// Outer key groups per-file values; both the inner map and its values may be null, so
        /// readers must check each level.
        /// </summary>
        public Dictionary<string, Dictionary<string, object?>?>? FileValues { get; set; }
    }
}
