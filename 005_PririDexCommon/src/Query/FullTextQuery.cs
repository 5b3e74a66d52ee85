/*
 * Full-text search request: a list of condition trees plus an optional class id, a content-search
 * flag and a hit table name.
 */
using System.Collections.Generic;

namespace PririDex.Common.Query
{
    public class FullTextQuery
    {
        public List<FullTextCondition>? Conditions { get; set; }

        public int? ClassId { get; set; }

        public bool? SearchDocumentContent { get; set; }

        public string? HitTable { get; set; }
    }
}
