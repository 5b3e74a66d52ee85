/*
 * Holds one comparison condition and renders it as a piece of a boolean expression string. Its
 * place in the list decides whether it opens with "(" or with a connector, and whether it closes
 * with ")". Through the owning OadfRight's ClassManager and Class it decides whether Value names
 * another column or is a literal.
 */
using PririDex.Common.Enum;

namespace PririDex.Common.Objects.ProfileCard;

public class OadfRow(OadfRight right)
{
    private OadfRight Right { get; set; } = right;

    public string ColumnName { get; set; } = string.Empty;
    public ConditionConnector Connector { get; set; }
    public int? Color { get; set; }
    public ConditionOperator Operator { get; set; }
    public string? Value { get; set; }

    /// <summary>
    /// Example: a first item on column A with Equal and a non-column Value x, not last, gives "([A]
    /// == 'x'  ". With testColor on and Color 5, a later item gives "$ EvalColor([A] == 'x' , 5)
    /// ". A last item on B with NotEqual, an And connector and an empty Value gives "&amp;&amp; [B]
    /// != '' ) ".
    /// </summary>
    public string ToString(bool firstItem, bool lastItem, bool testColor, ref List<string> columnsList)
    {
        var data = string.Empty;

        if (firstItem)
        {
            data += "(";
        }
        else
        {
            // In color mode, a colored row is preceded by "$ " instead of its && or || connector.
            if (testColor && Color != null)
            {
                data += "$ ";
            }
            else if (Connector == ConditionConnector.And)
            {
                data += "&& ";
            }
            else if (Connector == ConditionConnector.Or)
            {
                data += "|| ";
            }
        }

        // ColumnName is added even when it is empty; the Contains check keeps each name to one
        // entry.
        if (!columnsList.Contains(ColumnName))
        {
            columnsList.Add(ColumnName);
        }


        if (testColor && Color != null)
        {
            data += "EvalColor(";
        }

        data += "[" + ColumnName + "] ";
        if (Operator == ConditionOperator.Equal)
        {
            data += "== ";
        }
        else if (Operator == ConditionOperator.NotEqual)
        {
            data += "!= ";
        }
        else if (Operator == ConditionOperator.LowerOrEqual)
        {
            data += "<= ";
        }
        else if (Operator == ConditionOperator.GreaterOrEqual)
        {
            data += ">= ";
        }
        else if (Operator == ConditionOperator.Lower)
        {
            data += "< ";
        }
        else if (Operator == ConditionOperator.Greater)
        {
            data += "> ";
        }
        else if (Operator == ConditionOperator.Like)
        {
            // Like and NotLike produce the same symbols as Equal and NotEqual.
            data += "== ";
        }
        else if (Operator == ConditionOperator.NotLike)
        {
            data += "!= ";
        }

        if (string.IsNullOrWhiteSpace(Value))
        {
            data += "'' ";
        }
        else if (Right.ClassManager.HasColumn(Right.Class, Value))
        {
            if (!columnsList.Contains(Value))
            {
                columnsList.Add(Value);
            }
            data += "[" + Value + "] ";
        }
        else
        {
            data += "'" + Value + "' ";
        }

        if (testColor && Color != null)
        {
            data += ", " + Color + ") ";
        }

        if (lastItem)
        {
            data += ")";
        }
        data += " ";

        return data;
    }

    public override string ToString()
    {
        var columnsList = new List<string>();
        return ToString(false, false, false, ref columnsList);
    }
}
