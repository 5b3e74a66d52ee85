/*
 * Checks a Discovery query request against the class schema and the caller's live class rights,
 * and turns class, column, link and value selectors into resolved objects. Every step adds its
 * problems to a shared error list instead of stopping. A single LlmQueryValidationException
 * carrying all errors and warnings is thrown at the end. The source class is resolved first, then
 * links, and from both a scope dictionary is built that projection, conditions and sort look up by
 * alias, class name or ID. The aggregate entry points reuse the same helpers:
 * ValidateAggregateContext returns a context record that later column and condition resolution
 * calls take as input.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using PririDex.Common;
using PririDex.Common.Enum;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;

namespace PririDex.Server.WebApi.Services.Llm;

public sealed partial class LlmQueryValidator : ILlmQueryValidator {

    /// <summary>
    /// ValidateCollectionLimits reports E100 on the links list above this count; 20 links are
    /// accepted, 21 are not.
    /// </summary>
    public const int MaximumLinks = 20;
    public const int MaximumConditionDepth = 10;
    /// <summary>
    /// Compared against the counter ResolveCondition fills; 200 expanded conditions pass and 201
    /// raise E110.
    /// </summary>
    public const int MaximumExpandedConditions = 200;
    /// <summary>
    /// Key of the source scope, reserved against link aliases in ResolveLinks, and the scope
    /// ResolveScope falls back to when no class selector is given.
    /// </summary>
    public const string SourceAlias = "Source";

    /// <summary>
    /// In the shown code this list only feeds the E020 suggestion text for textual columns.
    /// </summary>
    private static readonly string[] SupportedOperations = [
        "eq", "ne", "le", "ge", "lt", "gt", "like", "notLike", "contains", "startsWith", "endsWith",
        "in", "notIn", "isEmpty", "isNotEmpty",
    ];

    /// <summary>
    /// Provides class lookup by ID and the full class list used for name matching, link candidates
    /// and superclass walks.
    /// </summary>
    private readonly ClassManager _classManager;
    /// <summary>
    /// Keyed by class ID; ResolveLookup reads it with a list column's RefClassId to find selectable
    /// lookup items.
    /// </summary>
    private readonly IReadOnlyDictionary<int, LookupClass> _lookupClasses;
    /// <summary>
    /// Asked once per Validate or ValidateAggregateContext call for the rights of the given token.
    /// </summary>
    private readonly ILlmClassRightsProvider _rightsProvider;
    /// <summary>
    /// Supplies DefaultRows, MaximumRows, MaximumProjectedColumns and MaximumSortFields; the other
    /// limits are constants on this class.
    /// </summary>
    private readonly LlmQueryLimits _limits;

    /// <summary>
    /// Pulls the class manager and lookup classes from the shared resources and reads the limits
    /// from configuration.
    /// </summary>
    public LlmQueryValidator(StaticSeltavanResourcesService resources,
                             ILlmClassRightsProvider rightsProvider,
                             IConfiguration configuration)
        : this(resources.ClassManager, resources.LookupClasses, rightsProvider, new LlmQueryLimits(configuration)) { }

    /// <summary>
    /// Takes the dependencies directly and stores them without checks.
    /// </summary>
    internal LlmQueryValidator(ClassManager classManager,
                               IReadOnlyDictionary<int, LookupClass> lookupClasses,
                               ILlmClassRightsProvider rightsProvider,
                               LlmQueryLimits limits) {
        _classManager = classManager;
        _lookupClasses = lookupClasses;
        _rightsProvider = rightsProvider;
        _limits = limits;
    }

    /// <summary>
    /// Validates one Discovery v1 query for the calling principal and resolves internal identifiers.
    /// </summary>
    public LlmValidatedQuery Validate(LlmQueryRequest query,
                                      string token) {
        // A null rights response ends validation at once with 403, before any field is examined,
        // so no error list is produced for that case.
        ClassRightsResponse rights = _rightsProvider.GetLiveRights(token)
            ?? throw new LlmDiscoveryException(StatusCodes.Status403Forbidden, "RIGHTS_UNAVAILABLE", "Klassenrechte konnten nicht sicher ermittelt werden.");

        // errors decides whether the query is rejected; warnings and lookupResolutions are handed
        // back with a successful result and warnings also go into the exception.
        List<LlmQueryError> errors = [];
        List<LlmQueryError> warnings = [];
        List<LlmResolvedLookupResolution> lookupResolutions = [];
        // Only version 1 is accepted, but checking continues so that other errors are reported in
        // the same response.
        if (query.DslVersion != 1) {
            Add(errors, "E092", "/dslVersion", $"dslVersion '{query.DslVersion}' wird nicht unterstützt.", "1");
        }

        // A missing limit takes the configured default. If MaximumRows were 500, a limit of 0
        // gives the suggestion 1 and a limit of 900 gives the suggestion 500.
        int rows = query.Limit ?? _limits.DefaultRows;
        if (rows < 1 || rows > _limits.MaximumRows) {
            Add(errors, "E080", "/limit", $"Limit muss zwischen 1 und {_limits.MaximumRows} liegen.", Math.Clamp(rows, 1, _limits.MaximumRows).ToString(CultureInfo.InvariantCulture));
        }
        // Only the list sizes are checked here; the entries themselves are resolved below.
        ValidateCollectionLimits(query, errors);

        // Returns null after adding E001, E002 or E003, and every later step that needs the source
        // checks for that null.
        Class sourceClass = ResolveClass(query.Class,
                                                 "/class",
                                                 rights,
                                                 errors);
        // Links, projection, filter and sort all need the source class, so they are skipped when
        // it fails to resolve rather than producing follow-on errors.
        IReadOnlyList<LlmResolvedLink> links = sourceClass == null
            ? []
            : ResolveLinks(query.Links ?? [], sourceClass, rights, errors);
        // Scopes are built even from a null source so later lookups report E040 instead of
        // failing.
        Dictionary<string, ScopeBinding> scopes = CreateScopes(sourceClass, links);
        // Projection runs after the scopes exist because each column selector names a scope by
        // alias, class name or ID.
        IReadOnlyList<LlmResolvedColumn> columns = sourceClass == null
            ? []
            : ResolveProjection(query.Columns, links, scopes, rights, errors);
        // Object links do not depend on the source class, so they are resolved and reported even
        // when the source fails.
        IReadOnlyList<LlmResolvedObjectLink> objectLinks = ResolveObjectLinks(query.LinkedToObject, rights, errors);
        // Passed by ref so nested condition resolution can add to one running total.
        int expandedConditions = 0;
        LlmResolvedCondition where = sourceClass == null || query.Where == null
            ? null
            : ResolveCondition(query.Where, "/where", 1, scopes, rights, errors, warnings, lookupResolutions, ref expandedConditions);
        // The limit is checked on the count after list values are expanded, so one "in" with many
        // values counts once per value; ResolveCondition must keep incrementing through ref.
        if (expandedConditions > MaximumExpandedConditions) {
            Add(errors, "E110", "/where", "Query enthält zu viele Bedingungen.", $"Höchstens {MaximumExpandedConditions} Bedingungen nach Listenauflösung.");
        }
        // Sort comes after projection because each sort entry must match a column already in
        // columns.
        IReadOnlyList<LlmResolvedSort> sort = sourceClass == null
            ? []
            : ResolveSort(query.Sort, scopes, rights, columns, errors);
        (string recordState, bool onlyNewestVersion, bool onlyValid) = ResolveRecordState(query, errors);

        // All checks run before throwing so the caller gets every error at once; the null source
        // check also covers a missing class that added no error.
        if (errors.Count > 0 || sourceClass == null) {
            // Warnings travel with the exception so they are not lost when the query is rejected.
            throw new LlmQueryValidationException(errors, warnings);
        }

        // rows is the requested or default value; when it is outside the range this point is not
        // reached because E080 was added.
        return new LlmValidatedQuery(sourceClass,
                                     columns,
                                     links,
                                     where,
                                     objectLinks,
                                     sort,
                                     rows,
                                     query.Distinct,
                                     onlyNewestVersion,
                                     onlyValid,
                                     warnings,
                                     lookupResolutions,
                                     recordState);
    }

    /// <summary>
    /// Repeats the source, link, object link, where and record state steps of Validate, but without
    /// row limit, projection, sort or collection limits. It returns the scopes and rights so later
    /// column and condition calls can resolve against them without asking for rights again.
    /// </summary>
    internal LlmAggregateResolutionContext ValidateAggregateContext(LlmAggregateRequest request, string token) {
        // Same rights rule as Validate: no rights response means an immediate 403.
        ClassRightsResponse rights = _rightsProvider.GetLiveRights(token)
            ?? throw new LlmDiscoveryException(StatusCodes.Status403Forbidden, "RIGHTS_UNAVAILABLE", "Klassenrechte konnten nicht sicher ermittelt werden.");
        List<LlmQueryError> errors = [];
        List<LlmQueryError> warnings = [];
        List<LlmResolvedLookupResolution> lookupResolutions = [];

        // The aggregate request carries no columns, so a missing source only skips links and where
        // here.
        Class sourceClass = ResolveClass(request.Class, "/class", rights, errors);
        IReadOnlyList<LlmResolvedLink> links = sourceClass == null
            ? []
            : ResolveLinks(request.Links ?? [], sourceClass, rights, errors);
        // Built even when the source is null, matching Validate, so the later null check is the
        // one that rejects.
        Dictionary<string, ScopeBinding> scopes = CreateScopes(sourceClass, links);
        IReadOnlyList<LlmResolvedObjectLink> objectLinks = ResolveObjectLinks(request.LinkedToObject, rights, errors);
        int expandedConditions = 0;
        LlmResolvedCondition where = sourceClass == null || request.Where == null
            ? null
            : ResolveCondition(request.Where, "/where", 1, scopes, rights, errors, warnings, lookupResolutions, ref expandedConditions);
        // Same 200 limit as Validate, counted over this request's where only.
        if (expandedConditions > MaximumExpandedConditions) {
            Add(errors, "E110", "/where", "Query enthält zu viele Bedingungen.", $"Höchstens {MaximumExpandedConditions} Bedingungen nach Listenauflösung.");
        }
        (string recordState, bool onlyNewestVersion, bool onlyValid) = ResolveRecordState(new LlmQueryRequest { RecordState = request.RecordState }, errors);
        // The record state was checked on a request with only RecordState set, so E112 cannot
        // arise here and the flags come only from the recordState value or the default.
        if (errors.Count > 0 || sourceClass == null) {
            throw new LlmQueryValidationException(errors, warnings);
        }
        // Rights are kept in the context so ResolveAggregateColumn and ResolveAggregateCondition
        // apply the same rights snapshot.
        return new LlmAggregateResolutionContext(sourceClass, scopes, links, where, objectLinks, onlyNewestVersion, onlyValid, recordState, rights);
    }

    /// <summary>
    /// Resolves a column for an aggregate: a null selector means the source scope, as in
    /// ResolveScope. Errors go into the caller's collection and null comes back on any failure.
    /// </summary>
    internal LlmResolvedColumn ResolveAggregateColumn(LlmAggregateResolutionContext context,
                                                      JsonElement? selector,
                                                      JsonElement column,
                                                      string path,
                                                      ICollection<LlmQueryError> errors) {
        (string alias, Class scope) = ResolveScope(selector, path + "/class", context.Scopes, errors);
        // No display override is given, so the display name comes from the column for the scope's
        // class ID or from its name.
        return scope == null ? null : ResolveColumn(alias, scope, column, path + "/column", path, null, context.Rights, errors);
    }

    internal LlmResolvedCondition ResolveAggregateCondition(LlmAggregateResolutionContext context,
                                                            LlmQueryConditionNode node,
                                                            string path,
                                                            ICollection<LlmQueryError> errors) {
        List<LlmQueryError> warnings = [];
        List<LlmResolvedLookupResolution> lookupResolutions = [];
        int expandedConditions = 0;
        // Each aggregate condition gets its own counter and warning lists, so the 200 limit
        // applies per condition, not across the whole aggregate.
        LlmResolvedCondition where = ResolveCondition(node, path, 1, context.Scopes, context.Rights, errors, warnings, lookupResolutions, ref expandedConditions);
        // The path of this condition is reported instead of /where, so the caller can tell which
        // aggregate part went over the limit.
        if (expandedConditions > MaximumExpandedConditions) {
            Add(errors, "E110", path, "Query enthält zu viele Bedingungen.", $"Höchstens {MaximumExpandedConditions} Bedingungen nach Listenauflösung.");
        }
        return where;
    }

    /// <summary>
    /// Returns the state label and the two flags that reach LlmValidatedQuery or the aggregate
    /// context.
    /// </summary>
    private static (string RecordState, bool OnlyNewestVersion, bool OnlyValid) ResolveRecordState(LlmQueryRequest query, ICollection<LlmQueryError> errors) {
        // recordState is a shorthand for the two low-level flags; "current" sets both true, "all"
        // sets both false, and mixing it with either flag is E112.
        if (query.RecordState != null && !string.Equals(query.RecordState, "current", StringComparison.Ordinal)
            && !string.Equals(query.RecordState, "all", StringComparison.Ordinal)) {
            // An unknown value such as "latest" still reaches the switch below and falls into the
            // custom arm, but this error stops the query.
            Add(errors, "E111", "/recordState", "recordState muss 'current' oder 'all' sein.", "current oder all");
        }
        // Any flag with a value, true or false, counts as given here.
        if (query.RecordState != null && (query.OnlyNewestVersion.HasValue || query.OnlyValid.HasValue)) {
            Add(errors, "E112", "/recordState", "recordState darf nicht mit onlyNewestVersion oder onlyValid kombiniert werden.", "Die Low-Level-Flags entfernen.");
        }
        // "default" is reported only when nothing was given; any explicit flag, even false, makes
        // the state "custom".
        return query.RecordState switch {
            "current" => ("current", true, true),
            "all" => ("all", false, false),
            null when !query.OnlyNewestVersion.HasValue && !query.OnlyValid.HasValue => ("default", false, false),
            _ => ("custom", query.OnlyNewestVersion ?? false, query.OnlyValid ?? false),
        };
    }

    /// <summary>
    /// Adds E100 per list that breaks its limit; all three checks run, so up to three E100 errors
    /// can come from here.
    /// </summary>
    private void ValidateCollectionLimits(LlmQueryRequest query,
                                          ICollection<LlmQueryError> errors) {
        // Columns and sort must be present (null is E100); an empty sort list is allowed, an empty
        // column list is not. Links must be present but may be empty.
        if (query.Columns == null || query.Columns.Count < 1 || query.Columns.Count > _limits.MaximumProjectedColumns) {
            Add(errors, "E100", "/columns", "Query überschreitet ein Struktur-Limit.", $"1 bis {_limits.MaximumProjectedColumns} Spalten angeben.");
        }
        if (query.Links == null || query.Links.Count > MaximumLinks) {
            Add(errors, "E100", "/links", "Query überschreitet ein Struktur-Limit.", $"Höchstens {MaximumLinks} Verknüpfungen angeben.");
        }
        // A null sort list is E100 here even though ResolveSort treats null as empty, so callers
        // must send an empty list instead of omitting sort.
        if (query.Sort == null || query.Sort.Count > _limits.MaximumSortFields) {
            Add(errors, "E100", "/sort", "Query überschreitet ein Struktur-Limit.", $"Höchstens {_limits.MaximumSortFields} Sortierspalten angeben.");
        }
    }

    /// <summary>
    /// Accepts a positive numeric ID or a name. The class must exist, be discoverable and carry
    /// select right for the caller; each failure adds one error and returns null.
    /// </summary>
    private Class ResolveClass(JsonElement selector,
                               string path,
                               ClassRightsResponse rights,
                               ICollection<LlmQueryError> errors) {
        // Zero, a negative number, an empty string or a non-string, non-number value lands here as
        // E003.
        if (!TryGetSelector(selector,
                            out int? numericId,
                            out string name)) {
            Add(errors, "E003", path, "Klassenangabe ist ungültig.", "Interner Klassenname oder positive ID erwartet.");
            return null;
        }
        // IDs go through GetClass; names match case-insensitively and the first hit in AllClasses
        // order wins.
        Class result = numericId.HasValue ? _classManager.GetClass(numericId.Value) : _classManager.AllClasses.FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
        // The caller's own input is echoed in the message, not the resolved class name.
        string displayName = numericId?.ToString(CultureInfo.InvariantCulture) ?? name ?? string.Empty;
        // Classes that are not discoverable report the same E001 as missing ones.
        if (result == null || !LlmSchemaService.IsDiscoverableClass(result)) {
            // For a numeric selector the digits are compared with class names, so a suggestion is
            // unlikely there.
            Add(errors, "E001", path, $"Klasse '{displayName}' wurde nicht gefunden.", FindClassSuggestion(displayName, rights));
            return null;
        }
        // E002 uses wording that does not confirm the class exists, and gives no suggestion.
        if (!ClassRightsAuthorization.HasSelectRight(rights,
                                                     result.Id)) {
            // Reached only for a discoverable class without select right.
            Add(errors, "E002", path, $"Klasse '{displayName}' wurde nicht gefunden oder ist nicht erlaubt.", null);
            return null;
        }
        return result;
    }

    /// <summary>
    /// Suggests the closest discoverable, permitted class within edit distance 2 of the name or any
    /// display name, ties broken by name; returns null if none qualify.
    /// </summary>
    private string FindClassSuggestion(string value,
                                       ClassRightsResponse rights) =>
        _classManager.AllClasses.Where(LlmSchemaService.IsDiscoverableClass)
            .Where(item => ClassRightsAuthorization.HasSelectRight(rights,
                                                                   item.Id))
            .Select(item => new {
                Name = item.Name,
                Distance = (new[] { Levenshtein(value, item.Name), Levenshtein(value, item.DisplayName), Levenshtein(value, item.DisplayName2), Levenshtein(value, item.DisplayName3) }).Min(),
            })
            .Where(item => item.Distance <= 2).OrderBy(item => item.Distance)
            .ThenBy(item => item.Name,
                    StringComparer.OrdinalIgnoreCase)
            .Select(item => item.Name).FirstOrDefault();

    /// <summary>
    /// Resolves each link in order: alias check, target class, then the link class joining source
    /// and target. Only links that pass every step are returned, and their order follows the
    /// request.
    /// </summary>
    private IReadOnlyList<LlmResolvedLink> ResolveLinks(IReadOnlyList<LlmQueryLink> requests,
                                                        Class sourceClass,
                                                        ClassRightsResponse rights,
                                                        ICollection<LlmQueryError> errors) {
        // Collects only the fully resolved links; failing links add errors and are left out.
        List<LlmResolvedLink> result = [];
        // The source's alias, class name and numeric ID are reserved up front so no link alias can
        // shadow them; comparison ignores case, so "source" collides with "Source".
        HashSet<string> aliases = new(StringComparer.OrdinalIgnoreCase) { SourceAlias };
        // With the source class named Order and ID 12, the aliases "order" and "12" are rejected
        // as well as "source".
        aliases.Add(sourceClass.Name);
        aliases.Add(sourceClass.Id.ToString(CultureInfo.InvariantCulture));
        // Each index is checked independently, so one bad link does not stop the following links
        // from being reported.
        for (int index = 0; index < requests.Count; index++) {
            LlmQueryLink request = requests[index];
            string path = $"/links/{index}";
            // A null alias becomes empty and fails the length check below with E034.
            string alias = request.Alias?.Trim() ?? string.Empty;
            // HashSet.Add doubles as the uniqueness check: an empty, reserved or repeated alias
            // fails here and the link is skipped after its class is still resolved, so class
            // errors are reported too.
            bool aliasValid = alias.Length > 0 && aliases.Add(alias);
            if (!aliasValid) {
                Add(errors, "E034", path + "/alias", $"Alias '{alias}' ist nicht eindeutig oder reserviert.", "Einen eindeutigen Alias verwenden, der nicht Source, Klassenname oder Klassen-ID ist.");
            }
            // The target goes through the same rights and discoverability checks as the source.
            Class targetClass = ResolveClass(request.Class, path + "/class", rights, errors);
            if (targetClass == null || !aliasValid) {
                continue;
            }
            // Candidates match link classes in either direction, with the source side widened to
            // its ancestors and the target side to its ancestors and descendants.
            Class[] candidates = FindLinkClassCandidates(sourceClass, targetClass).ToArray();
            // Stays null until chosen either explicitly or as the single candidate.
            Class linkClass = null;
            if (request.LinkClass != null) {
                // Looks up the selector by ID or case-insensitive name; null here means an invalid
                // or unknown selector.
                linkClass = ResolveLinkClassSelector(request.LinkClass.Value);
                // An explicit linkClass must still be one of the candidates connecting the two
                // classes; naming an unrelated class is E033.
                if (linkClass == null || candidates.All(item => item.Id != linkClass.Id)) {
                    Add(errors, "E033", path + "/linkClass", $"Verknüpfungsklasse '{SelectorText(request.LinkClass.Value)}' verbindet die Klassen nicht.", FormatClassCandidates(candidates));
                    continue;
                }
            } else if (candidates.Length == 0) {
                // No suggestion is given because there are no candidates to list.
                Add(errors, "E031", path, $"Keine logische Verknüpfung zwischen '{sourceClass.Name}' und '{targetClass.Name}' gefunden.", null);
                continue;
            } else if (candidates.Length > 1) {
                // The sorted candidate list is offered so the caller can pick one with linkClass.
                Add(errors, "E032", path + "/linkClass", $"Verknüpfung zwischen '{sourceClass.Name}' und '{targetClass.Name}' ist mehrdeutig.", FormatClassCandidates(candidates));
                continue;
            } else {
                // Exactly one candidate, so no linkClass has to be named.
                linkClass = candidates[0];
            }
            // Optional and IncludeColumns are carried through unchanged; IncludeColumns is acted
            // on in ResolveProjection.
            result.Add(new LlmResolvedLink(alias,
                                           targetClass,
                                           linkClass,
                                           request.Optional,
                                           request.IncludeColumns));
        }
        return result;
    }

    /// <summary>
    /// Example: source A has superclass B and the target is C. A LinkClass combination whose parent
    /// is B and child is C, or the reverse, contributes its link class. The result is de-duplicated
    /// by ID and sorted by name, then ID, so E032 suggestions and the single-candidate choice are
    /// stable.
    /// </summary>
    private IEnumerable<Class> FindLinkClassCandidates(Class sourceClass,
                                                         Class targetClass) {
        // Contains the source and its superclasses, so a link declared on a base class also
        // connects subclasses.
        HashSet<int> sourceIds = GetAncestorIds(sourceClass);
        // Contains the target, its superclasses and its hierarchy children.
        HashSet<int> targetIds = GetTargetHierarchyIds(targetClass);
        return _classManager.AllClasses
        .SelectMany(item => item.LinkCombinations)
        .Where(combination => combination.ClassType == ClassType.LinkClass
                                                  && ((sourceIds.Contains(combination.ParentClassId) && targetIds.Contains(combination.ChildClassId))
                                                      || (sourceIds.Contains(combination.ChildClassId) && targetIds.Contains(combination.ParentClassId))))
        .Select(combination => _classManager.GetClass(combination.LinkClassId))
        .Where(item => item != null)
        .Select(item => item)
        .DistinctBy(item => item.Id)
        .OrderBy(item => item.Name,
                 StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.Id);
        }

    /// <summary>
    /// Same selector rules as TryGetSelector; returns null for an invalid selector or an unknown
    /// class, without the discoverability and rights checks ResolveClass applies.
    /// </summary>
    private Class ResolveLinkClassSelector(System.Text.Json.JsonElement selector) {
        if (!TryGetSelector(selector,
                                out int? id,
                                out string name)) {
            return null;
        }

        return id.HasValue
            ? _classManager.GetClass(id.Value)
            : _classManager.AllClasses.FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// With source Order (ID 12) and one link aliased c to class Customer (ID 7), the keys are
    /// Source, Order, 12, c, Customer and 7. All keys are case-insensitive, and the source's three
    /// keys share one binding.
    /// </summary>
    private static Dictionary<string, ScopeBinding> CreateScopes(Class sourceClass,
                                                                 IReadOnlyList<LlmResolvedLink> links) {
        // Case-insensitive, matching the alias check in ResolveLinks, so "SOURCE" also finds the
        // source.
        Dictionary<string, ScopeBinding> result = new(StringComparer.OrdinalIgnoreCase);
        // A null source gives no source keys, so any later reference to Source ends in E040.
        if (sourceClass != null) {
            ScopeBinding source = new(SourceAlias, sourceClass);
            result[SourceAlias] = source;
            result[sourceClass.Name] = source;
            result[sourceClass.Id.ToString(CultureInfo.InvariantCulture)] = source;
        }
        // Links are already limited to those that resolved, so every binding here has a target
        // class.
        foreach (LlmResolvedLink link in links) {
            ScopeBinding binding = new(link.Alias, link.TargetClass);
            // The indexer replaces a key an earlier link added through TryAdd, so an alias equal
            // to another link's target class name wins over that name.
            result[link.Alias] = binding;
            // A target class gets bare name and ID keys only when exactly one link points at it;
            // with two links to the same class those keys would be ambiguous, so only the aliases
            // work.
            AddUniqueTargetScope(result, binding, links);
        }
        return result;
    }

    /// <summary>
    /// Adds the target's bare class name and ID as extra keys for the binding when it is the only
    /// link to that class.
    /// </summary>
    private static void AddUniqueTargetScope(IDictionary<string, ScopeBinding> scopes,
                                             ScopeBinding binding,
                                             IReadOnlyList<LlmResolvedLink> links) {
        Class target = binding.Class;
        // Counts all links to the target class; two links to the same class give a count of 2 and
        // no bare keys.
        if (links.Count(item => item.TargetClass.Id == target.Id) != 1) { return; }
        // TryAdd keeps an existing key, so a link target can never take over the source's class
        // name or ID when source and target are the same class.
        scopes.TryAdd(target.Name, binding);
        scopes.TryAdd(target.Id.ToString(CultureInfo.InvariantCulture), binding);
    }

    /// <summary>
    /// The Alias is the declared alias, so resolved columns record it even when the scope was found
    /// through a class name or ID key.
    /// </summary>
    internal sealed record ScopeBinding(string Alias, Class Class);

    /// <summary>
    /// Resolves the explicit columns first, rejecting duplicates with E012. It then appends
    /// permitted, queryable columns of every link with IncludeColumns, skipping those already
    /// present and stopping at the column limit.
    /// </summary>
    private IReadOnlyList<LlmResolvedColumn> ResolveProjection(IReadOnlyList<LlmQueryColumn> requests,
                                                               IReadOnlyList<LlmResolvedLink> links,
                                                               IReadOnlyDictionary<string, ScopeBinding> scopes,
                                                               ClassRightsResponse rights,
                                                               ICollection<LlmQueryError> errors) {
        // Result order is the request order followed by included link columns.
        List<LlmResolvedColumn> result = [];
        // Keys of alias, declaring class ID and column name already in the result.
        HashSet<string> projected = new(StringComparer.OrdinalIgnoreCase);
        // A null list was already reported as E100 by ValidateCollectionLimits, so only the link
        // columns can still be added.
        if (requests != null) {
            for (int index = 0; index < requests.Count; index++) {
                LlmQueryColumn request = requests[index];
                string path = $"/columns/{index}";
                (string alias, Class scope) = ResolveScope(request.Class, path + "/class", scopes, errors);
                // ResolveScope already added E040 for an unknown scope.
                if (scope == null) {
                    continue;
                }
                // Column errors are reported at /columns/i/column, while the resolved column keeps
                // /columns/i as its path.
                LlmResolvedColumn resolved = ResolveColumn(alias, scope, request.Column, path + "/column", path, request.Display, rights, errors);
                if (resolved == null) {
                    continue;
                }
                // The key joins alias, declaring class ID and column name with NUL separators so
                // that no pair of names can run together into the same key.
                string key = alias + "\0" + resolved.DeclaringClass.Id + "\0" + resolved.Column.Name;
                // The same column reached through a different alias gives a different key and is
                // accepted.
                if (!projected.Add(key)) {
                    Add(errors, "E012", path, $"Spalte '{resolved.Column.Name}' ist mehrfach projiziert.", "Die spätere Projektion entfernen.");
                } else {
                    result.Add(resolved);
                }
            }
        }
        // Link-driven projection is appended after explicit choices and deterministically ordered.
        foreach (LlmResolvedLink link in links.Where(item => item.IncludeColumns)) {
            // Inherited columns come in as well, each filtered by select right on its declaring
            // class.
            foreach ((Class declaring, ClassColumn column) in GetColumns(link.TargetClass)
                .Where(item => ClassRightsAuthorization.HasSelectRight(rights, item.Declaring.Id) && IsQueryableColumn(item))
                .OrderBy(item => item.Column.DefaultDisplayOrder)
                    .ThenBy(item => item.Column.Order)
                    .ThenBy(item => item.Column.Name, StringComparer.Ordinal)) {
                // Uses the same key shape as the explicit columns, so a column already requested
                // explicitly is skipped here without E012.
                string key = link.Alias + "\0" + declaring.Id + "\0" + column.Name;
                if (!projected.Add(key)) { continue; }
                // The display name comes from the column for the target class ID, then its name,
                // then empty.
                result.Add(new LlmResolvedColumn(link.Alias, link.TargetClass, declaring, column, column.GetDisplayName(link.TargetClass.Id) ?? column.Name ?? string.Empty, "/links/includeColumns"));
                // Checked after adding, so the list may exceed the limit by one when E100 is
                // raised; the error stops the query anyway.
                if (result.Count > _limits.MaximumProjectedColumns) {
                    Add(errors, "E100", "/columns", "Query überschreitet ein Struktur-Limit.", $"Höchstens {_limits.MaximumProjectedColumns} finale Spalten projizieren.");
                    break;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Maps a class selector to a declared scope and returns its alias and class, or the text with
    /// a null class after adding E040.
    /// </summary>
    private static (string Alias, Class Scope) ResolveScope(JsonElement? selector,
                                                            string path,
                                                            IReadOnlyDictionary<string, ScopeBinding> scopes,
                                                            ICollection<LlmQueryError> errors) {
        // A missing class selector means the source scope.
        string alias = selector == null ? SourceAlias : SelectorText(selector.Value);
        // An empty string selector never matches, even though the dictionary has no empty key.
        if (alias.Length > 0 && scopes.TryGetValue(alias, out ScopeBinding scope)) {
            return (scope.Alias, scope.Class);
        }
        // The suggestion lists alias and class names only; numeric ID keys are left out except
        // Source.
        Add(errors, "E040", path, $"Klassenbezug '{alias}' ist im Query nicht deklariert.", string.Join(", ", scopes.Keys.Where(item => item == SourceAlias || !int.TryParse(item, NumberStyles.None, CultureInfo.InvariantCulture, out _)).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase)));
        // Callers only test the class part for null.
        return (alias, null);
    }

    /// <summary>
    /// Finds a column by exact, case-sensitive name on the scope or its superclasses and checks
    /// rights and usability. It returns the resolved column or null after adding E002, E010 or
    /// E011.
    /// </summary>
    private LlmResolvedColumn ResolveColumn(string alias,
                                            Class scope,
                                            JsonElement selector,
                                            string selectorPath,
                                            string itemPath,
                                            string displayOverride,
                                            ClassRightsResponse rights,
                                            ICollection<LlmQueryError> errors) {
        // A non-string selector becomes an empty name, which matches no column and ends in E010
        // with the raw JSON shown.
        string name = selector.ValueKind == JsonValueKind.String ? selector.GetString()?.Trim() ?? string.Empty : string.Empty;
        // Materialized once because it is searched and filtered several times below.
        IReadOnlyList<(Class Declaring, ClassColumn Column)> columns = GetColumns(scope).ToArray();
        (Class Declaring, ClassColumn Column)? globallyExisting = columns.Where(item => string.Equals(item.Column.Name, name, StringComparison.Ordinal)).Cast<(Class Declaring, ClassColumn Column)?>().FirstOrDefault();
        // Only the first exact match is checked, the one nearest the scope in GetColumns order; if
        // its declaring class lacks select right the result is E002 without a suggestion.
        if (globallyExisting != null && !ClassRightsAuthorization.HasSelectRight(rights, globallyExisting.Value.Declaring.Id)) {
            Add(errors, "E002", selectorPath, $"Spalte '{name}' wurde nicht gefunden oder ist nicht erlaubt.", null);
            return null;
        }
        // Limits suggestions to columns whose declaring class the caller may select.
        IReadOnlyList<(Class Declaring, ClassColumn Column)> grantedColumns = columns
            .Where(item => ClassRightsAuthorization.HasSelectRight(rights, item.Declaring.Id))
            .ToArray();
        (Class Declaring, ClassColumn Column)? found = globallyExisting;
        // Reached when no column has exactly this name anywhere in the hierarchy.
        if (found == null) {
            // A case-insensitive hit among granted columns is offered as the sole suggestion;
            // otherwise up to 15 granted names are listed in ordinal order.
            string candidates = grantedColumns
                .Select(item => item.Column.Name ?? string.Empty)
                .FirstOrDefault(item => string.Equals(item, name, StringComparison.OrdinalIgnoreCase))
                ?? string.Join(", ", grantedColumns
                    .Select(item => item.Column.Name)
                    .Where(item => !string.IsNullOrWhiteSpace(item))
                    .Distinct(StringComparer.Ordinal)
                    .Order(StringComparer.Ordinal)
                    .Take(15));
            // The message shows the raw selector text, not the trimmed name.
            Add(errors, "E010", selectorPath, $"Spalte '{SelectorText(selector)}' wurde in '{scope.Name}' nicht gefunden.", candidates);
            return null;
        }
        // Resolved here because the usability check below depends on it.
        AttributeType? columnType = found.Value.Column.GetColumnType();
        // Only columns flagged exactly 1 for settings, with a known type other than image, file or
        // graph, may be used.
        bool isUnavailable = found.Value.Column.IsAvailableForSettings != 1 || columnType is null or AttributeType.Image or AttributeType.File or AttributeType.Graph;
        // The suggestions list only queryable granted columns, capped at 15.
        if (isUnavailable) {
            Add(errors, "E011", selectorPath, $"Spalte '{name}' kann hier nicht verwendet werden.", FormatColumnCandidates(grantedColumns.Where(IsQueryableColumn).Select(item => item.Column)));
            return null;
        }
        // A non-blank override is trimmed and wins over the schema display name.
        string display = !string.IsNullOrWhiteSpace(displayOverride)
            ? displayOverride.Trim()
            : found.Value.Column.GetDisplayName(scope.Id) ?? found.Value.Column.Name ?? string.Empty;
        // Scope is the class the caller addressed, Declaring the class that owns the column; they
        // differ for inherited columns.
        return new LlmResolvedColumn(alias, scope, found.Value.Declaring, found.Value.Column, display, itemPath);
    }

    /// <summary>
    /// Resolves each linked-object filter; a null list is allowed and gives none.
    /// </summary>
    private IReadOnlyList<LlmResolvedObjectLink> ResolveObjectLinks(IReadOnlyList<LlmQueryObjectLink> requests,
                                                                    ClassRightsResponse rights,
                                                                    ICollection<LlmQueryError> errors) {
        if (requests == null) { return []; }
        List<LlmResolvedObjectLink> result = [];
        for (int index = 0; index < requests.Count; index++) {
            LlmQueryObjectLink request = requests[index];
            string path = $"/linkedToObject/{index}";
            // The class is resolved before the ID check so both errors can appear for one entry.
            Class linkedClass = ResolveClass(request.Class, path + "/class", rights, errors);
            // Zero or a negative ID adds E070 and the entry is dropped whatever its class.
            if (request.ObjectId <= 0) {
                Add(errors, "E070", path + "/objectId", "Objekt-ID muss positiv sein.", "Positive Ganzzahl.");
            } else if (linkedClass != null) {
                result.Add(new LlmResolvedObjectLink(linkedClass, request.ObjectId));
            }
        }
        return result;
    }

    /// <summary>
    /// Returns false after adding E020 when the operator does not fit the column type. Examples:
    /// "contains" on an integer column and "gt" on a boolean column fail, "eq" on a boolean column
    /// passes.
    /// </summary>
    private static bool ValidateOperator(string op,
                                         ClassColumn column,
                                         string path,
                                         ICollection<LlmQueryError> errors) {
        // The type decides which operator groups are allowed.
        AttributeType? type = column.GetColumnType();
        // Text, secure text and color are the only types that accept wildcard operators.
        bool textual = type is AttributeType.Text or AttributeType.SecureText or AttributeType.Color;
        bool boolColumn = type == AttributeType.Boolean;
        bool wildcardOperation = op is "like" or "notLike" or "contains" or "startsWith" or "endsWith";
        bool comparison = op is "le" or "ge" or "lt" or "gt";
        // Wildcard operators need a textual column, boolean columns take no ordering comparison,
        // and untyped or binary-like columns take no operator at all.
        if (wildcardOperation && !textual || comparison && boolColumn || type is null or AttributeType.File or AttributeType.Image or AttributeType.Graph) {
            // The suggestion differs by type: textual columns get the full list, other columns get
            // the non-wildcard operators.
            Add(errors, "E020", path + "/op", $"Operator '{op}' ist für Spaltentyp '{type}' nicht zulässig.", textual ? string.Join(", ", SupportedOperations) : "eq, ne, le, ge, lt, gt, in, notIn, isEmpty, isNotEmpty");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Turns one JSON value into the encoded form for the column's type. Encoder validation errors
    /// are merged into errors, and format or overflow failures become E021; the method returns null
    /// whenever an error was added.
    /// </summary>
    private string EncodeValue(JsonElement value,
                               ClassColumn column,
                               string op,
                               string path,
                               ClassRightsResponse rights,
                               ICollection<LlmQueryError> errors,
                               ICollection<LlmQueryError> warnings,
                               ICollection<LlmResolvedLookupResolution> lookupResolutions) {
        // Parse helpers and the encoder signal bad input through the exceptions caught below, so
        // one catch block handles every type.
        try {
            AttributeType? type = column.GetColumnType();
            // List columns are matched against lookup items and encoded by item ID.
            if (type == AttributeType.List) {
                LlmLookupValue lookupValue = ResolveLookup(value, column, rights, path, errors);
                if (lookupValue == null) { return null; }
                // Recorded with the value path so the caller can see which text or ID was mapped
                // to which item.
                lookupResolutions.Add(new LlmResolvedLookupResolution(path, lookupValue.Id, lookupValue.Text));
                return IxvonixValueEncoder.EncodeLookup(lookupValue.Id, path);
            }
            if (type is AttributeType.Text or AttributeType.SecureText or AttributeType.Color) {
                // A number for a text column throws here and is reported as E021.
                if (value.ValueKind != JsonValueKind.String) { throw new FormatException(); }
                // notLike uses the same Like mode as like; the negation is carried by the legacy
                // operator 7.
                LlmWildcardMode mode = op switch {
                    "like" or "notLike" => LlmWildcardMode.Like,
                    "contains" => LlmWildcardMode.Contains,
                    "startsWith" => LlmWildcardMode.StartsWith,
                    "endsWith" => LlmWildcardMode.EndsWith,
                    _ => LlmWildcardMode.None,
                };
                // The encoder may add warnings about the text for the chosen mode.
                return IxvonixValueEncoder.EncodeText(value.GetString() ?? string.Empty, path, mode, warnings);
            }
            // These types all encode as 64-bit integers, so a reference or link ID is given as a
            // plain number.
            if (type is AttributeType.Integer or AttributeType.Reference or AttributeType.Id or AttributeType.LinkId or AttributeType.Duration) {
                return IxvonixValueEncoder.EncodeInteger(ParseInt64(value), path);
            }
            // Both float types go through decimal, accepting a JSON number or an invariant numeric
            // string.
            if (type is AttributeType.Float or AttributeType.Double) { return IxvonixValueEncoder.EncodeDecimal(ParseDecimal(value), path); }
            // Booleans accept true/false literals or the strings listed in ParseBoolean.
            if (type == AttributeType.Boolean) { return IxvonixValueEncoder.EncodeBoolean(ParseBoolean(value), path); }
            // All three date types share the same ISO-8601 formats.
            if (type is AttributeType.DateTime or AttributeType.Date or AttributeType.Month) {
                return IxvonixValueEncoder.EncodeDate(ParseDate(value), path);
            }
            // Any other type, including image, file and graph, has no encoding and is reported as
            // E021.
            throw new FormatException();
        } catch (LlmQueryValidationException exception) {
            foreach (LlmQueryError item in exception.Errors) { errors.Add(item); }
            return null;
        } catch (FormatException) {
            Add(errors, "E021", path, $"Wert für '{column.Name}' hat kein gültiges Format.", "Invariant numerisch, Boolean oder ISO-8601 gemäß Spaltentyp angeben.");
            return null;
        } catch (OverflowException) {
            Add(errors, "E021", path, $"Wert für '{column.Name}' hat kein gültiges Format.", "Wert innerhalb des unterstützten Zahlenbereichs angeben.");
            return null;
        }
    }

    /// <summary>
    /// Finds the lookup item for a list column's value by ID or by text. When nothing matches or a
    /// text matches several items, it adds E025 and returns null.
    /// </summary>
    private LlmLookupValue ResolveLookup(JsonElement value,
                                         ClassColumn column,
                                         ClassRightsResponse rights,
                                         string path,
                                         ICollection<LlmQueryError> errors) {
        // Without select rights on the lookup class, the list is empty, so every value fails with
        // E025 and no items are shown.
        IReadOnlyList<LlmLookupValue> lookupValues = ClassRightsAuthorization.HasSelectRight(rights, column.RefClassId)
            && _lookupClasses.TryGetValue(column.RefClassId, out LookupClass lookupClass)
            && lookupClass.Items != null
            ? LlmLookupValueMapper.Map(lookupClass.Items)
            : [];
        // A number is matched by ID; a string is matched by trimmed text ignoring case and must
        // match exactly one entry, so duplicate texts are rejected.
        int? requestedId = value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int parsed) ? parsed : null;
        // A non-integer or out-of-range number leaves requestedId null; because its kind is
        // Number, it skips the text match and ends in E025.
        if (requestedId != null) {
            // With items 3 "Open" and 4 "Closed", the value 4 resolves to "Closed" and 5 fails.
            LlmLookupValue resolved = lookupValues.FirstOrDefault(item => item.Id == requestedId);
            if (resolved != null) { return resolved; }
        } else if (value.ValueKind == JsonValueKind.String) {
            string text = value.GetString()?.Trim() ?? string.Empty;
            LlmLookupValue[] matches = lookupValues.Where(item => string.Equals(item.Text.Trim(), text, StringComparison.OrdinalIgnoreCase)).ToArray();
            // Two items both named "Open" give two matches, so the text "open" is rejected.
            if (matches.Length == 1) { return matches[0]; }
        }
        // The suggestion shows up to 15 items as "id: text", or nothing when the caller lacks
        // rights on the lookup class.
        Add(errors, "E025", path, $"Lookup-Wert '{SelectorText(value)}' wurde nicht gefunden oder ist nicht eindeutig.", string.Join(", ", lookupValues.Take(15).Select(item => $"{item.Id}: {item.Text}")));
        return null;
    }

    /// <summary>
    /// Each sort entry must name a scope, a usable column and a direction, and must match a
    /// projected column. Failing entries add errors and are left out.
    /// </summary>
    private IReadOnlyList<LlmResolvedSort> ResolveSort(IReadOnlyList<LlmQuerySort> requests,
                                                       IReadOnlyDictionary<string, ScopeBinding> scopes,
                                                       ClassRightsResponse rights,
                                                       IReadOnlyList<LlmResolvedColumn> columns,
                                                       ICollection<LlmQueryError> errors) {
        // A null list was already reported by ValidateCollectionLimits, so nothing more is added
        // here.
        if (requests == null) { return []; }
        List<LlmResolvedSort> result = [];
        for (int index = 0; index < requests.Count; index++) {
            LlmQuerySort request = requests[index];
            string path = $"/sort/{index}";
            (string alias, Class scope) = ResolveScope(request.Class, path + "/class", scopes, errors);
            // ResolveScope already reported E040.
            if (scope == null) {
                continue;
            }
            // Goes through the same rights and usability checks as a projected column.
            LlmResolvedColumn resolved = ResolveColumn(alias, scope, request.Column, path + "/column", path, null, rights, errors);
            if (resolved == null) { continue; }
            // The comparison is case-sensitive, so "ASC" is rejected with E061.
            bool validDirection = request.Direction is "asc" or "desc";
            if (!validDirection) {
                // An invalid direction skips the projection check, so an entry gets at most one of
                // E061 and E060.
                Add(errors, "E061", path + "/direction", $"Sortierrichtung '{request.Direction}' ist ungültig.", "asc oder desc.");
            } else if (!columns.Any(item => string.Equals(item.ScopeAlias, resolved.ScopeAlias, StringComparison.OrdinalIgnoreCase)
                                            && item.DeclaringClass.Id == resolved.DeclaringClass.Id
                                            && string.Equals(item.Column.Name, resolved.Column.Name, StringComparison.Ordinal))) {
                // Matching uses alias ignoring case, declaring class ID and exact column name;
                // projecting Source.Name and sorting on c.Name gives E060.
                Add(errors, "E060", path, $"Sortierspalte '{resolved.Column.Name}' ist nicht projiziert.", FormatColumnCandidates(columns.Select(item => item.Column)));
            } else {
                // The flag is true only for "desc".
                result.Add(new LlmResolvedSort(resolved,
                                               request.Direction == "desc"));
            }
        }
        return result;
    }

    /// <summary>
    /// Builds a leaf condition with no children; IsAny is only meaningful for groups.
    /// </summary>
    private static LlmResolvedCondition CreateRow(LlmResolvedColumn column,
                                                  int legacyOperator,
                                                  string encodedValue,
                                                  bool caseSensitive,
                                                  object typedValue = null) =>
        new(IsGroup: false,
            IsAny: false,
            Children: [],
            Column: column,
            Operator: legacyOperator,
            EncodedValue: encodedValue,
            CaseSensitive: caseSensitive,
            TypedValue: typedValue);

    /// <summary>
    /// Parses the value with the same type dispatch as EncodeValue but returns the typed value. The
    /// parse helpers throw FormatException on a mismatch, and list and other types give null.
    /// </summary>
    private static object GetTypedValue(JsonElement value,
                                        ClassColumn column) {
        return column.GetColumnType() switch {
            AttributeType.Text or AttributeType.SecureText or AttributeType.Color => value.GetString() ?? string.Empty,
            AttributeType.Integer or AttributeType.Reference or AttributeType.Id or AttributeType.LinkId or AttributeType.Duration => ParseInt64(value),
            AttributeType.Float or AttributeType.Double => ParseDecimal(value),
            AttributeType.Boolean => ParseBoolean(value),
            AttributeType.DateTime or AttributeType.Date or AttributeType.Month => ParseDate(value),
            _ => null,
        };
    }

    /// <summary>
    /// Maps normalized operators to numeric codes; for example "startsWith" gives 6 and "notLike"
    /// 7. An unknown operator throws InvalidOperationException instead of adding an error, so
    /// callers must reject unsupported operators first.
    /// </summary>
    private static int GetLegacyOperator(string op,
                                         bool listOperation) {
        // For list operators "in" maps to 0 and anything else, i.e. "notIn", to 1.
        if (listOperation) { return op == "in" ? 0 : 1; }
        // All four wildcard forms share code 6; their difference is carried by the wildcard mode
        // used in encoding.
        return op switch {
            "eq" => 0,
            "ne" => 1,
            "le" => 2,
            "ge" => 3,
            "lt" => 4,
            "gt" => 5,
            "like" or "contains" or "endsWith" or "startsWith" => 6,
            "notLike" => 7,
            _ => throw new InvalidOperationException($"Unsupported normalized operator '{op}'."),
        };
    }

    /// <summary>
    /// Walks from the class up through its superclasses, yielding own columns first; the seen set
    /// stops a cyclic superclass chain.
    /// </summary>
    private IEnumerable<(Class Declaring, ClassColumn Column)> GetColumns(Class scope) {
        // IDs of classes already walked.
        HashSet<int> seen = [];
        Class current = scope;
        // A repeated ID makes Add fail and ends the walk.
        while (current != null && seen.Add(current.Id)) {
            foreach (ClassColumn column in current.Columns) { yield return (current, column); }
            // A zero or negative superclass ID ends the chain, as does an ID GetClass does not
            // find.
            current = current.SuperClassId > 0 ? _classManager.GetClass(current.SuperClassId) : null;
        }
    }

    /// <summary>
    /// Returns the class's own ID and every superclass ID reachable through GetClass.
    /// </summary>
    private HashSet<int> GetAncestorIds(Class item) {
        HashSet<int> result = [];
        Class current = item;
        // Includes the class itself; stops at a missing superclass or on a cycle.
        while (current != null && result.Add(current.Id)) {
            // Same stop rules as GetColumns.
            current = current.SuperClassId > 0 ? _classManager.GetClass(current.SuperClassId) : null;
        }
        return result;
    }

    /// <summary>
    /// Returns the class, its superclasses and every hierarchy descendant, walked depth-first
    /// through HierarchyChildClassIds.
    /// </summary>
    private HashSet<int> GetTargetHierarchyIds(Class item) {
        HashSet<int> result = GetAncestorIds(item);
        // Seeded with the direct children; deeper ones are pushed as each child is visited.
        Stack<int> pending = new(item.HierarchyChildClassIds);
        // The loop also ends on the first ID already in the set, not only when the stack is empty.
        while (pending.TryPop(out int childId) && result.Add(childId)) {
            // An ID that GetClass cannot find stays in the set but adds no children.
            Class child = _classManager.GetClass(childId);
            if (child == null) { continue; }
            foreach (int nestedId in child.HierarchyChildClassIds) { pending.Push(nestedId); }
        }
        return result;
    }

    /// <summary>
    /// Mirrors the availability rule in ResolveColumn and is used for suggestions and included link
    /// columns.
    /// </summary>
    private static bool IsQueryableColumn((Class Declaring, ClassColumn Column) item) {
        AttributeType? type = item.Column.GetColumnType();
        return item.Column.IsAvailableForSettings == 1
                   && type is not (AttributeType.Image or AttributeType.Graph or AttributeType.File or null);
    }

    /// <summary>
    /// Formats up to 15 classes as "Name (Id)" and returns null instead of an empty string so no
    /// empty suggestion is stored.
    /// </summary>
    private static string FormatClassCandidates(IEnumerable<Class> items) {
        string result = string.Join(", ", items.Select(item => $"{item.Name} ({item.Id})").Take(15));
        return result.Length == 0 ? null : result;
    }

    /// <summary>
    /// Lists up to 15 distinct, non-blank column names in ordinal order, or null when there are
    /// none.
    /// </summary>
    private static string FormatColumnCandidates(IEnumerable<ClassColumn> items) {
        string result = string.Join(", ", items.Select(item => item.Name).Where(item => !string.IsNullOrWhiteSpace(item)).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).Take(15));
        return result.Length == 0 ? null : result;
    }

    /// <summary>
    /// Example: the number 5 and the string "12" give IDs, the number 0 returns false, while the
    /// string "0" and "+12" become names because they are not positive plain digits.
    /// </summary>
    private static bool TryGetSelector(JsonElement selector,
                                       out int? numericId,
                                       out string name) {
        // Both outputs start null so each failure path leaves them empty.
        numericId = null;
        name = null;
        // Accepts a positive number or a string of plain digits as an ID; zero, negatives and
        // signs fall through, and a non-empty other string becomes a name.
        if (selector.ValueKind == JsonValueKind.Number && selector.TryGetInt32(out int numeric) && numeric > 0) {
            numericId = numeric;
            return true;
        }
        // Booleans, objects, arrays and non-positive numbers fail here.
        if (selector.ValueKind != JsonValueKind.String) { return false; }
        string text = selector.GetString()?.Trim() ?? string.Empty;
        // NumberStyles.None admits no whitespace or sign, but the text was already trimmed.
        if (int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out numeric) && numeric > 0) {
            numericId = numeric;
            return true;
        }
        // A blank string is invalid rather than a name.
        if (text.Length == 0) { return false; }
        name = text;
        return true;
    }

    /// <summary>
    /// Strings are trimmed, anything else is shown as raw JSON, so the number 12 shows as 12 and an
    /// object shows its braces.
    /// </summary>
    private static string SelectorText(JsonElement selector) =>
        selector.ValueKind == JsonValueKind.String ? selector.GetString()?.Trim() ?? string.Empty : selector.GetRawText();

    /// <summary>
    /// Accepts a JSON integer or an integer string; 4.5 as a number and "4.0" as a string both
    /// throw FormatException.
    /// </summary>
    private static long ParseInt64(JsonElement value) {
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out long result)) { return result; }
        // NumberStyles.Integer allows surrounding whitespace and a leading sign, so " -7 " parses
        // to -7.
        if (value.ValueKind == JsonValueKind.String && long.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result)) { return result; }
        throw new FormatException();
    }

    /// <summary>
    /// Accepts a JSON number or an invariant numeric string; NumberStyles.Number allows a sign, a
    /// decimal point and thousands separators, so "1,000.5" parses to 1000.5.
    /// </summary>
    private static decimal ParseDecimal(JsonElement value) {
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out decimal result)) { return result; }
        if (value.ValueKind == JsonValueKind.String && decimal.TryParse(value.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out result)) { return result; }
        throw new FormatException();
    }

    /// <summary>
    /// Accepts JSON true or false, or one of the strings handled below.
    /// </summary>
    private static bool ParseBoolean(JsonElement value) {
        if (value.ValueKind is JsonValueKind.True or JsonValueKind.False) { return value.GetBoolean(); }
        if (value.ValueKind == JsonValueKind.String) {
            // Strings accept true, false, 1 and 0 after trimming, ignoring case; anything else is
            // a format error.
            return value.GetString()?.Trim().ToLowerInvariant() switch {
                "true" or "1" => true,
                "false" or "0" => false,
                _ => throw new FormatException(),
            };
        }
        // Numbers, null and other kinds are a format error, so 1 as a JSON number is rejected
        // while "1" as a string is accepted.
        throw new FormatException();
    }

    /// <summary>
    /// Accepts only strings in one of the exact ISO-8601 shapes below; "2020-01-31 10:00" with a
    /// space is rejected.
    /// </summary>
    private static DateTime ParseDate(JsonElement value) {
        // FFFFFFF takes zero to seven fraction digits, and K takes "Z" or an offset such as
        // "+01:00".
        string[] formats = ["yyyy-MM-dd", "yyyy-MM-dd'T'HH:mm:ss", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF", "yyyy-MM-dd'T'HH:mm:ssK", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK"];
        // RoundtripKind keeps a "Z" or offset as given; values without one stay unspecified.
        // Example: "2020-01-31" parses to midnight.
        if (value.ValueKind != JsonValueKind.String || !DateTime.TryParseExact(value.GetString(), formats, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime result)) {
            throw new FormatException();
        }
        // The kind of the result follows RoundtripKind as described above.
        return result;
    }

    /// <summary>
    /// Case-insensitive edit distance with two rolling rows. Example: "Kunde" vs "kunden" is 1. An
    /// empty right side returns a large value so it never passes the distance-2 filter.
    /// </summary>
    private static int Levenshtein(string left,
                                   string right) {
        // Whitespace-only display names count as blank too, so unset display names never produce a
        // match.
        if (string.IsNullOrWhiteSpace(right)) {
            return int.MaxValue / 2;
        }

        // A null left side is treated as empty, giving a distance equal to the right side's
        // length.
        string a = left?.ToUpperInvariant() ?? string.Empty;
        string b = right.ToUpperInvariant();
        // The first row is the cost of building each prefix of b from an empty string: 0, 1, 2 and
        // so on.
        int[] previous = Enumerable.Range(0, b.Length + 1).ToArray();
        int[] current = new int[b.Length + 1];
        for (int i = 1; i <= a.Length; i++) {
            // Column zero is the cost of deleting the first i characters of a.
            current[0] = i;
            for (int j = 1; j <= b.Length; j++) {
                // Takes the cheapest of insertion, deletion and substitution, where a matching
                // character costs nothing.
                current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            }
            (previous, current) = (current, previous);
        }
        // After the final swap previous holds the last row; with an empty left side the loop never
        // runs and b.Length is returned.
        return previous[b.Length];
    }

    /// <summary>
    /// Every error and warning in this class is built through this helper.
    /// </summary>
    private static void Add(ICollection<LlmQueryError> errors,
                            string code,
                            string path,
                            string message,
                            string suggestion) => errors.Add(new LlmQueryError(code, path, message, suggestion));

    /// <summary>
    /// Carries what later aggregate column and condition calls need: the scope dictionary for name
    /// lookup and the rights snapshot, along with the resolved source, links, filters and
    /// record-state flags.
    /// </summary>
    internal sealed record LlmAggregateResolutionContext(
        Class SourceClass,
        IReadOnlyDictionary<string, ScopeBinding> Scopes,
        IReadOnlyList<LlmResolvedLink> Links,
        LlmResolvedCondition Where,
        IReadOnlyList<LlmResolvedObjectLink> LinkedToObjects,
        bool OnlyNewestVersion,
        bool OnlyValid,
        string RecordState,
        ClassRightsResponse Rights);
}
