/*
 * Answers schema discovery requests in one of two modes: a paged, searchable list of classes, or a
 * detailed description of up to 20 requested class ids. Both modes check the request first and
 * throw LlmDiscoveryException with 400 when it is invalid. They then read the caller's live
 * rights, and a missing result becomes a 403. Every class, column, relation and hierarchy child is
 * then kept only if it passes IsDiscoverableClass or IsDisplayableColumn and the caller has select
 * rights on it. List mode reports only a column count per class, while detail mode adds sorted
 * columns, small inline lookup lists, link combinations and hierarchy children.
 */
using PririDex.Common;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;

namespace PririDex.Server.WebApi.Services.Llm;

public sealed class LlmSchemaService : ILlmSchemaService
{
    /// <summary>
    /// Page size used when Take is omitted; a larger Take is clamped to MaximumTake, so Take 500
    /// yields at most 200 entries.
    /// </summary>
    public const int DefaultTake = 50;
    public const int MaximumTake = 200;
    public const int MaximumDetailClasses = 20;
    /// <summary>
    /// Lookup classes with more items than this get no inline values: 50 items are mapped and 51
    /// give null.
    /// </summary>
    public const int MaximumInlineLookupItems = 50;

    /// <summary>
    /// Only classes whose Service equals one of these two values pass IsDiscoverableClass.
    /// </summary>
    private const int CustomService = 0;
    private const int CalmelorService = 32;

    private readonly ClassManager _classManager;
    private readonly ILlmClassRightsProvider _rightsProvider;
    /// <summary>
    /// Read only by GetInlineLookupValues; the constructor without lookup classes passes an empty
    /// dictionary, so every inline lookup is null there.
    /// </summary>
    private readonly IReadOnlyDictionary<int, LookupClass> _lookupClasses;

    public LlmSchemaService(StaticSeltavanResourcesService resources, ILlmClassRightsProvider rightsProvider)
        : this(resources.ClassManager, resources.LookupClasses, rightsProvider)
    {
    }

    internal LlmSchemaService(ClassManager classManager, ILlmClassRightsProvider rightsProvider)
        : this(classManager, new Dictionary<int, LookupClass>(), rightsProvider)
    {
    }

    internal LlmSchemaService(
        ClassManager classManager,
        IReadOnlyDictionary<int, LookupClass> lookupClasses,
        ILlmClassRightsProvider rightsProvider)
    {
        _classManager = classManager;
        _lookupClasses = lookupClasses;
        _rightsProvider = rightsProvider;
    }

    /// <summary>
    /// The mode depends only on whether ClassIds is null, so an empty array goes to detail mode,
    /// where it is rejected.
    /// </summary>
    public LlmDescribeSchemaResponse Describe(LlmDescribeSchemaRequest request, string token)
    {
        return request.ClassIds is null
            ? DescribeList(request, token)
            : DescribeDetail(request, token);
    }

    public LlmDescribeSchemaResponse DescribeList(LlmDescribeSchemaRequest request, string token)
    {
        if (request.ClassIds is not null)
        {
            throw new LlmDiscoveryException(400, "VALIDATION_ERROR", "ClassIds dürfen im Listenmodus nicht angegeben werden.");
        }

        // A null Take becomes 50, and zero or a negative value is rejected. A negative Skip is
        // treated as 0.
        var take = request.Take ?? DefaultTake;
        if (take <= 0)
        {
            throw new LlmDiscoveryException(400, "VALIDATION_ERROR", "Take muss größer als 0 sein.");
        }

        var skip = Math.Max(0, request.Skip ?? 0);
        var effectiveTake = Math.Min(take, MaximumTake);
        // Rights are read only after validation, so a malformed request fails with 400 even when
        // rights cannot be loaded.
        var rights = GetRequiredRights(token);
        // A whitespace-only search trims to empty, and MatchesSearch then accepts every class.
        var search = request.Search?.Trim() ?? string.Empty;

        // The whole filtered set is materialised and described before paging, so the total counts
        // every match. Ordering by display name, then name, then id gives paging a stable order.
        var ordered = _classManager.AllClasses
            .Where(IsDiscoverableClass)
            .Where(item => ClassRightsAuthorization.HasSelectRight(rights, item.Id))
            .Where(item => MatchesSearch(item, search))
            .OrderBy(GetDisplayName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.Id)
            .Select(item => ToDescription(item, rights))
            .ToArray();

        // HasMore example: with 130 matches, skip 100 and take 50, the page holds 30 and 100 + 30
        // < 130 is false; with skip 0 it holds 50 and 50 < 130 is true.
        var page = ordered.Skip(skip).Take(effectiveTake).ToArray();
        return new LlmDescribeSchemaResponse(
            page,
            ordered.Length,
            skip + page.Length < ordered.Length);
    }

    internal LlmDescribeSchemaResponse DescribeDetail(LlmDescribeSchemaRequest request, string token)
    {
        var requestedIds = request.ClassIds ?? Array.Empty<int>();
        // The limit counts raw entries, duplicates included, so 21 ids are rejected even if fewer
        // are distinct.
        if (requestedIds.Length == 0 || requestedIds.Length > MaximumDetailClasses)
        {
            throw new LlmDiscoveryException(400, "VALIDATION_ERROR", $"ClassIds muss zwischen 1 und {MaximumDetailClasses} Einträge enthalten.");
        }

        // In detail mode, any explicit Skip or Take value, even 0, is an error.
        if (!string.IsNullOrWhiteSpace(request.Search) || request.Skip.HasValue || request.Take.HasValue)
        {
            throw new LlmDiscoveryException(400, "VALIDATION_ERROR", "Search, Skip und Take dürfen im Detailmodus nicht angegeben werden.");
        }

        var rights = GetRequiredRights(token);
        var uniqueIds = new HashSet<int>();
        // HashSet.Add returns false for repeats, so the first occurrence of each id is kept. Ids
        // that are unknown, not discoverable or lack select rights are silently dropped: [7, 7, 9]
        // with 9 unknown yields one entry.
        var details = requestedIds
            .Where(uniqueIds.Add)
            .Select(_classManager.GetClass)
            .Where(item => item is not null && IsDiscoverableClass(item) && ClassRightsAuthorization.HasSelectRight(rights, item.Id))
            .Select(item => ToDetailDescription(item!, rights))
            .ToArray();

        // The total equals the number of returned entries, and HasMore is always false in detail
        // mode.
        return new LlmDescribeSchemaResponse(details, details.Length, false);
    }

    /// <summary>
    /// A class qualifies only with a positive id, a non-blank name, Type 1, 2 or 5, and one of the
    /// two allowed Service values.
    /// </summary>
    internal static bool IsDiscoverableClass(Class item)
    {
        var isRootClass = item.Type == 1 || item.Type == 2 || item.Type == 5;
        var hasAllowedService = item.Service == CustomService || item.Service == CalmelorService;
        return item.Id > 0
            && !string.IsNullOrWhiteSpace(item.Name)
            && isRootClass
            && hasAllowedService;
    }

    /// <summary>
    /// The search is a case-insensitive substring test against the name and the three display
    /// names; a null name never matches.
    /// </summary>
    private static bool MatchesSearch(Class item, string search)
    {
        if (search.Length == 0)
        {
            return true;
        }

        return Contains(item.Name, search)
            || Contains(item.DisplayName, search)
            || Contains(item.DisplayName2, search)
            || Contains(item.DisplayName3, search);
    }

    private static bool Contains(string? value, string search)
    {
        return value?.Contains(search, StringComparison.OrdinalIgnoreCase) == true;
    }

    private static string GetDisplayName(Class item)
    {
        return string.IsNullOrWhiteSpace(item.DisplayName) ? item.Name : item.DisplayName;
    }

    /// <summary>
    /// The count uses the same column filter as detail mode, so it equals the number of columns a
    /// detail request returns.
    /// </summary>
    private LlmSchemaClassDescription ToDescription(Class item, ClassRightsResponse rights)
    {
        var childCount = GetDiscoverableColumns(item, rights).Count();
        return new LlmSchemaClassDescription(
            item.Id,
            item.Name,
            GetDisplayName(item),
            item.SuperClassId,
            item.HierarchyParentClassId,
            childCount);
    }

    private LlmSchemaClassDescription ToDetailDescription(Class item, ClassRightsResponse rights)
    {
        // Columns are ordered by DefaultDisplayOrder, then Order, then name.
        var columns = GetDiscoverableColumns(item, rights)
            .OrderBy(metadata => metadata.Column.DefaultDisplayOrder)
            .ThenBy(metadata => metadata.Column.Order)
            .ThenBy(metadata => metadata.Column.Name, StringComparer.OrdinalIgnoreCase)
            .Select(metadata => ToColumnDescription(metadata.Column, metadata.Owner, rights))
            .ToArray();
        // Only the parent and child classes must be discoverable and selectable, while the link
        // class only has to exist. Combinations with the same link, parent and child ids collapse
        // to the first one.
        var relations = item.LinkCombinations
            .Select(combination => ToLinkDescription(combination, rights))
            .Where(description => description is not null)
            .Select(description => description!)
            .DistinctBy(description => (
                description.LinkClassId,
                description.ParentClassId,
                description.ChildClassId))
            .OrderBy(description => description.ParentClassName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(description => description.ChildClassName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(description => description.LinkClassName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Repeated child ids are reduced to one. Children that are missing, not discoverable or
        // lack select rights are left out.
        var hierarchyChildren = item.HierarchyChildClassIds
            .Distinct()
            .Select(_classManager.GetClass)
            .Where(child => child is not null
                && IsDiscoverableClass(child)
                && ClassRightsAuthorization.HasSelectRight(rights, child.Id))
            .Select(child => new LlmSchemaClassReference(child!.Id, child.Name, GetDisplayName(child)))
            .OrderBy(child => child.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(child => child.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(child => child.ClassId)
            .ToArray();

        return new LlmSchemaClassDescription(
            item.Id,
            item.Name,
            GetDisplayName(item),
            item.SuperClassId,
            item.HierarchyParentClassId,
            columns.Length,
            columns,
            relations,
            hierarchyChildren);
    }

    private IEnumerable<(Class Owner, ClassColumn Column)> GetDiscoverableColumns(Class item, ClassRightsResponse rights)
    {
        // Duplicate names are removed with a case-sensitive ordinal comparison before the rights
        // check. If the first column with a name belongs to a class without select rights, that
        // name is dropped even when a later column with the same name would pass.
        return LlmColumnMetadataResolver.Enumerate(_classManager, item)
            .DistinctBy(metadata => metadata.Column.Name, StringComparer.Ordinal)
            .Where(metadata => ClassRightsAuthorization.HasSelectRight(rights, metadata.OwningClass.Id))
            .Where(metadata => IsDisplayableColumn(metadata.Column));
    }

    private static bool IsDisplayableColumn(ClassColumn column)
    {
        var type = column.GetColumnType();
        // A column must be available for settings (value 1), be named and have a known type other
        // than Password, FTS or Footer.
        return column.IsAvailableForSettings == 1
            && !string.IsNullOrWhiteSpace(column.Name)
            && type is not null
            && type != AttributeType.Password
            && type != AttributeType.FTS
            && type != AttributeType.Footer;
    }

    private LlmSchemaColumnDescription ToColumnDescription(ClassColumn column, Class owner, ClassRightsResponse rights)
    {
        // The type cannot be null here, because only columns that passed IsDisplayableColumn reach
        // this method.
        var type = column.GetColumnType()!.Value;
        var inlineLookup = type == AttributeType.Lookup
            ? GetInlineLookupValues(column.RefClassId, rights)
            : null;

        return new LlmSchemaColumnDescription(
            column.Name,
            column.GetDisplayName(owner),
            type.ToString(),
            column.Length,
            column.Mandatory > 0,
            column.RefClassId,
            column.RefType,
            inlineLookup);
    }

    private IReadOnlyList<LlmLookupValue>? GetInlineLookupValues(int lookupClassId, ClassRightsResponse rights)
    {
        // Null is returned for a non-positive id, a class without select rights, an unknown lookup
        // class, null items, or more than 50 items.
        if (lookupClassId <= 0
            || !ClassRightsAuthorization.HasSelectRight(rights, lookupClassId)
            || !_lookupClasses.TryGetValue(lookupClassId, out var lookupClass)
            || lookupClass.Items is null
            || lookupClass.Items.Count > MaximumInlineLookupItems)
        {
            return null;
        }

        return LlmLookupValueMapper.Map(lookupClass.Items);
    }

    private LlmSchemaLinkCombinationDescription? ToLinkDescription(LinkCombination combination, ClassRightsResponse rights)
    {
        var linkClass = _classManager.GetClass(combination.LinkClassId);
        var parentClass = _classManager.GetClass(combination.ParentClassId);
        var childClass = _classManager.GetClass(combination.ChildClassId);
        if (linkClass is null
            || parentClass is null
            || childClass is null
            || !IsDiscoverableClass(parentClass)
            || !IsDiscoverableClass(childClass)
            || !ClassRightsAuthorization.HasSelectRight(rights, parentClass.Id)
            || !ClassRightsAuthorization.HasSelectRight(rights, childClass.Id))
        {
            return null;
        }

        return new LlmSchemaLinkCombinationDescription(
            linkClass.Id,
            linkClass.Name,
            parentClass.Id,
            parentClass.Name,
            childClass.Id,
            childClass.Name);
    }

    private ClassRightsResponse GetRequiredRights(string token)
    {
        // A null rights result becomes a 403 with code RIGHTS_UNAVAILABLE, so neither mode runs
        // without rights.
        return _rightsProvider.GetLiveRights(token)
               ?? throw new LlmDiscoveryException(
                   403,
                   "RIGHTS_UNAVAILABLE",
                   "Die Klassenrechte konnten nicht gelesen werden.");
    }
}
