/*
 * Builds the query and grid column list for a trash view of a class that has a direct superclass.
 * Build walks the class chain through the class manager, picks the direct superclass as the owner
 * of the recycle-date column, and collects the named columns of that superclass and the leaf. It
 * then chooses and orders the visible columns and appends the recycle-date column last. The query
 * itself is a compact XML string with the superclass as the primary result class.
 */
using System.Globalization;
using System.Xml.Linq;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;

namespace PririDex.SharedComponents.Application;

/// <summary>
/// Pairs the XML query text with the grid columns; the column Index values match the list
/// positions.
/// </summary>
public sealed record TrashViewQueryDefinition(string QueryXml, List<GridViewColumn> ViewSettings);

public sealed class TrashViewQueryBuilder
{
    public const string RecycleDateColumnName = "GO_REC_DATE";
    public const string RecycleDateDisplayName = "Gelöscht am";
    const string SourceClassIndex = "Source";
    readonly ClassManager _classManager;

    public TrashViewQueryBuilder(ClassManager classManager)
    {
        ArgumentNullException.ThrowIfNull(classManager);
        _classManager = classManager;
    }

    public TrashViewQueryDefinition Build(Class leafClass)
    {
        ArgumentNullException.ThrowIfNull(leafClass);
        var hierarchy = GetRootToLeaf(leafClass);
        // Throws when the leaf's SuperClassId does not match a class in the walked chain, for
        // example when it is zero.
        var recycleDateOwner = ResolveRecycleDateOwner(hierarchy, leafClass);
        // Order matters: index 0 is written as ISPRIMARY="TRUE", so the superclass is the primary
        // class and the leaf is secondary.
        var resultClasses = new[] {recycleDateOwner, leafClass};
        var available = GetAvailableColumns(resultClasses);

        // Columns with a positive IndexOrder define the view; ties are broken by Order, then by
        // ordinal name.
        var ordered = available
            .Where(item => item.Column.IndexOrder > 0)
            .OrderBy(item => item.Column.IndexOrder)
            .ThenBy(item => item.Column.Order)
            .ThenBy(item => item.Column.Name, StringComparer.Ordinal)
            .AsEnumerable();

        // With no indexed columns, the first three columns by DefaultDisplayOrder are used; values
        // of -32767 or lower are excluded.
        if (!ordered.Any())
        {
            ordered = available
                .Where(item => item.Column.DefaultDisplayOrder > short.MinValue + 1)
                .OrderBy(item => item.Column.DefaultDisplayOrder)
                .ThenBy(item => item.Column.Order)
                .ThenBy(item => item.Column.Name, StringComparer.Ordinal)
                .Take(3);
        }

        // The recycle-date column is filtered out before Select numbers the rest, so indices stay
        // contiguous from 0 and it appears only once, at the end.
        var viewColumns = ordered
            .Where(item => !string.Equals(item.Column.Name, RecycleDateColumnName, StringComparison.OrdinalIgnoreCase))
            .Select((item, index) => CreateViewColumn(item.Owner, item.Column, index))
            .ToList();

        // With two other columns it gets Index 2.
        viewColumns.Add(CreateRecycleDateColumn(recycleDateOwner, viewColumns.Count));

        var bom = new XElement("root",
            new XElement("ResultClasses",
                resultClasses.Select((item, index) => new XElement("CLASS",
                    new XAttribute("ISPRIMARY", index == 0 ? "TRUE" : "FALSE"),
                    new XAttribute("CLASS_ID", item.Id.ToString(CultureInfo.InvariantCulture))))),
            new XElement("JoinedClassesInResult",
                resultClasses.Select(item => new XElement("CLASS", new XAttribute("CLASS_ID", item.Id.ToString(CultureInfo.InvariantCulture))))),
            new XElement("ClassIndices",
                new XElement("ClassIndex", new XAttribute("INDEX", SourceClassIndex), new XAttribute("ID", leafClass.Id.ToString(CultureInfo.InvariantCulture)))),
            new XElement("Properties",
                new XElement("SelectDistinct", "False"),
                new XElement("PrimaryClassKey", SourceClassIndex)));

        return new TrashViewQueryDefinition(bom.ToString(SaveOptions.DisableFormatting), viewColumns);
    }

    IReadOnlyList<Class> GetRootToLeaf(Class leafClass)
    {
        var classes = new List<Class>();
        var ids = new HashSet<int>();
        // The walk stops at a SuperClassId of 0 or less, or when the manager returns null for the
        // id.
        for (Class? current = leafClass; current is not null; current = current.SuperClassId > 0 ? _classManager.GetClass(current.SuperClassId) : null)
        {
            // A repeated id means the chain loops back on itself, which would otherwise never end.
            if (!ids.Add(current.Id))
                throw new InvalidOperationException($"Class hierarchy cycle at {current.Id}.");
            classes.Add(current);
        }
        // The walk collects leaf first; the list is reversed so the root comes first.
        classes.Reverse();
        return classes;
    }

    static List<(Class Owner, ClassColumn Column)> GetAvailableColumns(IReadOnlyList<Class> hierarchy)
    {
        var columns = new Dictionary<string, (Class Owner, ClassColumn Column)>(StringComparer.OrdinalIgnoreCase);
        foreach (var owner in hierarchy)
        foreach (var column in owner.Columns)
        {
            if (string.IsNullOrWhiteSpace(column.Name))
                continue;
            // Names are compared case-insensitively and the later class overwrites the earlier, so
            // a leaf column replaces a superclass column with the same name.
            columns[column.Name] = (owner, column);
        }
        return columns.Values.ToList();
    }

    static Class ResolveRecycleDateOwner(IReadOnlyList<Class> hierarchy, Class leafClass)
    {
        var parent = hierarchy.FirstOrDefault(item => item.Id == leafClass.SuperClassId);
        if (parent is not null)
            return parent;
        throw new InvalidOperationException($"The direct superclass for {leafClass.Id} is not available in the class hierarchy.");
    }

    static GridViewColumn CreateViewColumn(Class owner, ClassColumn column, int index)
        => new()
        {
            Index = index,
            ClassId = owner.Id,
            ClassKey = owner.Name,
            ColName = column.Name,
            Display = column.GetDisplayName(owner),
            ColumnType = column.GetInternalColumnType(),
            DateTimeFormat = string.Empty,
        };

    static GridViewColumn CreateRecycleDateColumn(Class owner, int index)
        => new()
        {
            Index = index,
            ClassId = owner.Id,
            ClassKey = owner.Name,
            ColName = RecycleDateColumnName,
            Display = RecycleDateDisplayName,
            ColumnType = typeof(DateTime),
            DateTimeFormat = string.Empty,
        };
}
