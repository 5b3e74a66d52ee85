/*
 * Holds either a nested group or a single row, never both. Setting one of them to a non-null value
 * clears the other, while setting null leaves the other unchanged. ToString passes the flags and
 * the column list to whichever one is set, checking the row first. It yields an empty string when
 * neither is set.
 */
namespace PririDex.Common.Objects.ProfileCard;

public class OadfGroupItem
{
    private OadfGroup? _oadfGroup;
    private OadfRow? _oadfRow;

    public OadfGroup? OadfGroup
    {
        get { return _oadfGroup; }
        set
        {
            _oadfGroup = value;
            if (_oadfGroup != null)
            {
                _oadfRow = null;
            }
        }
    }

    public OadfRow? OadfRow
    {
        get { return _oadfRow; }
        set
        {
            _oadfRow = value;
            if (_oadfRow != null)
            {
                _oadfGroup = null;
            }
        }
    }

    public string ToString(bool firstItem, bool lastItem, bool testColor, ref List<string> columnList)
    {
        if (this.OadfRow != null)
            return this.OadfRow.ToString(firstItem, lastItem, testColor, ref columnList) ?? string.Empty;

        if (this.OadfGroup != null)
            return this.OadfGroup.ToString(firstItem, lastItem, testColor, ref columnList) ?? string.Empty;

        return string.Empty;
    }

    public override string? ToString()
    {
        List<string> testList = new List<string>();
        return ToString(false, false, false, ref testList);
    }

}
