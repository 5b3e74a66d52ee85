/*
 * Parses an XML definition of profile-card rights into condition trees, one per right type, and
 * renders each tree as an expression string. LoadRightsFromXml fills a caller-owned dictionary
 * keyed by right type, merging into existing entries. LoadRightsFromChildNodes then walks GROUP
 * and ROW elements recursively, building nested groups and leaf rows. Every row and group keeps a
 * reference to its OadfRight, so rendering can reach the right's Class and ClassManager. ToString
 * passes a shared columnsList through all items so the caller gets back the column names the
 * expression uses.
 */
using PririDex.Common.Enum;
using PririDex.Common.Objects.Seltavan;
using System.Xml;

namespace PririDex.Common.Objects.ProfileCard;

/// <summary>
/// Class and ClassManager are captured here so rows built under this right can check, while
/// rendering, whether a condition value names a column of that class.
/// </summary>
public class OadfRight(Class c, ClassManager cm)
{
    /// <summary>
    /// The loader sets this from the TAPE attribute and also uses it as the dictionary key; only
    /// Editable changes the flag passed to items when rendering.
    /// </summary>
    public PcRightType RightType { get; set; }
    public Class Class { get; private set; } = c;
    public ClassManager ClassManager { get; private set; } = cm;

    /// <summary>
    /// Top-level condition entries in document order; each entry wraps either a single row or a
    /// nested group.
    /// </summary>
    public List<OadfGroupItem> Items { get; set; } = [];

    /// <summary>
    /// Concatenates each item's text, marking the first and last entry so items can open and close
    /// the outer parentheses. The third argument is true only for the Editable right. columnsList
    /// is shared across all items so referenced columns pile up in one list. An empty Items list
    /// yields an empty string.
    /// </summary>
    public string ToString(ref List<string> columnsList)
    {
        var data = string.Empty;

        for (var i = 0; i < Items.Count; i++)
        {
            data += Items[i].ToString(i == 0, i == (Items.Count - 1), RightType == PcRightType.Editable, ref columnsList);
        }

        return data;
    }

    /// <summary>
    /// Uses a throwaway column list when only the text is wanted.
    /// </summary>
    public override string ToString()
    {
        var columnsList = new List<string>();
        return ToString(ref columnsList);
    }

    /// <summary>
    /// Reuses an existing entry for a right type, so repeated elements of the same type, or
    /// repeated calls, append to the same Items list. Null or empty xml leaves data untouched.
    /// Malformed XML makes LoadXml throw, and nothing here catches it.
    /// </summary>
    public static void LoadRightsFromXml(ref Dictionary<PcRightType, OadfRight> data, string xml, ClassManager cm, Class c)
    {
        if (string.IsNullOrEmpty(xml))
        {
            return;
        }

        var doc = new XmlDocument();
        doc.LoadXml(xml);
        if (doc.DocumentElement == null)
        {
            return;
        }

        for (var i = 0; i < doc.DocumentElement.ChildNodes.Count; i++)
        {
            var xmlNode = doc.DocumentElement.ChildNodes[i];
            if (xmlNode == null)
            {
                continue;
            }
            // Nodes without attributes, such as text or comment nodes, give null here and are
            // skipped.
            var right = xmlNode.Attributes?["TAPE"]?.Value;
            if (string.IsNullOrWhiteSpace(right))
            {
                continue;
            }

            // Conditioned serves only as a "not recognized" marker: any TAPE value other than the
            // four exact, case-sensitive names is skipped below.
            var compType = PcRightType.Conditioned;
            if (right == "INVISIBLE")
            {
                compType = PcRightType.Invisible;
            }
            else if (right == "VISIBLE")
            {
                compType = PcRightType.Visible;
            }
            else if (right == "EDITABLE")
            {
                compType = PcRightType.Editable;
            }
            else if (right == "REQUIRED")
            {
                compType = PcRightType.Required;
            }

            if (compType == PcRightType.Conditioned)
            {
                continue;
            }

            OadfRight oRight;
            if (data.TryGetValue(compType, out OadfRight? value))
            {
                oRight = value;
            }
            else
            {
                oRight = new OadfRight(c, cm) { RightType = compType };
                data.Add(compType, oRight);
            }

            LoadRightsFromChildNodes(oRight, oRight.Items, xmlNode.ChildNodes);
        }
    }

    /// <summary>
    /// Appends to lst in document order. GROUP becomes a nested group filled from its own children,
    /// ROW becomes a leaf condition, and any other node name is ignored. right is passed down
    /// unchanged, so every row and group at any depth refers to the same OadfRight.
    /// </summary>
    private static void LoadRightsFromChildNodes(OadfRight right, List<OadfGroupItem> lst, XmlNodeList nodes)
    {
        for (var i = 0; i < nodes.Count; i++)
        {
            if (nodes[i] == null)
            {
                continue;
            }

            if (nodes[i]?.Name == "GROUP")
            {
                var connectorStr = nodes[i]?.Attributes?["CONNECTOR"]?.Value;
                // A group without CONNECTOR is dropped together with all of its children.
                if (string.IsNullOrWhiteSpace(connectorStr))
                {
                    continue;
                }

                // A CONNECTOR value other than exactly AND or OR leaves the connector at its
                // default.
                var group = new OadfGroup(right);
                if (connectorStr == "AND")
                {
                    group.Connector = ConditionConnector.And;
                }
                else if (connectorStr == "OR")
                {
                    group.Connector = ConditionConnector.Or;
                }

                var groupItem = new OadfGroupItem()
                {
                    OadfGroup = group
                };

                var childNodes = nodes[i]?.ChildNodes;
                if (childNodes != null)
                {
                    LoadRightsFromChildNodes(right, groupItem.OadfGroup.Items, childNodes);
                }
                // Groups with no accepted children are not added, so an empty GROUP element
                // disappears from the tree.
                if (groupItem.OadfGroup.Items.Count > 0)
                {
                    lst.Add(groupItem);
                }
            }
            else if (nodes[i]?.Name == "ROW")
            {
                var connectorStr = nodes[i]?.Attributes?["CONNECTOR"]?.Value;
                var colorStr = nodes[i]?.Attributes?["COLOR"]?.Value;
                // As with groups, a row that lacks CONNECTOR is skipped entirely, even if its
                // other attributes are set.
                if (string.IsNullOrWhiteSpace(connectorStr))
                {
                    continue;
                }

                var row = new OadfRow(right);
                if (connectorStr == "AND")
                {
                    row.Connector = ConditionConnector.And;
                }
                else if (connectorStr == "OR")
                {
                    row.Connector = ConditionConnector.Or;
                }

                var columnName = nodes[i]?.Attributes?["COL_NAME"]?.Value;

                // Operator names must match exactly; a missing or unknown OPERATOR leaves the
                // default operator.
                var operatorStr = nodes[i]?.Attributes?["OPERATOR"]?.Value;
                if (!string.IsNullOrWhiteSpace(operatorStr))
                {
                    if (operatorStr == "Equal")
                    {
                        row.Operator = ConditionOperator.Equal;
                    }
                    else if (operatorStr == "NotEqual")
                    {
                        row.Operator = ConditionOperator.NotEqual;
                    }
                    else if (operatorStr == "LowerOrEqual")
                    {
                        row.Operator = ConditionOperator.LowerOrEqual;
                    }
                    else if (operatorStr == "GreaterOrEqual")
                    {
                        row.Operator = ConditionOperator.GreaterOrEqual;
                    }
                    else if (operatorStr == "Lower")
                    {
                        row.Operator = ConditionOperator.Lower;
                    }
                    else if (operatorStr == "Greater")
                    {
                        row.Operator = ConditionOperator.Greater;
                    }
                    else if (operatorStr == "Like")
                    {
                        row.Operator = ConditionOperator.Like;
                    }
                    else if (operatorStr == "NotLike")
                    {
                        row.Operator = ConditionOperator.NotLike;
                    }
                }

                // COLOR must parse as an integer; otherwise Color stays null, and the row does not
                // use the color form when rendering.
                if (!string.IsNullOrWhiteSpace(colorStr) && int.TryParse(colorStr, out var color))
                {
                    row.Color = color;
                }

                var value = nodes[i]?.Attributes?["VALUE"]?.Value;

                // A missing COL_NAME becomes an empty name; VALUE may stay null, and rendering
                // turns that into an empty literal.
                row.ColumnName = columnName ?? string.Empty;
                row.Value = value;

                var groupItem = new OadfGroupItem()
                {
                    OadfRow = row
                };

                lst.Add(groupItem);
            }
        }
    }
}
