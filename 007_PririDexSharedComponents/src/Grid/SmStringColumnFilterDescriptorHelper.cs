using System;
using System.Collections.Generic;
using System.Linq;
using Telerik.DataSource;
using PririDex.Common.FilterAndGroups;
using FilterOperator = Telerik.DataSource.FilterOperator;

namespace PririDex.SharedComponents.Grid;

/// <summary>
///     Pure descriptor logic for the column filter's empty-value entry
///     ("(Leer)"). Cleanly separates A) expanding the entry into its fixed
///     <c>IsNull</c> + <c>IsEmpty</c> inner filter pair and B) recomputing — from
///     an existing filter chain — what the list must show as checked and what
///     operator the UI keeps.
/// </summary>
internal static class SmStringColumnFilterDescriptorHelper {
    /// <summary>
    ///     The empty entry's ListBox label.
    /// </summary>
    internal const string EmptyDisplayValue = "(Leer)";

    /// <summary>
    ///     Appends the <c>IsNull</c> + <c>IsEmpty</c> pair (negated: <c>IsNotNull</c>
    ///     + <c>IsNotEmpty</c>) for the column's string member to
    ///     <paramref name="target"/>, in that order. <paramref name="target"/> must
    ///     already run <see cref="FilterCompositionLogicalOperator.Or"/> for a pair,
    ///     or <see cref="FilterCompositionLogicalOperator.And"/> for its negation.
    /// </summary>
    internal static void AddEmptyFilters(
        CompositeFilterDescriptor target,
        string member,
        Type memberType,
        bool negated) {
        // Null-or-empty needs Or; its negation, not-null and not-empty, needs And.
        var expected = negated
            ? FilterCompositionLogicalOperator.And
            : FilterCompositionLogicalOperator.Or;
        // A mismatched composition throws before anything is appended, so target stays unchanged.
        if (target.LogicalOperator != expected) {
            throw new ArgumentException(
                $"The empty filter pair requires {expected} composition.",
                nameof(target));
        }

        // IsNull goes first. Value stays null because neither operator takes an operand.
        target.FilterDescriptors.Add(new FilterDescriptor {
            Member = member,
            MemberType = memberType,
            Operator = negated ? FilterOperator.IsNotNull : FilterOperator.IsNull,
            Value = null
        });
        target.FilterDescriptors.Add(new FilterDescriptor {
            Member = member,
            MemberType = memberType,
            Operator = negated ? FilterOperator.IsNotEmpty : FilterOperator.IsEmpty,
            Value = null
        });
    }

    /// <summary>
    ///     Recomputes the per-value check state from an existing filter chain:
    ///     each <c>IsEqualTo</c> member filter marks the concrete item with the same
    ///     value, and the first <c>IsNull</c>/<c>IsEmpty</c> member filter marks the
    ///     empty entry. Every result is an <c>IsEqualTo</c> filter on the string
    ///     member <c>"Display"</c>.
    /// </summary>
    internal static IReadOnlyList<FilterDescriptor> ReconstructSelection(
        IEnumerable<IFilterDescriptor> filters) {
        var result = new List<FilterDescriptor>();
        // This flag collapses the IsNull/IsEmpty pair into one "(Leer)" entry, e.g. [IsNull,
        // IsEmpty, IsEqualTo "A"] gives ["(Leer)", "A"].
        var emptyMarked = false;
        foreach (var filter in filters) {
            // Nested composites are skipped; only top-level member filters count.
            if (filter is not FilterDescriptor member) {
                continue;
            }

            string checkValue;
            // The negated IsNotNull/IsNotEmpty pair never marks the empty entry.
            if (member.Operator == FilterOperator.IsNull
                || member.Operator == FilterOperator.IsEmpty) {
                if (emptyMarked) {
                    continue;
                }
                checkValue = EmptyDisplayValue;
                emptyMarked = true;
            } else if (member.Operator == FilterOperator.IsEqualTo) {
                // An IsEqualTo with a null value checks an item whose value is an empty string,
                // not the empty entry.
                checkValue = member.Value?.ToString() ?? string.Empty;
            } else {
                continue;
            }

            result.Add(new FilterDescriptor {
                Member = "Display",
                MemberType = typeof(string),
                Operator = FilterOperator.IsEqualTo,
                Value = checkValue
            });
        }
        return result;
    }

    /// <summary>
    ///     Decides which <see cref="FilterOperator"/> is active. A chain of several
    ///     filters whose further entries are value-less filters with the first
    ///     one's operator keeps that operator when it is <c>IsEqualTo</c>,
    ///     <c>IsNotEqualTo</c>, <c>StartsWith</c>, <c>EndsWith</c>, <c>Contains</c>,
    ///     <c>DoesNotContain</c>, <c>IsNull</c> or <c>IsNotNull</c>; a single filter
    ///     keeps it when it is <c>StartsWith</c>, <c>EndsWith</c>,
    ///     <c>DoesNotContain</c>, <c>IsNull</c> or <c>IsNotNull</c>. In every other
    ///     case the remembered <paramref name="rememberedOperator"/> stays
    ///     authoritative.
    /// </summary>
    internal static FilterOperator ResolveActiveOperator(
        CompositeFilterDescriptor? ownFilter,
        FilterOperator rememberedOperator) {
        // A null or empty chain, or one starting with a composite, falls back to the remembered
        // operator.
        if (ownFilter is not { FilterDescriptors: { Count: >= 1 } descriptors }
            || descriptors[0] is not FilterDescriptor first) {
            return rememberedOperator;
        }

        bool ownUiChain;
        // Every further entry must be value-less and share the first operator. The empty pair
        // fails this because IsEmpty differs from IsNull.
        if (descriptors.Count > 1
            && descriptors.Skip(1).All(d => d is FilterDescriptor other
                && other.Value is null && other.Operator == first.Operator)) {
            ownUiChain = first.Operator
                is FilterOperator.IsEqualTo or FilterOperator.IsNotEqualTo
                or FilterOperator.StartsWith or FilterOperator.EndsWith
                or FilterOperator.Contains or FilterOperator.DoesNotContain
                or FilterOperator.IsNull or FilterOperator.IsNotNull;
        } else {
            // Several mismatching filters also land here and keep the remembered operator. So does
            // a lone IsEqualTo, IsNotEqualTo or Contains.
            ownUiChain = descriptors.Count == 1
                && first.Operator is FilterOperator.StartsWith or FilterOperator.EndsWith
                    or FilterOperator.DoesNotContain or FilterOperator.IsNull
                    or FilterOperator.IsNotNull;
        }
        return ownUiChain ? first.Operator : rememberedOperator;
    }
}
