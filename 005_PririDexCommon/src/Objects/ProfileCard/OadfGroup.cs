/*
 * Builds an expression string for a group whose items each hold a nested group or a row. The first
 * group in a sequence opens with a bracket; a later group starts with a connector prefix. Each
 * item writes itself in order, with its own first and last flags, and the last group closes the
 * bracket. The column list is passed by reference down through every item.
 */
using PririDex.Common.Enum;

namespace PririDex.Common.Objects.ProfileCard;

public class OadfGroup
{
    public ConditionConnector Connector { get; set; }
    public List<OadfGroupItem> Items { get; set; } = new List<OadfGroupItem>();
    OadfRight Right { get; set; }
    public int? Color { get; set; }

    public OadfGroup(OadfRight r)
    {
        this.Right = r;
    }

    

    public string ToString(bool firstItem, bool lastItem, bool testColor, ref List<string> columnList)
    {
        string retVal=string.Empty;

        if (firstItem)
            retVal += "(";
        else
        {
            // With color testing on, a colored group gets "$ " instead of its connector; otherwise
            // And gives "&& ", Or gives "|| ", and any other value gives nothing.
            if (testColor && Color.HasValue)
                retVal += "$ ";
            else
                switch (Connector)
                {
                    case ConditionConnector.And:
                        retVal += "&& ";
                        break;
                    case ConditionConnector.Or:
                        retVal += "|| ";
                        break;
                    default:
                        break;
                }
        }

        // A colored group wraps its items in EvalColor and turns color testing off for them, so a
        // nested group is not wrapped again. For example, a non-first group with Color 3 writes "$
        // EvalColor(", then its items, then ", 3)".
        bool colorFound = testColor;
        if (testColor && Color.HasValue)
        {
            colorFound = false;
            retVal += "EvalColor(";
        }
        
        for (int i = 0; i < Items.Count; i++)
            retVal += Items[i].ToString(i == 0 ? true : false, i == Items.Count - 1 ? true : false, colorFound, ref columnList);

        if (testColor && Color.HasValue)
            retVal += ", " + Color.ToString()+")";

        if (lastItem)
            retVal += ")";
        
        return retVal;
    }

    public override string? ToString()
    {
        List<string> testList = new List<string>();
        return ToString(false, false, false, ref testList);
    }
}
