using PririDex.Common.Requests;
using PririDex.Infrastructure.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using Telerik.DataSource;

namespace PririDex.Server.WebApi.Communication;

/// <summary>
/// Accumulates <c>GRP_COUNT</c>/<c>GRP_VALUE</c> rows into telerik groups, optionally merging rows that share a
/// displayed value, together with the rows' validated per-column sums.
/// </summary>
internal sealed class GroupRowCollector
{
    private readonly string _member;
    private readonly bool _hasSubgroups;
    private readonly bool _mergeDuplicates;
    /// <summary>
    /// Parallel to Groups: entry i holds the sums of Groups[i], possibly null.
    /// </summary>
    private readonly List<Dictionary<string, double>?> _sums = [];
    /// <summary>
    /// Maps a group's typed displayed value to its index in Groups; filled only when merging is on.
    /// </summary>
    private readonly Dictionary<(string ValueType, string? Value), int> _positions = [];

    public GroupRowCollector(string member, bool hasSubgroups, bool mergeDuplicates)
    {
        _member = member;
        _hasSubgroups = hasSubgroups;
        _mergeDuplicates = mergeDuplicates;
        Groups = [];
    }

    /// <summary>The accumulated groups, in query order; duplicates are merged when merging is enabled.</summary>
    internal List<AggregateFunctionsGroup> Groups { get; }

    /// <summary>Adds one <c>GRP_COUNT</c>/<c>GRP_VALUE</c> row with its <c>GRP_SUM_*</c> cells.</summary>
    internal void Add(IReadOnlyDictionary<string, object?> row)
    {
        // Rows lacking either group cell are skipped without adding a group or a sums entry,
        // keeping both lists aligned.
        if (!row.ContainsKey("GRP_COUNT")
            || !row.ContainsKey("GRP_VALUE"))
        {
            return;
        }

        var group = new AggregateFunctionsGroup
        {
            Key = row["GRP_VALUE"],
            HasSubgroups = _hasSubgroups,
            ItemCount = int.Parse(row["GRP_COUNT"]!.ToString()!),
            Member = _member,
        };

        var sums = FooterSum.ReadGroupSums(row);

        if (_mergeDuplicates)
        {
            var entry = LocateGridGroupPathValue.Create(_member, group.Key);
            var position = (entry.ValueType, entry.Value);

            // A repeated value folds its count and sums into the first group with that value, so
            // Groups keeps first-seen order.
            if (_positions.TryGetValue(position, out var index))
            {
                var existing = Groups[index];
                existing.ItemCount += group.ItemCount;
                _sums[index] = AddSums(_sums[index], sums);
                return;
            }

            _positions[position] = Groups.Count;
        }

        Groups.Add(group);
        _sums.Add(sums);
    }

    /// <summary>
    /// The per-group validated sums, one wire column list per collected group in the same order
    /// <see cref="Groups"/> holds; <c>null</c> when no group carried a sum.
    /// </summary>
    internal List<List<FetchDataSumColumn>>? ToWireGroupSums()
    {
        // A null result, rather than a list of nulls, tells the client there are no group sums at
        // all.
        if (!_sums.Any(sums => sums is not null))
        {
            return null;
        }

        return _sums.Select(sums => sums is null ? null : FooterSum.ToWire(sums)).ToList();
    }

    /// <summary>The grand total of every group's sums.</summary>
    internal List<FetchDataSumColumn>? ToWireGrandTotal()
    {
        Dictionary<string, double>? total = null;

        foreach (var sums in _sums)
        {
            total = AddSums(total, sums);
        }

        return total is null ? null : FooterSum.ToWire(total);
    }

    /// <summary>
    /// Returns the target unchanged when there is nothing to add, so an all-null list totals to
    /// null; for example {A:2} plus {A:3,B:1} gives {A:5,B:1}.
    /// </summary>
    private static Dictionary<string, double>? AddSums(
        Dictionary<string, double>? target, Dictionary<string, double>? addition)
    {
        if (addition is null)
        {
            return target;
        }

        target ??= new Dictionary<string, double>(StringComparer.Ordinal);

        foreach (var sum in addition)
        {
            target[sum.Key] = target.GetValueOrDefault(sum.Key) + sum.Value;
        }

        return target;
    }
}
