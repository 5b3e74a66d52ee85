/*
 * Resolves an LLM where tree into condition rows and groups. ResolveCondition recurses through
 * all/any groups; for each leaf it resolves scope and column, checks the operator and the shape of
 * the value, then passes each value to CreateLeaf, which encodes it and picks the typed comparison
 * value. Errors and warnings go into the caller's shared collections instead of being thrown, so
 * one pass reports every problem, and a null result only marks a failed subtree.
 */
using System.Text.Json;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;

namespace PririDex.Server.WebApi.Services.Llm
{
    public sealed partial class LlmQueryValidator
    {
        /// <summary>
        /// Resolves one where node: an "all"/"any" group (all wins when both are given, as in the
        /// aggregate checks) or a leaf. in/notIn expand to an OR group of eq rows / an AND group of
        /// ne rows; every row, expanded values included, counts toward <paramref name="expandedConditions"/>.
        /// Returns null when the node has errors.
        /// </summary>
        private LlmResolvedCondition ResolveCondition(LlmQueryConditionNode node,
                                                      string path,
                                                      int depth,
                                                      IReadOnlyDictionary<string, ScopeBinding> scopes,
                                                      ClassRightsResponse rights,
                                                      ICollection<LlmQueryError> errors,
                                                      ICollection<LlmQueryError> warnings,
                                                      ICollection<LlmResolvedLookupResolution> lookupResolutions,
                                                      ref int expandedConditions) {
            // Depth rises by one for each nested group, so a tree deeper than
            // MaximumConditionDepth stops here before any of its children are looked at.
            if (depth > MaximumConditionDepth) {
                Add(errors, "E100", path, "Query überschreitet ein Struktur-Limit.", $"Höchstens {MaximumConditionDepth} Verschachtelungsebenen.");
                return null;
            }
            // A node with neither all nor any is handled as a leaf below.
            List<LlmQueryConditionNode> group = node.All ?? node.Any;
            if (group != null) {
                string groupPath = path + (node.All != null ? "/all" : "/any");
                if (group.Count == 0) {
                    Add(errors, "E090", groupPath, "Bedingungsgruppe ist leer.", "Mindestens eine Bedingung angeben.");
                    return null;
                }
                List<LlmResolvedCondition> children = [];
                // Every child is resolved even after one fails, so the errors of all siblings are
                // collected in one pass.
                for (int index = 0; index < group.Count; index++) {
                    LlmResolvedCondition child = group[index] == null
                        ? null
                        : ResolveCondition(group[index], $"{groupPath}/{index}", depth + 1, scopes, rights, errors, warnings, lookupResolutions, ref expandedConditions);
                    if (group[index] == null) {
                        Add(errors, "E090", $"{groupPath}/{index}", "Bedingung ist kein gültiges JSON-Objekt.", null);
                    }
                    if (child != null) { children.Add(child); }
                }
                // A null or failed child leaves children shorter than group, and then the whole
                // group is rejected; CreateGroup gets isAny true only when all is absent.
                return children.Count == group.Count ? CreateGroup(node.All == null, children) : null;
            }

            string op = node.Op ?? string.Empty;
            if (!SupportedOperations.Contains(op, StringComparer.Ordinal)) {
                Add(errors, "E020", path + "/op", $"Operator '{op}' ist unbekannt.", string.Join(", ", SupportedOperations));
                return null;
            }
            (string alias, Class scope) = ResolveScope(node.Class, path + "/class", scopes, errors);
            if (scope == null) { return null; }
            LlmResolvedColumn column = ResolveColumn(alias, scope, node.Column ?? default, path + "/column", path, null, rights, errors);
            // A failed scope, column or operator check ends the leaf here, with its error already
            // recorded.
            if (column == null || !ValidateOperator(op, column.Column, path, errors)) { return null; }

            bool listOperation = op is "in" or "notIn";
            bool emptyOperation = op is "isEmpty" or "isNotEmpty";
            bool hasValue = node.Value is { ValueKind: not JsonValueKind.Null };
            // Example: for in/notIn, a single value or an absent or empty values list fails. For
            // other operators, any values list fails, and hasValue must differ from
            // emptyOperation, so eq with value 5 passes (true vs false) while isEmpty with a value
            // or eq without one fails. A JSON null value counts as no value.
            if (listOperation ? hasValue || node.Values is not { Count: > 0 } : node.Values != null || hasValue == emptyOperation) {
                Add(errors, "E021", path, $"Wert für '{column.Column.Name}' hat kein gültiges Format.",
                    "in/notIn brauchen values, isEmpty/isNotEmpty keinen Wert, alle anderen Operatoren genau einen value.");
                return null;
            }
            bool caseSensitive = node.CaseSensitive ?? false;
            if (emptyOperation) {
                // Empty tests carry no value: they become one row with code 0 for isEmpty or 1 for
                // isNotEmpty and an empty encoded value.
                expandedConditions++;
                return CreateRow(column, op == "isEmpty" ? 0 : 1, string.Empty, caseSensitive);
            }
            if (!listOperation) {
                expandedConditions++;
                // node.Value is non-null here because the shape check required exactly one value
                // for these operators.
                return CreateLeaf(column, node.Value.Value, op, GetLegacyOperator(op, false), path + "/value", caseSensitive, rights, errors, warnings, lookupResolutions);
            }
            List<LlmResolvedCondition> rows = [];
            // Each list entry is encoded as an eq comparison but stored with the legacy code for
            // the list operator; in with three values adds three to expandedConditions and yields
            // an any group of three rows, while notIn yields an all group.
            for (int index = 0; index < node.Values.Count; index++) {
                expandedConditions++;
                LlmResolvedCondition row = CreateLeaf(column, node.Values[index], "eq", GetLegacyOperator(op, true), $"{path}/values/{index}", caseSensitive, rights, errors, warnings, lookupResolutions);
                if (row != null) { rows.Add(row); }
            }
            return rows.Count == node.Values.Count ? CreateGroup(op == "in", rows) : null;
        }

        private LlmResolvedCondition CreateLeaf(LlmResolvedColumn column,
                                                JsonElement value,
                                                string op,
                                                int legacyOperator,
                                                string path,
                                                bool caseSensitive,
                                                ClassRightsResponse rights,
                                                ICollection<LlmQueryError> errors,
                                                ICollection<LlmQueryError> warnings,
                                                ICollection<LlmResolvedLookupResolution> lookupResolutions) {
            // Counting before encoding lets CreateLeaf tell whether this value added a lookup
            // resolution.
            int lookups = lookupResolutions.Count;
            string encoded = EncodeValue(value, column.Column, op, path, rights, errors, warnings, lookupResolutions);
            if (encoded == null) { return null; }
            // A lookup value is compared by its ID, which the lookup resolution just recorded.
            object typedValue = lookupResolutions.Count > lookups ? lookupResolutions.Last().Id : GetTypedValue(value, column.Column);
            return CreateRow(column, legacyOperator, encoded, caseSensitive, typedValue);
        }

        /// <summary>
        /// A group row has no column, operator 0 and an empty value; only its children and IsAny
        /// matter.
        /// </summary>
        private static LlmResolvedCondition CreateGroup(bool isAny, IReadOnlyList<LlmResolvedCondition> children) =>
            new(IsGroup: true, IsAny: isAny, Children: children, Column: null, Operator: 0, EncodedValue: string.Empty, CaseSensitive: false);
    }
}
