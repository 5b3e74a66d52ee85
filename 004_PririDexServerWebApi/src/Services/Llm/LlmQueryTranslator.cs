/*
 * Turns a validated query into the query XML string and bundles it with grid columns, a fetch
 * plan, view settings and a resolution summary. The public Translate runs the injected validator
 * first, then the internal overload builds the XML sections in a fixed order: result classes,
 * joined classes, class indices, optional class links, conditions, object links and properties.
 * Class hierarchies come from ClassHierarchyWalker over the shared ClassManager, so the XML and
 * the resolution summary see the same root-to-leaf chains. BuildResolution gathers every involved
 * class id and counts distinct logical columns for telemetry.
 */
using System.Globalization;
using System.Xml.Linq;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;
using GridViewColumn = PririDex.Common.Objects.GridViewColumn;

namespace PririDex.Server.WebApi.Services.Llm;

/// <summary>Field name and sort direction for provider-neutral fetching.</summary>
public sealed record LlmFetchSort(string FieldName, bool Descending);

/// <summary>
/// Converts the validated resolver output into the existing query XML grammar.
/// </summary>
public sealed class LlmQueryTranslator : ILlmQueryTranslator
{
	private readonly ILlmQueryValidator _validator;
	private readonly ClassManager _classManager;

	public LlmQueryTranslator(ILlmQueryValidator validator, StaticSeltavanResourcesService resources)
		: this(validator, resources.ClassManager)
	{
	}

	/// <summary>
	/// The public constructor delegates here with resources.ClassManager, so this overload lets a
	/// ClassManager be passed in directly.
	/// </summary>
	internal LlmQueryTranslator(ILlmQueryValidator validator, ClassManager classManager)
	{
		_validator = validator;
		_classManager = classManager;
	}

	/// <summary>
	/// Only the validator's output is translated, never the raw request, so anything Validate
	/// rejects or raises stops translation here.
	/// </summary>
	public LlmQueryDefinition Translate(LlmQueryRequest query, string token)
	{
		var validated = _validator.Validate(query, token);
		return Translate(validated);
	}

	internal LlmQueryDefinition Translate(LlmValidatedQuery query)
	{
		// The list runs from root to leaf, so its first entry is the root of the source class
		// chain, not the source class itself.
		var hierarchy = ClassHierarchyWalker.GetRootToLeaf(_classManager, query.SourceClass);
		var xml = new XElement("root",
			BuildResultClasses(hierarchy),
			BuildJoinedClasses(hierarchy, query.Columns),
			BuildClassIndices(query.SourceClass, query.Links));

		// ClassIndices always carries the Source entry, but ClassLinks is only written when at
		// least one link exists.
		if (query.Links.Count > 0)
			xml.Add(BuildClassLinks(query.SourceClass, query.Links));

		if (query.Where != null)
			xml.Add(BuildResultConditions(query.Where));

		if (query.LinkedToObjects.Count > 0)
		{
			// Each KEY joins class id and object id with a hyphen, formatted invariantly; class 12
			// and object 345 give "12-345".
			xml.Add(new XElement("ObjectLinks",
				from item in query.LinkedToObjects
				select new XElement("LINK",
					new XAttribute("LINKTYPE", "2"),
					new XAttribute("KEY", item.Class.Id.ToString(CultureInfo.InvariantCulture) + "-" +
						item.ObjectId.ToString(CultureInfo.InvariantCulture)))));
		}

		// PrimaryClassKey names the same "Source" alias that BuildClassIndices and BuildClassLinks
		// use for the source class.
		xml.Add(new XElement("Properties",
			new XElement("SelectDistinct", query.Distinct ? "True" : "False"),
			new XElement("PrimaryClassKey", "Source")));

		// Index follows the order of query.Columns, and ClassKey is the scope alias, so the grid
		// columns line up with the joined aliases.
		var columns = query.Columns.Select((item, index) => new GridViewColumn {
			Index = index,
			ClassId = item.DeclaringClass.Id,
			ClassKey = item.ScopeAlias,
			ColName = item.Column.Name,
			Display = item.Display,
			ColumnType = item.Column.GetInternalColumnType(),
			DateTimeFormat = string.Empty
		}).ToList();

		// Sort entries carry a provider-neutral field name from GetFieldName instead of the column
		// object, keeping their original order.
		var fetch = new LlmFetchPlan(
			query.Limit,
			query.Sort.Select(item => new LlmFetchSort(GetFieldName(item.Column), item.Descending)).ToArray());

		var settings = new ViewSettingsObject {
			ShowOnlyNewestVersion = query.OnlyNewestVersion,
			ShowOnlyValid = query.OnlyValid
		};

		var resolution = BuildResolution(query);

		return new LlmQueryDefinition(
			xml.ToString(SaveOptions.DisableFormatting),
			columns,
			fetch,
			settings,
			resolution);
	}

	private LlmQueryResolution BuildResolution(LlmValidatedQuery query)
	{
		// The Source class comes first, followed by each link's target under its alias, matching
		// the aliases in the XML.
		var classes = new List<LlmQueryResolvedClassInfo> {
			new("Source", query.SourceClass.Id, query.SourceClass.Name)
		};
		classes.AddRange(query.Links.Select(link => new LlmQueryResolvedClassInfo(
			link.Alias, link.TargetClass.Id, link.TargetClass.Name)));

		var columns = query.Columns.Select(column => new LlmQueryResolvedColumnInfo(
			column.ScopeAlias, column.DeclaringClass.Id, column.DeclaringClass.Name,
			column.Column.Name ?? string.Empty, GetFieldName(column))).ToArray();

		// The set removes duplicates across hierarchies, link classes, columns, conditions and
		// linked objects; it is returned sorted ascending.
		var classIds = new HashSet<int>();
		AddHierarchy(classIds, query.SourceClass);
		foreach (var link in query.Links)
		{
			AddHierarchy(classIds, link.TargetClass);
			classIds.Add(link.LinkClass.Id);
		}
		foreach (var column in query.Columns)
		{
			classIds.Add(column.ScopeClass.Id);
			classIds.Add(column.DeclaringClass.Id);
			// A referenced class is added only when RefClassId is positive, so zero or negative
			// values never enter the set.
			if (column.Column.RefClassId > 0)
				classIds.Add(column.Column.RefClassId);
		}
		foreach (var condition in EnumerateRows(query.Where))
		{
			if (condition.Column == null)
				continue;
			classIds.Add(condition.Column.ScopeClass.Id);
			classIds.Add(condition.Column.DeclaringClass.Id);
			if (condition.Column.Column.RefClassId > 0)
				classIds.Add(condition.Column.Column.RefClassId);
		}
		foreach (var link in query.LinkedToObjects)
			classIds.Add(link.Class.Id);

		// The key is alias, declaring class id and column name, so a column used in select, where
		// and sort counts once; one column used in all three adds one entry, not three.
		var logicalColumns = new HashSet<(string ScopeAlias, int DeclaringClassId, string ColumnName)>();
		foreach (var column in query.Columns)
			logicalColumns.Add((column.ScopeAlias, column.DeclaringClass.Id, column.Column.Name ?? string.Empty));
		foreach (var condition in EnumerateRows(query.Where))
		{
			if (condition.Column != null)
				logicalColumns.Add((condition.Column.ScopeAlias, condition.Column.DeclaringClass.Id,
					condition.Column.Column.Name ?? string.Empty));
		}
		foreach (var sort in query.Sort)
		{
			var column = sort.Column;
			logicalColumns.Add((column.ScopeAlias, column.DeclaringClass.Id, column.Column.Name ?? string.Empty));
		}

		// The condition count covers leaf rows only, because EnumerateRows never yields group
		// nodes.
		var shape = new LlmQueryTelemetryShape(EnumerateRows(query.Where).Count(),
			logicalColumns.Count, query.Links.Count, query.Sort.Count);
		return new LlmQueryResolution(
			classes,
			columns,
			query.LookupResolutions,
			query.Warnings,
			classIds.Order().ToArray(),
			new LlmResolvedRecordState(query.RecordState, query.OnlyNewestVersion, query.OnlyValid),
			shape);
	}

	private void AddHierarchy(ISet<int> target, Class leaf)
	{
		foreach (var item in ClassHierarchyWalker.GetRootToLeaf(_classManager, leaf))
			target.Add(item.Id);
	}

	/// <summary>
	/// Flattens the condition tree depth first into its leaf rows; a null tree or an empty group
	/// yields nothing.
	/// </summary>
	private static IEnumerable<LlmResolvedCondition> EnumerateRows(LlmResolvedCondition? condition)
	{
		if (condition == null)
		{
			yield break;
		}

		if (!condition.IsGroup)
		{
			yield return condition;
			yield break;
		}

		foreach (var child in condition.Children)
		{
			foreach (var row in EnumerateRows(child))
				yield return row;
		}
	}

	/// <summary>
	/// A temporary GridViewColumn is built only to read its FieldName, with the same ClassId,
	/// ColName, ColumnType and DateTimeFormat that Translate sets.
	/// </summary>
	private static string GetFieldName(LlmResolvedColumn column)
	{
		var grid = new GridViewColumn {
			ClassId = column.DeclaringClass.Id,
			ColName = column.Column.Name,
			ColumnType = column.Column.GetInternalColumnType(),
			DateTimeFormat = string.Empty
		};
		return grid.FieldName;
	}

	/// <summary>
	/// ISPRIMARY is TRUE only for index 0, the root of the source hierarchy.
	/// </summary>
	private static XElement BuildResultClasses(IReadOnlyList<Class> hierarchy) =>
		new("ResultClasses",
			hierarchy.Select((item, index) => new XElement("CLASS",
				new XAttribute("ISPRIMARY", index == 0 ? "TRUE" : "FALSE"),
				new XAttribute("CLASS_ID", item.Id))));

	/// <summary>
	/// Order is source hierarchy first, then for each column its scope hierarchy and declaring
	/// class; the seen set keeps each class id once.
	/// </summary>
	private XElement BuildJoinedClasses(IReadOnlyList<Class> sourceHierarchy, IReadOnlyList<LlmResolvedColumn> columns)
	{
		var result = new List<Class>(sourceHierarchy);
		var seen = new HashSet<int>(sourceHierarchy.Select(item => item.Id));

		foreach (var column in columns)
		{
			foreach (var entry in ClassHierarchyWalker.GetRootToLeaf(_classManager, column.ScopeClass))
				if (seen.Add(entry.Id)) result.Add(entry);

			// Declaring class is already its own leaf, so do not request its hierarchy a second time.
			if (seen.Add(column.DeclaringClass.Id)) result.Add(column.DeclaringClass);
		}

		return new XElement("JoinedClassesInResult",
			result.Select(item => new XElement("CLASS", new XAttribute("CLASS_ID", item.Id))));
	}

	private static XElement BuildClassIndices(Class sourceClass, IReadOnlyList<LlmResolvedLink> links) =>
		new("ClassIndices",
			new XElement("ClassIndex", new XAttribute("INDEX", "Source"), new XAttribute("ID", sourceClass.Id)),
			links.Select(item => new XElement("ClassIndex",
				new XAttribute("INDEX", item.Alias),
				new XAttribute("ID", item.TargetClass.Id))));

	/// <summary>
	/// CLASS_INDEXLINK joins the Source alias, the link alias and the link class id; alias "Owner"
	/// with link class 7 gives "Source__Owner__7".
	/// </summary>
	private static XElement BuildClassLinks(Class sourceClass, IReadOnlyList<LlmResolvedLink> links) =>
		new("ClassLinks", links.Select(item =>
		{
			var link = new XElement("LINK",
				new XAttribute("LINKTYPE", "2"),
				new XAttribute("CLASS_ID1", sourceClass.Id),
				new XAttribute("CLASS_ID2", item.TargetClass.Id),
				new XAttribute("LINKCLASS_ID", item.LinkClass.Id),
				new XAttribute("CLASS_INDEX1", "Source"),
				new XAttribute("CLASS_INDEX2", item.Alias),
				new XAttribute("CLASS_INDEXLINK", "Source__" + item.Alias + "__" +
					item.LinkClass.Id.ToString(CultureInfo.InvariantCulture)));
			// ISOPTIONAL is written only for optional links and is omitted otherwise.
			if (item.Optional)
				link.Add(new XAttribute("ISOPTIONAL", "1"));
			return link;
		}));

	private static XElement BuildResultConditions(LlmResolvedCondition condition)
	{
		// A single row at the root is wrapped in a GROUP with connector 0, so ResultConditions
		// always opens with a GROUP element.
		var root = condition.IsGroup
			? BuildCondition(condition, 0)
			: new XElement("GROUP", new XAttribute("CONNECTOR", 0), BuildCondition(condition, 0));
		return new XElement("ResultConditions", root);
	}

	/// <summary>
	/// Inside an IsAny group every child after the first gets connector 1, otherwise 0; three
	/// children give 0,1,1 under any and 0,0,0 otherwise.
	/// </summary>
	private static XElement BuildCondition(LlmResolvedCondition condition, int connector)
	{
		if (condition.IsGroup)
		{
			return new XElement("GROUP",
				new XAttribute("CONNECTOR", connector),
				condition.Children.Select((child, index) =>
					BuildCondition(child, condition.IsAny && index > 0 ? 1 : 0)));
		}

		// A row without a column raises InvalidOperationException rather than writing an
		// incomplete ROW.
		var column = condition.Column
			?? throw new InvalidOperationException("Validated condition row has no column.");
		return new XElement("ROW",
				new XAttribute("CONNECTOR", connector),
				new XAttribute("CLASS_ID", column.DeclaringClass.Id),
				new XAttribute("CLASS_INDEX", column.ScopeAlias),
				new XAttribute("COL_NAME", column.Column.Name ?? string.Empty),
				new XAttribute("OPERATOR", condition.Operator),
				new XAttribute("VALUE", condition.EncodedValue),
				new XAttribute("CASE_SENSITIV", condition.CaseSensitive ? "True" : "False"));
	}
}
