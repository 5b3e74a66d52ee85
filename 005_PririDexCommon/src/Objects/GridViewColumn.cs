/*
 * Describes one configurable grid column and turns stored view data into candidate columns, view
 * flags and filter, group and sort state. Candidate columns come from a view query XML:
 * CollectQueryClassIds gathers class ids from indices, result classes and links, the ClassManager
 * filters them by rights, and AppendConfigurableColumns fills the caller's UnUsedColumns before
 * entries already in UsedColumns are removed. Stored settings arrive as Base64 or XML holding
 * /Views/View elements. GetCanonicalSettingsResponseViewName and SelectSettingsResponseViewNodes
 * pick the View element, and mobile lookups retry under the desktop name when no mobile view
 * exists. Version "2" views keep Base64 JSON in WebGridViewSettings, which is read alongside the
 * older GridViewSettings XML, and CheckDblColumns drops repeated columns from the column lists.
 */
namespace PririDex.Common.Objects;


using PririDex.Common.DisplaySettings;
using PririDex.Common.Objects.Seltavan;
using System.Data;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Text.Json;
using System.Text.Json.Serialization;

public partial class GridViewColumn
{
    /// <summary>
    /// Builds the date-format token that FieldName embeds. It strips "0:", spaces, colons, dots and
    /// braces, upper-cases the rest, and finally removes the exact sequence "ÄÜÖ" only where those
    /// three letters appear together. Null becomes an empty string. Example: "{0:dd.MM.yyyy}"
    /// becomes "{dd.MM.yyyy}", then "{ddMMyyyy}", then "ddMMyyyy", and finally "DDMMYYYY".
    /// </summary>
    public static string ConvertFormatToColumnName(string format)
    {
        return (format ?? string.Empty).Replace("0:", "").Replace(" ", "").Replace(":", "").Replace(".", "").Replace("{", "").Replace("}", "").ToUpper().Replace("ÄÜÖ", "");
    }

    /// <summary>
    /// Columns built by AppendConfigurableColumns start at 0. The legacy XML reader takes the value
    /// from the Index attribute with int.Parse.
    /// </summary>
    public int Index { get; set; }

    /// <summary>
    /// Together with ClassId this identifies a column in RemoveAlreadyUsedColumns and
    /// CheckDblColumns. The value "OBJECT_ID" makes FieldName return it without any prefix.
    /// </summary>
    public string ColName { get; set; }

    public string Display { get; set; }

    public string Image { get; set; } = string.Empty;

    /// <summary>
    /// This and the following settings keep their values as strings, exactly as read from XML or
    /// JSON. AppendConfigurableColumns fills them with defaults such as "0", "100", "3" and
    /// "Value", and the XML reader overwrites only those whose attribute is present.
    /// </summary>
    public string TextAlign { get; set; }

    /// <summary>
    /// Two cases turn AutoSizeColumn to "1": in JSON settings, a blank width while AutoSizeColumn
    /// is "0"; in legacy XML, a numeric width of zero or less.
    /// </summary>
    public string Width { get; set; }

    /// <summary>
    /// A value above zero adds a "K&lt;id&gt;_" prefix to FieldName. The id is also part of GetId
    /// and of the duplicate keys used when filtering columns.
    /// </summary>
    public int ClassId { get; set; }

    public string ClassKey { get; set; }

    public string IndicatorColor { get; set; }

    public string FilterGroupMode { get; set; }

    /// <summary>
    /// Used in FieldName only when ColumnType is exactly DateTime. It is also appended to the
    /// CheckDblColumns key, so one column can appear once per format.
    /// </summary>
    public string DateTimeFormat { get; set; }

    public string OpenLinkList { get; set; }

    public string SumColumn { get; set; }

    public string GroupInterval { get; set; }

    public string HideWhenGrouped { get; set; }

    public string FilterUnread { get; set; }

    public string FilterDelete { get; set; }

    public string MultiLine { get; set; }

    public string ComboFilter { get; set; }

    public string ComboFilterSort { get; set; }

    public string AggFunc { get; set; }

    public string AutoSizeColumn { get; set; }

    /// <summary>
    /// A non-empty value adds a "P&lt;id&gt;_" prefix to FieldName, placed after any class prefix.
    /// </summary>
    public string ProjectionId { get; set; }

    /// <summary>
    /// Left out of JSON. Column lists read from ColumnSettings get their type back through
    /// ColumnTypeToken.
    /// </summary>
    [JsonIgnore]
    public Type ColumnType { get; set; }

    // ColumnType remains available to .NET callers; JSON exchange uses the SafeTypeMap token only.
    public string ColumnTypeToken
    {
        // Returns null when no type is set, otherwise the SafeTypeMap token. When JSON is
        // deserialized, the setter rebuilds ColumnType from the token.
        get => ColumnType is null ? null : SafeTypeMap.ToToken(ColumnType);
        set => ColumnType = SafeTypeMap.FromToken(value);
    }

    /// <summary>
    /// Computed on every read and not serialized, so changing ClassId, ProjectionId, ColumnType,
    /// DateTimeFormat or ColName changes it immediately.
    /// </summary>
    [JsonIgnore]
    public string FieldName
    {
        get
        {
            // Returns "OBJECT_ID" bare, even when a class, projection or date format is set.
            if (ColName == "OBJECT_ID")
            {
                return ColName;
            }
            // Example: ClassId 12, ProjectionId "3", ColumnType DateTime, DateTimeFormat
            // "{0:dd.MM.yyyy}" and ColName "CREATED" give "K12_" + "P3_" + "D" + "DDMMYYYY" + "_"
            // + "CREATED", that is "K12_P3_DDDMMYYYY_CREATED".
            var result = string.Empty;
            if (ClassId > 0)
            {
                result = result + "K" + ClassId + "_";
            }
            if (!string.IsNullOrEmpty(ProjectionId))
            {
                result = result + "P" + ProjectionId + "_";
            }
            // The Type comparison is exact, so a nullable DateTime or any other type adds no date
            // part.
            if (ColumnType == typeof(DateTime))
            {
                result = result + "D" + ConvertFormatToColumnName(DateTimeFormat) + "_";
            }
            if (!string.IsNullOrEmpty(ColName))
            {
                result += ColName;
            }
            return result;
        }
    }

    /// <summary>
    /// Example: for the column traced in FieldName this yields
    /// "seltavanGridColumn-12-K12_P3_DDDMMYYYY_CREATED", so the class id appears twice when ClassId
    /// is above zero.
    /// </summary>
    public string GetId()
    {
        return "seltavanGridColumn-" + ClassId + "-" + FieldName;
    }

    /// <summary>
    /// Copies every settable property except ColumnTypeToken, which is derived from ColumnType. The
    /// copy refers to the same Type object and string instances, which is harmless because strings
    /// are immutable.
    /// </summary>
    public GridViewColumn Clone()
    {
        return new()
        {
            Index = Index,
            ColName = ColName,
            Display = Display,
            TextAlign = TextAlign,
            Width = Width,
            ClassId = ClassId,
            ClassKey = ClassKey,
            IndicatorColor = IndicatorColor,
            FilterGroupMode = FilterGroupMode,
            DateTimeFormat = DateTimeFormat,
            OpenLinkList = OpenLinkList,
            SumColumn = SumColumn,
            GroupInterval = GroupInterval,
            HideWhenGrouped = HideWhenGrouped,
            FilterUnread = FilterUnread,
            FilterDelete = FilterDelete,
            MultiLine = MultiLine,
            ComboFilter = ComboFilter,
            ComboFilterSort = ComboFilterSort,
            AggFunc = AggFunc,
            AutoSizeColumn = AutoSizeColumn,
            ProjectionId = ProjectionId,
            Image = Image,
            ColumnType = ColumnType
        };
    }

    /// <summary>
    /// Reads the LINKCLASS_ID attribute of each /root/ClassLinks/LINK node. It keeps the first
    /// occurrence of each id in document order and skips values that do not parse as int. If no
    /// node matches, the list is empty.
    /// </summary>
    private static List<int> GetLinkClassIdsFromQuery(XmlDocument doc)
    {
        List<int> result = new();
        var nl = doc.SelectNodes("/root/ClassLinks/LINK");
        for (int idx = 0; nl != null && idx < nl.Count; idx++)
        {
            if (int.TryParse(nl[idx]?.Attributes?["LINKCLASS_ID"]?.Value, out int linkId) && !result.Contains(linkId))
            {
                result.Add(linkId);
            }
        }

        return result;
    }

    /// <summary>
    /// Builds the ordered class list of a view query in three stages: explicit or single result
    /// classes first, then non-primary result classes, then link classes. The two out sets mark ids
    /// that entered only through result classes or only through links, so callers can treat those
    /// classes differently.
    /// </summary>
    private static List<int> CollectQueryClassIds(
        XmlDocument doc,
        out HashSet<int> linkDerivedClassIds,
        out HashSet<int> resultDerivedClassIds)
    {
        List<int> classIds = new();
        linkDerivedClassIds = new();
        resultDerivedClassIds = new();

        XmlNode classIndicesNode = doc.SelectSingleNode("/root/ClassIndices");
        XmlNode resultClassesNode = doc.SelectSingleNode("/root/ResultClasses");

        // ClassIndices takes precedence. When it exists, ResultClasses is not used for this first
        // stage, although the loop below still reads it.
        if (classIndicesNode != null)
        {
            for (int ndCount = 0; ndCount < classIndicesNode.ChildNodes.Count; ndCount++)
            {
                if (classIndicesNode.ChildNodes[ndCount] != null
                    && classIndicesNode.ChildNodes[ndCount]?.Attributes != null)
                {
                    string str = classIndicesNode.ChildNodes[ndCount]?.Attributes?["ID"]?.Value;
                    if (!string.IsNullOrWhiteSpace(str))
                    {
                        // int.Parse lets a non-numeric ID escape from the method. Ids from
                        // ClassIndices are not checked for duplicates.
                        classIds.Add(int.Parse(str));
                    }
                }
            }
        }
        else if (resultClassesNode != null)
        {
            // Only a ResultClasses node with exactly one or two children supplies an id here. With
            // two, the second child is taken; with more, none is taken at this stage. Parse
            // failures are swallowed by the empty catch.
            if (resultClassesNode.ChildNodes.Count == 2)
            {
                try
                {
                    classIds.Add(int.Parse(resultClassesNode.ChildNodes[1]?.Attributes?["CLASS_ID"]?.Value));
                }
                catch
                {
                }
            }
            else if (resultClassesNode.ChildNodes.Count == 1)
            {
                try
                {
                    classIds.Add(int.Parse(resultClassesNode.ChildNodes[0]?.Attributes?["CLASS_ID"]?.Value));
                }
                catch
                {
                }
            }
        }

        if (resultClassesNode != null)
        {
            foreach (XmlNode child in resultClassesNode.ChildNodes)
            {
                // Children whose ISPRIMARY is "TRUE", in any letter case, are skipped. The primary
                // class is expected to come from the first stage.
                if (string.Equals(child?.Attributes?["ISPRIMARY"]?.Value, "TRUE", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // An id is added only if no earlier stage listed it. That is why an id already
                // present from ClassIndices is not marked as result-derived.
                if (int.TryParse(child?.Attributes?["CLASS_ID"]?.Value, out int resultId) && !classIds.Contains(resultId))
                {
                    classIds.Add(resultId);
                    resultDerivedClassIds.Add(resultId);
                }
            }
        }

        // Link classes go last. Each id that was not already listed is marked link-derived, so
        // callers require IsLinkClassOffered for it.
        List<int> linkClassIds = GetLinkClassIdsFromQuery(doc);
        for (int linkIndex = 0; linkIndex < linkClassIds.Count; linkIndex++)
        {
            int linkId = linkClassIds[linkIndex];
            if (!classIds.Contains(linkId))
            {
                classIds.Add(linkId);
                linkDerivedClassIds.Add(linkId);
            }
        }

        return classIds;
    }

    // Collects the query classes and, for their logical links, the offered target classes
    // together with the target's child classes.
    public static List<int> CollectPersistedColumnClassIds(string viewQueryXml, ClassManager cm)
    {
        // An empty list is returned, without an exception, when there is no class manager or the
        // query XML is blank.
        List<int> extras = new();
        if (cm is null || string.IsNullOrWhiteSpace(viewQueryXml))
        {
            return extras;
        }

        XmlDocument doc = new XmlDocument();
        // Malformed XML makes LoadXml throw an XmlException out of this method.
        doc.LoadXml(viewQueryXml);
        HashSet<int> linkDerivedClassIds;
        HashSet<int> resultDerivedClassIds;
        List<int> queryClassIds = CollectQueryClassIds(doc, out linkDerivedClassIds, out resultDerivedClassIds);

        for (int i = 0; i < queryClassIds.Count; i++)
        {
            Class queryClass = cm.GetClass(queryClassIds[i]);
            // Unknown classes are dropped. Link-derived classes also need to pass
            // IsLinkClassOffered; other query classes do not.
            if (queryClass is null || (linkDerivedClassIds.Contains(queryClassIds[i]) && !IsLinkClassOffered(queryClass, cm)))
            {
                continue;
            }

            if (!extras.Contains(queryClassIds[i]))
            {
                extras.Add(queryClassIds[i]);
            }

            // Classes that came only from result classes add themselves but never their link
            // targets.
            if (resultDerivedClassIds.Contains(queryClassIds[i]))
            {
                continue;
            }

            // Resolve the logical link to its target side and append the target
            // class plus its child classes.
            foreach (LinkCombination link in queryClass.LinkCombinations)
            {
                // Only logical link combinations are expanded. Other link types add nothing.
                if (link.ClassType != Enum.ClassType.Logical)
                {
                    continue;
                }

                int targetId;
                // The query class's own superclass also counts as its side, and the parent side is
                // tested first. Example: class 7 with superclass 3 and a link from parent 3 to
                // child 9 yields target 9.
                if (link.ParentClassId == queryClass.Id
                    || (queryClass.SuperClassId > 0 && link.ParentClassId == queryClass.SuperClassId))
                {
                    targetId = link.ChildClassId;
                }
                else if (link.ChildClassId == queryClass.Id
                    || (queryClass.SuperClassId > 0 && link.ChildClassId == queryClass.SuperClassId))
                {
                    targetId = link.ParentClassId;
                }
                else
                {
                    continue;
                }

                Class targetClass = cm.GetClass(targetId);
                // Self-links are skipped. This covers a link whose two ends are both the class,
                // and a link from the superclass to the class itself, because both resolve to the
                // query class's own id.
                if (targetClass is null || targetId == queryClass.Id)
                {
                    continue;
                }

                // The target and each of its child classes are added separately. Each must pass
                // IsLinkClassOffered, and extras.Contains keeps every id unique.
                foreach (Class candidate in new[] { targetClass }.Concat(cm.GetChildClasses(targetId)))
                {
                    if (!extras.Contains(candidate.Id) && IsLinkClassOffered(candidate, cm))
                    {
                        extras.Add(candidate.Id);
                    }
                }
            }
        }

        return extras;
    }

    /// <summary>
    /// A class of Type 6 is never offered. Any other class is offered only when the manager grants
    /// the SELECT right for its id.
    /// </summary>
    private static bool IsLinkClassOffered(Class c, ClassManager cm)
    {
        if (c.Type == 6)
        {
            return false;
        }

        return cm.HasRight(c.Id, Enum.RightType.SELECT);
    }

    /// <summary>
    /// Appends one default-configured GridViewColumn per eligible column of the class to
    /// result.UnUsedColumns. It neither clears nor deduplicates the list; the callers handle both.
    /// </summary>
    private static void AppendConfigurableColumns(
        Class c,
        ClassManager cm,
        GridViewColumnResult result,
        bool onlyWithLabels,
        bool ownColumnsOnly = false)
    {
        // With ownColumnsOnly set, only the class's own Columns list is read and availability is
        // the IsAvailableForSettings flag equal to 1. Otherwise the manager supplies both the
        // column list and the availability check.
        List<ClassColumn> cols = ownColumnsOnly ? c.Columns : cm.GetColumns(c);
        for (int j = 0; j < cols.Count; j++)
        {
            if (ownColumnsOnly ? cols[j].IsAvailableForSettings != 1 : !cm.IsColumnAvailableForSettings(c, cols[j]))
            {
                continue;
            }

            // When onlyWithLabels is set, columns without a label control for this class id are
            // skipped.
            if (!cols[j].HasLabelControl(c.Id) && onlyWithLabels)
            {
                continue;
            }

            // The try covers one column at a time, so an exception from a display-name or type
            // lookup drops only that column and the loop continues.
            try
            {
                // The display name for this class id is preferred; the column's general
                // DisplayName is used when that returns null.
                GridViewColumn tmpGridCol = new()
                {
                    ColName = cols[j].Name,
                    ClassId = c.Id,
                    ClassKey = c.Name,
                    Display = cols[j].GetDisplayName(c.Id) ?? cols[j].DisplayName,
                    ColumnType = cols[j].GetInternalColumnType(),
                    Index = 0,
                    TextAlign = "0",
                    Width = "100",
                    AggFunc = "0",
                    AutoSizeColumn = "0",
                    ComboFilter = "0",
                    ComboFilterSort = "0",
                    DateTimeFormat = "",
                    FilterDelete = "0",
                    FilterGroupMode = "3",
                    FilterUnread = "0",
                    GroupInterval = "Value",
                    HideWhenGrouped = "1",
                    IndicatorColor = "0",
                    MultiLine = "0",
                    OpenLinkList = "0",
                    SumColumn = "0"
                };
                // Columns with a blank name are not offered.
                if (!string.IsNullOrWhiteSpace(tmpGridCol.ColName))
                {
                    result.UnUsedColumns.Add(tmpGridCol);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Removes from UnUsedColumns every entry whose ClassId and ColName match an entry of
    /// UsedColumns. All matches are removed, not only the first.
    /// </summary>
    private static void RemoveAlreadyUsedColumns(GridViewColumnResult result)
    {
        // Remove columns, which already have been added
        foreach (GridViewColumn col in result.UsedColumns)
        {
            for (int k = 0; k < result.UnUsedColumns.Count; k++)
            {
                if (col.ClassId == result.UnUsedColumns[k].ClassId && col.ColName == result.UnUsedColumns[k].ColName)
                {
                    result.UnUsedColumns.RemoveAt(k);
                    // Stepping back after RemoveAt makes the element that shifted into slot k get
                    // checked as well. Without it, two adjacent matches would leave the second one
                    // in place.
                    k--;
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds result.UnUsedColumns from the classes of a view query, without awaiting.
    /// Link-derived classes need the right check, and result-derived classes contribute only their
    /// own columns.
    /// </summary>
    public static bool ExtractColumnsFromViewQueryNonAsync(
        string viewQueryXml,
        ClassManager cm,
        GridViewColumnResult result,
        bool onlyWithLabels = false)
    {
        if (cm is null || string.IsNullOrWhiteSpace(viewQueryXml))
        {
            // Returns true without touching result, so an earlier UnUsedColumns list survives when
            // the manager or the XML is missing.
            return true;
        }

        // The list is cleared only after the input checks pass, so each real run starts from an
        // empty list.
        result.UnUsedColumns.Clear();

        XmlDocument doc = new XmlDocument();
        doc.LoadXml(viewQueryXml);
        HashSet<int> linkDerivedClassIds;
        HashSet<int> resultDerivedClassIds;
        List<int> classIds = CollectQueryClassIds(doc, out linkDerivedClassIds, out resultDerivedClassIds);

        for (int i = 0; i < classIds.Count; ++i)
        {
            Class c = cm.GetClass(classIds[i]);
            if (c is null || (linkDerivedClassIds.Contains(classIds[i]) && !IsLinkClassOffered(c, cm)))
            {
                continue;
            }

            AppendConfigurableColumns(c, cm, result, onlyWithLabels, resultDerivedClassIds.Contains(classIds[i]));
        }

        // Must run after all classes have been appended, so columns already in use are removed
        // from the finished candidate list.
        RemoveAlreadyUsedColumns(result);

        // Every path that completes returns true. Errors from LoadXml or from int.Parse in
        // CollectQueryClassIds surface as exceptions instead.
        return true;
    }

    /// <summary>
    /// Same steps as ExtractColumnsFromViewQueryNonAsync. Only the class lookup is awaited; the
    /// right checks and column appends stay synchronous.
    /// </summary>
    public static async Task<bool> ExtractColumnsFromViewQuery(
        string viewQueryXml,
        ClassManager cm,
        GridViewColumnResult result,
        bool onlyWithLabels = false)
    {
        if (cm is null || string.IsNullOrWhiteSpace(viewQueryXml))
        {
            return true;
        }

        result.UnUsedColumns.Clear();

        XmlDocument doc = new XmlDocument();
        doc.LoadXml(viewQueryXml);
        HashSet<int> linkDerivedClassIds;
        HashSet<int> resultDerivedClassIds;
        List<int> classIds = CollectQueryClassIds(doc, out linkDerivedClassIds, out resultDerivedClassIds);

        for (int i = 0; i < classIds.Count; ++i)
        {
            Class c = await cm.GetClassAsync(classIds[i]);
            if (c is null || (linkDerivedClassIds.Contains(classIds[i]) && !IsLinkClassOffered(c, cm)))
            {
                continue;
            }

            AppendConfigurableColumns(c, cm, result, onlyWithLabels, resultDerivedClassIds.Contains(classIds[i]));
        }

        // Remove columns, which already have been added
        RemoveAlreadyUsedColumns(result);

        return true;
    }

    /// <summary>
    /// Decodes Base64 into UTF-8 text and reads it as settings XML. Invalid Base64 throws a
    /// FormatException from Convert.FromBase64String.
    /// </summary>
    public static ViewSettingsObject ExtractViewSettingsFromBase64(string base64, string viewName, bool isMobile)
    {
        var xml = System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(base64));
        return ExtractViewSettingsFromXml(xml, viewName, isMobile);
    }

    /// <summary>
    /// Decodes like the other Base64 wrappers and passes the XML on.
    /// </summary>
    public static void ExtractGridViewSettingsFromBase64(string base64, string viewName, bool isMobile)
    {
        var xml = System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(base64));
        ExtractGridViewSettingsFromXml(xml, viewName, isMobile);
    }

    /// <summary>
    /// Uses its own naming rule instead of GetCanonicalSettingsResponseViewName: a leading "RTC."
    /// becomes "RTC"; otherwise, for mobile, " - Mobile" is appended once.
    /// </summary>
    private static List<GridViewColumn> ExtractGridViewSettingsFromXml(string xml, string viewName, bool isMobile)
    {
        string originalViewName = viewName;

        List<GridViewColumn> tmpCols = new();

        // Example: "RTC.Orders" becomes "RTCOrders". Because this is an else-if, such a name never
        // receives the mobile suffix here.
        if (viewName.StartsWith("RTC."))
        {
            viewName = "RTC" + viewName.Substring(4);
        }
        else if (isMobile && !viewName.EndsWith(" - Mobile"))
        {
            viewName = viewName + " - Mobile";
        }

        if (!string.IsNullOrWhiteSpace(xml))
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);

            if (doc.DocumentElement is not null)
            {
                XmlNodeList nl;

                nl = doc.DocumentElement.SelectNodes("/Views/View[@Viewname=" + HelpFunctions.XPathLiteral(viewName) + "]");

                if (nl is not null && nl.Count > 0 && nl[0] is not null)
                {
                    var version = nl[0]?.Attributes?["Version"]?.Value;
                }

                if (isMobile && nl is null)
                {
                    // Retries with the name as passed in and with mobile off, so the desktop view
                    // is searched next.
                    return ExtractGridViewSettingsFromXml(xml, originalViewName, false);
                }

                nl = doc.DocumentElement.SelectNodes("/Views/View[@Viewname=" + HelpFunctions.XPathLiteral(viewName) + "]/ViewSettings");

                if (nl is not null)
                {
                    var nlCount = nl.Count;
                }
            }
        }

        // The collected list goes through CheckDblColumns like the other column readers.
        return CheckDblColumns(tmpCols);
    }

    /// <summary>
    /// Decodes Base64 into UTF-8 XML and delegates to ExtractGridViewColumnsFromXml.
    /// </summary>
    public static List<GridViewColumn> ExtractGridViewColumnsFromBase64(string base64, string viewName, bool isMobile)
    {
        var xml = System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(base64));
        return ExtractGridViewColumnsFromXml(xml, viewName, isMobile);
    }

    /// <summary>
    /// Decodes Base64 into UTF-8 XML and delegates to ExtractFilterAndGroupFromXml.
    /// </summary>
    public static FilterAndGroups.GridState ExtractFilterAndGroupFromBase64(string base64, string viewName, bool isMobile)
    {
        var xml = System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(base64));
        return ExtractFilterAndGroupFromXml(xml, viewName, isMobile);
    }

    /// <summary>
    /// Returns grid state for a view. A version "2" JSON GridState wins only when it was saved
    /// after the view was last shown. Otherwise grouping, sorting and filters come from the legacy
    /// GridViewSettings attributes.
    /// </summary>
    public static FilterAndGroups.GridState ExtractFilterAndGroupFromXml(string xml, string viewName, bool isMobile)
    {
        FilterAndGroups.GridState gridState = new();
        FilterAndGroups.GroupElement root = null;
        FilterAndGroups.GroupElement sort = null;
        // Two names are computed: the desktop canonical name for the fallback retry, and the
        // lookup name, which carries the mobile suffix when isMobile is set.
        var originalViewName = GetCanonicalSettingsResponseViewName(viewName, mobile: false);
        viewName = GetCanonicalSettingsResponseViewName(viewName, isMobile);

        if (!string.IsNullOrWhiteSpace(xml))
        {
            // root is created only for non-blank XML. With blank XML, Grouping and Sorting end up
            // null and Filters stays as the new GridState sets it.
            root = new FilterAndGroups.GroupElement();
            root.Items = new System.Collections.Generic.List<FilterAndGroups.GroupElement>();

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);

            if (doc.DocumentElement is not null)
            {
                XmlNodeList nl;
                // May replace viewName through the ref argument, so every later XPath below uses
                // the View element actually found.
                nl = SelectSettingsResponseViewNodes(doc.DocumentElement, ref viewName, originalViewName, isMobile);

                var version = string.Empty;
                if (nl is not null && nl.Count > 0 && nl[0] is not null)
                {
                    version = nl[0]?.Attributes?["Version"]?.Value;
                }

                // A mobile request without a matching View element is retried as a desktop request
                // under the original canonical name.
                if (isMobile && (nl is null || nl.Count <= 0))
                {
                    return ExtractFilterAndGroupFromXml(xml, originalViewName, false);
                }

                if (!string.IsNullOrEmpty(version) && version == "2")
                {
                    nl = doc.DocumentElement.SelectNodes("/Views/View[@Viewname=" + HelpFunctions.XPathLiteral(viewName) + "]/WebGridViewSettings");

                    DateTime gridStateDate = DateTime.MinValue;

                    if (nl is not null && nl.Count > 0 && nl[0] is not null)
                    {
                        var tmpGridState = nl[0]?.Attributes?["GridState"]?.Value;
                        if (!string.IsNullOrEmpty(tmpGridState))
                        {
                            // The GridState attribute holds Base64 of UTF-8 JSON.
                            tmpGridState = System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(tmpGridState));
                        }
                        if (!string.IsNullOrEmpty(tmpGridState))
                        {
                            try
                            {
                                // If deserialization fails, gridState stays the fresh instance
                                // created at the start.
                                gridState = JsonSerializer.Deserialize<FilterAndGroups.GridState>(tmpGridState);
                            }
                            catch { }
                        }

                        // LastSaveDate must match "dd.MM.yyyy HH:mm:ss" under the current culture.
                        // A missing or unparsable value leaves MinValue, and then the JSON state
                        // is never returned on its own.
                        if (!DateTime.TryParseExact(nl[0]?.Attributes?["LastSaveDate"]?.Value, "dd.MM.yyyy HH:mm:ss",
                            System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out gridStateDate))
                        {
                            gridStateDate = DateTime.MinValue;
                        }
                    }

                    // A missing or unparsable LastViewDate counts as MinValue, so any parsed save
                    // date wins. Example: a save one hour after the last view returns the JSON
                    // state at once and skips the legacy XML. A save at or before the last view
                    // falls through, but it keeps the JSON content of gridState apart from what
                    // the code below overwrites.
                    if (gridStateDate > DateTime.MinValue)
                    {
                        var viewStatDate = DateTime.MinValue;
                        nl = doc.DocumentElement.SelectNodes("/Views/View[@Viewname=" + HelpFunctions.XPathLiteral(viewName) + "]/ViewStatistic");
                        if (nl is not null && nl.Count > 0 && nl[0] is not null)
                        {
                            if (!DateTime.TryParseExact(nl[0]?.Attributes?["LastViewDate"]?.Value, "dd.MM.yyyy HH:mm:ss",
                                System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out viewStatDate))
                            {
                                viewStatDate = DateTime.MinValue;
                            }
                        }
                        if (gridStateDate > viewStatDate)
                        {
                            return gridState;
                        }
                    }
                }

                // The legacy GridViewSettings node is read for older versions and for version "2"
                // states that were not newer than the last view.
                nl = doc.DocumentElement.SelectNodes("/Views/View[@Viewname=" + HelpFunctions.XPathLiteral(viewName) + "]/GridViewSettings");

                if (nl is not null && nl.Count > 0 && nl[0] is not null)
                {
                    XmlNode parentNode = nl[0];
                    if (parentNode.Attributes is not null)
                    {
                        XmlAttribute att = parentNode.Attributes["FilterAndGroup"];
                        if (att is not null)
                        {
                            var sa_filterAndGroup = att.Value;
                            if (!string.IsNullOrEmpty(sa_filterAndGroup))
                            {
                                // doc is reused for the nested FilterAndGroup XML. Setting it to
                                // null first means a parse failure skips reading groups and sort
                                // keys.
                                doc = null;
                                try
                                {
                                    doc = new XmlDocument();
                                    doc.LoadXml(sa_filterAndGroup);
                                }
                                catch { }

                                if (doc is not null)
                                {
                                    // Relative paths against the nested document select groups and
                                    // sort keys under its root element.
                                    nl = doc.SelectNodes("root/groups");
                                    if (nl is not null && nl.Count > 0)
                                    {
                                        root = GroupFromXml(nl);
                                    }

                                    nl = doc.SelectNodes("root/sortkeys/key");
                                    if (nl is not null && nl.Count > 0)
                                    {
                                        sort = SortFromXml(nl);
                                    }
                                }
                            }
                        }

                        // FilterString is XML of a FilterSetting list, read through SafeXmlReader.
                        // A missing attribute or a failed deserialization leaves gridState.Filters
                        // as it was.
                        att = parentNode.Attributes["FilterString"];
                        if (att is not null)
                        {
                            List<FilterAndGroups.FilterSetting> tmpFilters = null;
                            try
                            {
                                XmlSerializer ser = new XmlSerializer(typeof(List<FilterAndGroups.FilterSetting>));
                                using (StringReader sr = new StringReader(att.Value))
                                using (System.Xml.XmlReader xmlReader = PririDex.Common.Helpers.SafeXmlReader.Create(sr))
                                {
                                    tmpFilters = (List<FilterAndGroups.FilterSetting>)ser.Deserialize(xmlReader);
                                }
                            }
                            catch { }

                            if (tmpFilters is not null)
                            {
                                gridState.Filters = tmpFilters;
                            }
                        }
                    }
                }
            }

            // An empty group list becomes null, so callers see a null Grouping rather than an
            // empty list.
            if (root?.Items?.Count == 0)
            {
                root = null;
            }
        }

        // Grouping and Sorting are overwritten here on every path that reaches this point,
        // including a JSON state that was not newer.
        gridState.Grouping = root?.Items;
        gridState.Sorting = sort?.Items;

        return gridState;
    }

    /// <summary>
    /// Turns sortkeys/key nodes into one flat GroupElement of column and direction pairs. Returns
    /// null when there are no nodes or no usable key.
    /// </summary>
    private static FilterAndGroups.GroupElement SortFromXml(XmlNodeList nodes)
    {
        FilterAndGroups.GroupElement returnVal = null;
        if (nodes.Count > 0)
        {
            returnVal = new FilterAndGroups.GroupElement();
            returnVal.Items = new List<FilterAndGroups.GroupElement>();
            var cols = new List<string>();
            for (int i = 0; i < nodes.Count; i++)
            {
                var att = nodes[i].Attributes;
                if (att is not null)
                {
                    // XmlConvert.DecodeName turns escaped name sequences such as "_x0020_" back
                    // into the characters they encode.
                    var colName = XmlConvert.DecodeName(att["colname"]?.Value);
                    var orderStr = att["order"]?.Value;

                    // Keys with a blank column or order, and any repeat of a column already seen,
                    // are skipped; the first occurrence wins.
                    if (!string.IsNullOrWhiteSpace(colName) && !string.IsNullOrWhiteSpace(orderStr) && !cols.Contains(colName))
                    {
                        cols.Add(colName);

                        // Enum.Parse accepts "Ascending", "Descending" or numbers, where 0 means
                        // Ascending and 1 means Descending. Any other text throws out of this
                        // method, because nothing here catches it.
                        System.ComponentModel.ListSortDirection direction =
                            (System.ComponentModel.ListSortDirection)System.Enum.Parse(typeof(System.ComponentModel.ListSortDirection), orderStr);

                        FilterAndGroups.GroupElement item = new FilterAndGroups.GroupElement();
                        item.ColumnName = colName;
                        item.SortOrder = direction;
                        returnVal.Items.Add(item);
                    }
                }
            }

            if (returnVal.Items.Count == 0)
            {
                returnVal = null;
            }
        }
        return returnVal;
    }

    /// <summary>
    /// Turns groups nodes into a GroupElement tree. Direct groupelement children become flat items,
    /// and nested groups elements become combined items.
    /// </summary>
    private static FilterAndGroups.GroupElement GroupFromXml(XmlNodeList nodes)
    {
        FilterAndGroups.GroupElement returnVal = null;
        if (nodes.Count > 0)
        {
            returnVal = new FilterAndGroups.GroupElement();
            returnVal.Items = new List<FilterAndGroups.GroupElement>();
            for (int i = 0; i < nodes.Count; i++)
            {
                for (int j = 0; nodes[i] is not null && j < nodes[i].ChildNodes.Count; j++)
                {
                    if (nodes[i].ChildNodes[j].Name == "groupelement")
                    {
                        var att = nodes[i].ChildNodes[j].Attributes;
                        if (att is not null)
                        {
                            // colname and sortorder must both be present. A missing attribute
                            // throws a NullReferenceException out of the method.
                            var colName = XmlConvert.DecodeName(att["colname"].Value);
                            var orderStr = att["sortorder"].Value;
                            //DescendSortOrder = '2'
                            System.ComponentModel.ListSortDirection direction = orderStr == "1" ? System.ComponentModel.ListSortDirection.Ascending :
                                (System.ComponentModel.ListSortDirection)System.Enum.Parse(typeof(System.ComponentModel.ListSortDirection), orderStr);
                            // The stored codes are 1 for ascending and 2 for descending. "1" is
                            // mapped before Enum.Parse, because parsing it would give Descending.
                            // "2" parses to an undefined value 2 and is replaced here by
                            // Descending, while "0" parses to Ascending.
                            if (orderStr == "2")
                            {
                                direction = System.ComponentModel.ListSortDirection.Descending;
                            }
                            var item = new FilterAndGroups.GroupElement();
                            item.ColumnName = colName;
                            item.SortOrder = direction;
                            returnVal.Items.Add(item);
                        }
                    }
                    else if (nodes[i].ChildNodes[j].Name == "groups")
                    {
                        // The elements of a nested groups node are collected into a temporary
                        // GroupElement before they are attached to the result.
                        FilterAndGroups.GroupElement temp = new FilterAndGroups.GroupElement();
                        temp.Items = new List<FilterAndGroups.GroupElement>();
                        for (int k = 0; k < nodes[i].ChildNodes[j].ChildNodes.Count; k++)
                        {
                            var att = nodes[i].ChildNodes[j].ChildNodes[k].Attributes;
                            if (att is not null)
                            {
                                var colName = XmlConvert.DecodeName(att["colname"].Value);
                                var orderStr = att["sortorder"].Value;
                                //DescendSortOrder = '2'
                                System.ComponentModel.ListSortDirection direction = orderStr == "1" ? System.ComponentModel.ListSortDirection.Ascending :
                                    (System.ComponentModel.ListSortDirection)System.Enum.Parse(typeof(System.ComponentModel.ListSortDirection), orderStr);
                                if (orderStr == "2")
                                {
                                    direction = System.ComponentModel.ListSortDirection.Descending;
                                }
                                var item = new FilterAndGroups.GroupElement();
                                item.ColumnName = colName;
                                item.SortOrder = direction;
                                temp.Items.Add(item);
                            }
                        }
                        // A nested group with one element is flattened into a plain item, a group
                        // with several stays as one combined item, and an empty group is dropped.
                        if (temp.Items.Count == 1)
                        {
                            returnVal.Items.Add(temp.Items[0]);
                        }
                        else if (temp.Items.Count > 1)
                        {
                            returnVal.Items.Add(temp);
                        }
                    }
                }
            }
        }
        return returnVal;
    }

    /// <summary>
    /// Keeps the first column for each key and drops columns whose ColName is null, preserving
    /// input order.
    /// </summary>
    private static List<GridViewColumn> CheckDblColumns(List<GridViewColumn> input)
    {
        var returnVal = new List<GridViewColumn>();

        var uniqueFieldNames = new List<string>();

        for (int i = 0; i < input.Count; i++)
        {
            if (input[i].ColName is not null)
            {
                // The key is ColName, "-", ClassId, then any DateTimeFormat. Example: "NAME-12",
                // or "CREATED-12dd.MM.yyyy", so the same date column with two formats survives
                // twice.
                var key = input[i].ColName;
                key += "-" + input[i].ClassId;
                if (!string.IsNullOrEmpty(input[i].DateTimeFormat))
                {
                    key += input[i].DateTimeFormat;
                }
                if (!uniqueFieldNames.Contains(key))
                {
                    uniqueFieldNames.Add(key);
                    returnVal.Add(input[i]);
                }
            }
        }

        return returnVal;
    }

    /// <summary>
    /// Looks up the View element for viewName. For mobile lookups with no match, it also tries the
    /// original name with " - Mobile" appended at the end, which differs from the canonical form
    /// when a layout part is present.
    /// </summary>
    static XmlNodeList SelectSettingsResponseViewNodes(
        XmlElement documentElement,
        ref string viewName,
        string originalViewName,
        bool mobile)
    {
        XmlNodeList nl = documentElement.SelectNodes("/Views/View[@Viewname=" + HelpFunctions.XPathLiteral(viewName) + "]");
        string originalMobileViewName = originalViewName + " - Mobile";

        // The second lookup runs only when the first name differs from both the original name and
        // its suffixed form, so the same query is never repeated.
        if (mobile && (nl is null || nl.Count <= 0)
            && !string.Equals(viewName, originalViewName, StringComparison.Ordinal)
            && !string.Equals(viewName, originalMobileViewName, StringComparison.Ordinal))
        {
            nl = documentElement.SelectNodes("/Views/View[@Viewname=" + HelpFunctions.XPathLiteral(originalMobileViewName) + "]");
            if (nl is not null && nl.Count > 0)
            {
                // Reports the name that matched back to the caller, so later lookups of child
                // settings use that View element.
                viewName = originalMobileViewName;
            }
        }

        return nl;
    }

    /// <summary>
    /// Normalizes a view name for settings lookup: it strips the data-source part, rewrites the RTC
    /// prefix, and for mobile inserts " - Mobile" before any layout part.
    /// </summary>
    static string GetCanonicalSettingsResponseViewName(string viewName, bool mobile)
    {
        // Everything from the first " - $" onward is dropped before the other rules run.
        int subviewDataSourceIndex = viewName.IndexOf(" - $", StringComparison.Ordinal);
        if (subviewDataSourceIndex >= 0)
        {
            viewName = viewName.Substring(0, subviewDataSourceIndex);
        }

        if (viewName.StartsWith("RTC.", StringComparison.Ordinal))
        {
            viewName = "RTC" + viewName.Substring(4);
        }

        // Names starting with "_classdefaults_" are returned without a mobile suffix, even for
        // mobile lookups.
        if (viewName.StartsWith("_classdefaults_", StringComparison.Ordinal))
        {
            return viewName;
        }

        int layoutPartIndex = viewName.IndexOf("(LL", StringComparison.Ordinal);
        // A layout part exists only when a ")" follows the first "(LL"; without it the whole name
        // counts as the plain name.
        bool hasLayoutPart = layoutPartIndex >= 0 && viewName.IndexOf(")", layoutPartIndex, StringComparison.Ordinal) > layoutPartIndex;
        string viewNameWithoutLayout = hasLayoutPart
            ? viewName.Substring(0, layoutPartIndex)
            : viewName;

        // Desktop names keep their layout part unchanged.
        if (!mobile)
        {
            return viewName;
        }

        // Example: "RTC.Orders(LL2) - $src" for mobile becomes "RTC.Orders(LL2)", then
        // "RTCOrders(LL2)", and finally "RTCOrders - Mobile(LL2)".
        return viewNameWithoutLayout + " - Mobile" + (hasLayoutPart ? viewName.Substring(layoutPartIndex) : string.Empty);
    }

    /// <summary>
    /// Reads the EffectiveDateOnly and NewestRevision flags from the ViewSettings node of the
    /// chosen view. Returns null for blank XML or when no ViewSettings node exists after the mobile
    /// fallbacks.
    /// </summary>
    public static ViewSettingsObject ExtractViewSettingsFromXml(string xml, string viewName, bool mobile)
    {
        ViewSettingsObject returnObj = null;
        string originalViewName = GetCanonicalSettingsResponseViewName(viewName, mobile: false);
        viewName = GetCanonicalSettingsResponseViewName(viewName, mobile);

        if (!string.IsNullOrWhiteSpace(xml))
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);

            if (doc.DocumentElement is not null)
            {
                XmlNodeList nl;

                XmlNode parentNode = null;
                nl = SelectSettingsResponseViewNodes(doc.DocumentElement, ref viewName, originalViewName, mobile);

                var version = string.Empty;
                if (nl is not null && nl.Count > 0 && nl[0] is not null)
                {
                    version = nl[0]?.Attributes?["Version"]?.Value;
                }
                // A mobile request without a View element is retried as a desktop request.
                if (mobile)
                {
                    if (nl is null || nl.Count <= 0)
                    {
                        return ExtractViewSettingsFromXml(xml, originalViewName, false);
                    }
                }

                // For version "2", a mobile view that has no ViewSettings node of its own also
                // falls back to the desktop view.
                if (!string.IsNullOrEmpty(version) && version == "2")
                {
                    nl = doc.DocumentElement.SelectNodes("/Views/View[@Viewname=" + HelpFunctions.XPathLiteral(viewName) + "]/ViewSettings");
                    if (nl is not null && nl.Count > 0)
                    {
                        parentNode = nl[0];
                    }
                    else if (mobile)
                    {
                        XmlNodeList testNodes = doc.DocumentElement.SelectNodes("/Views/View[@Viewname=" + HelpFunctions.XPathLiteral(viewName) + "]/ViewSettings");
                        if (testNodes is null || testNodes.Count == 0)
                        {
                            return ExtractViewSettingsFromXml(xml, originalViewName, false);
                        }
                    }
                }
                else if (mobile)
                {
                    XmlNodeList testNodes = doc.DocumentElement.SelectNodes("/Views/View[@Viewname=" + HelpFunctions.XPathLiteral(viewName) + "]/ViewSettings");
                    if (testNodes is null || testNodes.Count == 0)
                    {
                        return ExtractViewSettingsFromXml(xml, originalViewName, false);
                    }
                }

                // The general lookup covers other versions and desktop views. For version "2" it
                // is reached only when the mobile check above did not already return.
                if (parentNode is null)
                {
                    nl = doc.DocumentElement.SelectNodes("/Views/View[@Viewname=" + HelpFunctions.XPathLiteral(viewName) + "]/ViewSettings");
                    if (nl is not null && nl.Count > 0)
                    {
                        parentNode = nl[0];
                    }
                }

                // Each flag is true only when its attribute equals "1"; a missing attribute or any
                // other value gives false.
                if (parentNode is not null)
                {
                    returnObj = new ViewSettingsObject();
                    XmlAttribute att = parentNode.Attributes?["EffectiveDateOnly"];
                    if (att is null || att.Value is not null)
                    {
                        returnObj.ShowOnlyValid = parentNode.Attributes?["EffectiveDateOnly"]?.Value == "1";
                    }
                    att = parentNode.Attributes?["NewestRevision"];
                    if (att is null || att.Value is not null)
                    {
                        returnObj.ShowOnlyNewestVersion = parentNode.Attributes?["NewestRevision"]?.Value == "1";
                    }
                }
            }
        }

        return returnObj;
    }

    /// <summary>
    /// Returns the column list of a view. For desktop, the legacy GridViewColumn XML nodes take
    /// precedence, and the version "2" JSON ColumnSettings is used only when no legacy node yields
    /// a column.
    /// </summary>
    private static List<GridViewColumn> ExtractGridViewColumnsFromXml(string xml, string viewName, bool mobile)
    {
        var originalViewName = GetCanonicalSettingsResponseViewName(viewName, mobile: false);
        viewName = GetCanonicalSettingsResponseViewName(viewName, mobile);

        List<GridViewColumn> retVal = new();

        if (!string.IsNullOrWhiteSpace(xml))
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);

            List<GridViewColumn> newHdrs = null;

            if (doc.DocumentElement is not null)
            {
                XmlNodeList nl;

                nl = SelectSettingsResponseViewNodes(doc.DocumentElement, ref viewName, originalViewName, mobile);

                var version = string.Empty;
                if (nl is not null && nl.Count > 0 && nl[0] is not null)
                {
                    version = nl[0]?.Attributes?["Version"]?.Value;
                }
                if (mobile)
                {
                    if (nl is null || nl.Count <= 0)
                    {
                        return ExtractGridViewColumnsFromXml(xml, originalViewName, false);
                    }
                }

                if (!string.IsNullOrEmpty(version) && version == "2")
                {
                    // ColumnSettings holds Base64 of UTF-8 JSON for a GridViewColumn list, with
                    // the column type carried by ColumnTypeToken.
                    nl = doc.DocumentElement.SelectNodes("/Views/View[@Viewname=" + HelpFunctions.XPathLiteral(viewName) + "]/WebGridViewSettings");

                    if (nl is not null && nl.Count > 0 && nl[0] is not null && nl[0].Attributes is not null
                        && nl[0]?.Attributes?["ColumnSettings"] is not null)
                    {
                        var columnSettings = nl[0]?.Attributes?["ColumnSettings"]?.Value;
                        if (!string.IsNullOrEmpty(columnSettings))
                        {
                            columnSettings = System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(columnSettings));
                        }
                        if (!string.IsNullOrEmpty(columnSettings))
                        {
                            try
                            {
                                retVal = JsonSerializer.Deserialize<List<GridViewColumn>>(columnSettings);
                            }
                            catch { }
                        }
                        // A JSON column with a blank width and AutoSizeColumn "0" is switched to
                        // auto size.
                        for (int j = 0; j < retVal.Count; j++)
                        {
                            if (string.IsNullOrWhiteSpace(retVal[j].Width) && retVal[j].AutoSizeColumn == "0")
                            {
                                retVal[j].AutoSizeColumn = "1";
                            }
                        }
                        // Desktop JSON columns are set aside in newHdrs and retVal restarts empty.
                        // Mobile JSON columns stay in retVal, and the legacy XML columns are
                        // appended after them.
                        if (retVal.Count > 0 && !mobile)
                        {
                            newHdrs = retVal;
                            retVal = new List<GridViewColumn>();
                        }
                    }
                    else if (mobile)
                    {
                        // When version "2" has no ColumnSettings, a mobile view without legacy
                        // column nodes falls back to the desktop view.
                        XmlNodeList testNodes = doc.DocumentElement.SelectNodes("/Views/View[@Viewname=" + HelpFunctions.XPathLiteral(viewName) + "]/GridViewSettings/Columns/GridViewColumn");
                        if (testNodes is null || testNodes.Count == 0)
                        {
                            return ExtractGridViewColumnsFromXml(xml, originalViewName, false);
                        }
                    }
                }
                else if (mobile)
                {
                    XmlNodeList testNodes = doc.DocumentElement.SelectNodes("/Views/View[@Viewname=" + HelpFunctions.XPathLiteral(viewName) + "]/GridViewSettings/Columns/GridViewColumn");
                    if (testNodes is null || testNodes.Count == 0)
                    {
                        return ExtractGridViewColumnsFromXml(xml, originalViewName, false);
                    }
                }

                // Each legacy GridViewColumn node becomes a column. Attributes that are absent
                // leave the property null, or 0 for the numeric ones.
                nl = doc.DocumentElement.SelectNodes("/Views/View[@Viewname=" + HelpFunctions.XPathLiteral(viewName) + "]/GridViewSettings/Columns/GridViewColumn");

                for (int i = 0; nl is not null && i < nl.Count; i++)
                {
                    var parentNode = nl[i];
                    if (parentNode is not null && parentNode.Attributes is not null)
                    {
                        var newHdr = new GridViewColumn();
                        if (parentNode.Attributes["Index"]?.Value is not null)
                        {
                            // Index and ClassId use int.Parse, so a non-numeric value throws out
                            // of the method.
                            newHdr.Index = int.Parse(parentNode.Attributes["Index"].Value);
                        }
                        if (parentNode.Attributes["ColName"]?.Value is not null)
                        {
                            newHdr.ColName = parentNode.Attributes["ColName"].Value;
                        }
                        if (parentNode.Attributes["Display"]?.Value is not null)
                        {
                            newHdr.Display = parentNode.Attributes["Display"].Value;
                        }
                        if (parentNode.Attributes["TextAlign"]?.Value is not null)
                        {
                            newHdr.TextAlign = parentNode.Attributes["TextAlign"].Value;
                        }
                        if (parentNode.Attributes["Width"]?.Value is not null)
                        {
                            newHdr.Width = parentNode.Attributes["Width"].Value;
                        }
                        if (parentNode.Attributes["ClassId"]?.Value is not null)
                        {
                            newHdr.ClassId = int.Parse(parentNode.Attributes["ClassId"].Value);
                        }
                        if (parentNode.Attributes["ClassKey"]?.Value is not null)
                        {
                            newHdr.ClassKey = parentNode.Attributes["ClassKey"].Value;
                        }
                        if (parentNode.Attributes["IndicatorColor"]?.Value is not null)
                        {
                            newHdr.IndicatorColor = parentNode.Attributes["IndicatorColor"].Value;
                        }
                        if (parentNode.Attributes["FilterGroupMode"]?.Value is not null)
                        {
                            newHdr.FilterGroupMode = parentNode.Attributes["FilterGroupMode"].Value;
                        }
                        if (parentNode.Attributes["DateTimeFormat"]?.Value is not null)
                        {
                            newHdr.DateTimeFormat = parentNode.Attributes["DateTimeFormat"].Value;
                        }
                        if (parentNode.Attributes["OpenLinkList"]?.Value is not null)
                        {
                            newHdr.OpenLinkList = parentNode.Attributes["OpenLinkList"].Value;
                        }
                        if (parentNode.Attributes["SumColumn"]?.Value is not null)
                        {
                            newHdr.SumColumn = parentNode.Attributes["SumColumn"].Value;
                        }
                        if (parentNode.Attributes["GroupInterval"]?.Value is not null)
                        {
                            newHdr.GroupInterval = parentNode.Attributes["GroupInterval"].Value;
                        }
                        if (parentNode.Attributes["HideWhenGrouped"]?.Value is not null)
                        {
                            newHdr.HideWhenGrouped = parentNode.Attributes["HideWhenGrouped"].Value;
                        }
                        if (parentNode.Attributes["FilterUnread"]?.Value is not null)
                        {
                            newHdr.FilterUnread = parentNode.Attributes["FilterUnread"].Value;
                        }
                        if (parentNode.Attributes["FilterDelete"]?.Value is not null)
                        {
                            newHdr.FilterDelete = parentNode.Attributes["FilterDelete"].Value;
                        }
                        if (parentNode.Attributes["MultiLine"]?.Value is not null)
                        {
                            newHdr.MultiLine = parentNode.Attributes["MultiLine"].Value;
                        }
                        if (parentNode.Attributes["ComboFilter"]?.Value is not null)
                        {
                            newHdr.ComboFilter = parentNode.Attributes["ComboFilter"].Value;
                        }
                        if (parentNode.Attributes["ComboFilterSort"]?.Value is not null)
                        {
                            newHdr.ComboFilterSort = parentNode.Attributes["ComboFilterSort"].Value;
                        }
                        if (parentNode.Attributes["AggFunc"]?.Value is not null)
                        {
                            newHdr.AggFunc = parentNode.Attributes["AggFunc"].Value;
                        }
                        if (parentNode.Attributes["AutoSizeColumn"]?.Value is not null)
                        {
                            newHdr.AutoSizeColumn = parentNode.Attributes["AutoSizeColumn"].Value;
                        }
                        // Example: Width "0" or "-5" turns on auto size, while a non-numeric width
                        // is left as it is.
                        if (!string.IsNullOrEmpty(newHdr.Width) && int.TryParse(newHdr.Width, out int width) && width <= 0)
                        {
                            newHdr.AutoSizeColumn = "1";
                        }

                        retVal.Add(newHdr);
                    }
                }
            }

            // Legacy columns win whenever at least one was read, or when there is no JSON list;
            // otherwise the set-aside JSON columns are returned. Either way duplicates are
            // removed.
            return CheckDblColumns(retVal.Count > 0 || newHdrs is null ? retVal : newHdrs);
        }

        // Blank XML yields an empty list.
        return CheckDblColumns(retVal);
    }
}
