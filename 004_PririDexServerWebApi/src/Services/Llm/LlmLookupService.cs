/*
 * Returns the lookup-table values for one column of a class, checking the caller's live class
 * rights at each step. GetValues resolves the class, loads the rights through the token, and
 * requires that the class is discoverable and selectable. It then resolves the column and requires
 * that the column's owning class is selectable and that the column is a lookup-table reference.
 * Finally it checks rights on the referenced lookup class and reads that class's items from a
 * preloaded dictionary. Every failure throws an LlmDiscoveryException with a status and a code,
 * and a missing class and a forbidden one produce the same 404.
 */
using PririDex.Common.Enum;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;

namespace PririDex.Server.WebApi.Services.Llm;

public sealed class LlmLookupService : ILlmLookupService
{
    private readonly ClassManager _classManager;
    /// <summary>
    /// Preloaded lookup classes keyed by class id, read with the column's RefClassId.
    /// </summary>
    private readonly IReadOnlyDictionary<int, LookupClass> _lookupClasses;
    private readonly ILlmClassRightsProvider _rightsProvider;

    /// <summary>
    /// Takes the class manager and the lookup classes from the shared resources service and passes
    /// them to the internal constructor.
    /// </summary>
    public LlmLookupService(
        StaticSeltavanResourcesService resources,
        ILlmClassRightsProvider rightsProvider)
        : this(resources.ClassManager, resources.LookupClasses, rightsProvider)
    {
    }

    internal LlmLookupService(
        ClassManager classManager,
        IReadOnlyDictionary<int, LookupClass> lookupClasses,
        ILlmClassRightsProvider rightsProvider)
    {
        _classManager = classManager;
        _lookupClasses = lookupClasses;
        _rightsProvider = rightsProvider;
    }

    public LlmLookupResult GetValues(LlmGetLookupValuesRequest request, string token)
    {
        // An unknown class fails here with the 404, before any rights are read.
        var selectedClass = LlmClassSelectorResolver.Resolve(_classManager, request.Class)
            ?? throw ClassNotFoundOrForbidden();
        // If the live rights can't be read, the call fails with 403 RIGHTS_UNAVAILABLE instead of
        // continuing without rights.
        var rights = _rightsProvider.GetLiveRights(token)
            ?? throw new LlmDiscoveryException(StatusCodes.Status403Forbidden, "RIGHTS_UNAVAILABLE", "Die Klassenrechte konnten nicht gelesen werden.");
        if (!LlmSchemaService.IsDiscoverableClass(selectedClass) || !ClassRightsAuthorization.HasSelectRight(rights, selectedClass.Id))
            throw ClassNotFoundOrForbidden();

        // A null column becomes an empty string. The trimmed name is also the one shown in the
        // error message.
        var columnName = request.Column?.Trim() ?? string.Empty;
        var column = LlmColumnMetadataResolver.Resolve(_classManager, selectedClass, columnName);
        // Rights are checked on the column's owning class as well as on the selected class. The
        // attribute type, the column type and the reference type must all say lookup, and a column
        // that fails any one check gets the same 400.
        if (column is null
            || !ClassRightsAuthorization.HasSelectRight(rights, column.Value.OwningClass.Id)
            || column.Value.Column.GetColumnType() != AttributeType.Lookup
            || column.Value.Column.Type != (int)SSColumnType.Reference
            || column.Value.Column.RefType != (int)SSRefType.LookupTable)
        {
            throw InvalidLookupColumn(selectedClass, columnName, rights);
        }

        var lookupColumn = column.Value.Column;
        // Reading the values also needs select rights on the lookup table's own class.
        if (!ClassRightsAuthorization.HasSelectRight(rights, lookupColumn.RefClassId))
            throw new LlmDiscoveryException(StatusCodes.Status404NotFound, "LOOKUP_NOT_FOUND_OR_FORBIDDEN", "Die Lookup-Tabelle wurde nicht gefunden oder darf nicht gelesen werden.");

        // A missing dictionary entry or null Items gives a 404. An empty, non-null item list
        // passes and returns an empty result.
        if (!_lookupClasses.TryGetValue(lookupColumn.RefClassId, out var lookupClass) || lookupClass.Items is null)
            throw new LlmDiscoveryException(StatusCodes.Status404NotFound, "LOOKUP_NOT_FOUND", "Für die Spalte sind keine Lookup-Werte vorhanden.");

        return new LlmLookupResult(selectedClass.Id, LlmLookupValueMapper.Map(lookupClass.Items));
    }

    /// <summary>
    /// Lists the lookup-capable columns the caller may select, using the same rights and type
    /// checks as GetValues. It drops blank names, removes duplicates ignoring case (keeping the
    /// first one seen) and sorts the rest. For example, the names Status, status and Art become
    /// "Art, Status", and when no name is left the text reads "keine".
    /// </summary>
    private LlmDiscoveryException InvalidLookupColumn(Class selectedClass, string columnName, ClassRightsResponse rights)
    {
        var validNames = LlmColumnMetadataResolver.Enumerate(_classManager, selectedClass)
            .Where(item => ClassRightsAuthorization.HasSelectRight(rights, item.OwningClass.Id))
            .Where(item => item.Column.Type == (int)SSColumnType.Reference && item.Column.RefType == (int)SSRefType.LookupTable && item.Column.GetColumnType() == AttributeType.Lookup)
            .Select(item => item.Column.Name!)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var valid = validNames.Length == 0 ? "keine" : string.Join(", ", validNames);
        return new LlmDiscoveryException(StatusCodes.Status400BadRequest, "COLUMN_NOT_LOOKUP", $"Spalte '{columnName}' ist keine Lookup-Spalte. Lookup-fähige Spalten: {valid}.");
    }

    private static LlmDiscoveryException ClassNotFoundOrForbidden()
    {
        return new LlmDiscoveryException(StatusCodes.Status404NotFound, "CLASS_NOT_FOUND_OR_FORBIDDEN", "Die Klasse wurde nicht gefunden oder darf nicht gelesen werden.");
    }
}
