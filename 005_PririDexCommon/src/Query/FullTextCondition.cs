/*
 * Recursive full-text search node: a word, an optional connector, and child conditions that nest
 * into a tree.
 */
using System.Collections.Generic;

namespace PririDex.Common.Query
{
    public class FullTextCondition
    {
        public string? Word { get; set; }

        public FullTextConditionConnector? Connector { get; set; }

        public List<FullTextCondition>? Conditions { get; set; }
    }
}
