using System.Text;
using PririDex.Common.DisplaySettings;
using GridViewColumn = PririDex.Common.Objects.GridViewColumn;

namespace PririDex.Common.Requests;

/// <summary>
/// The grid (Dts) form of opening a list view: adds the display options and sub-queries the
/// SQL is built with. DatabaseViewName names the generated view once the server has made one.
/// </summary>
public class OpenViewAdvancedDtsRequest : OpenViewAdvancedJsonRequest
{
    public ViewDialogViewIdentity? SettingsIdentity { get; set; }
    public string? DatabaseViewName { get; set; }
    public ViewSettingsObject? ViewSettingsObject { get; set; }
    public List<string>? SubQueryXml { get; set; }
    public bool? ClearCache { get; set; }

    /// <summary>
    /// Identifies the SQL this request leads to: view, query, sub-queries, the columns and the
    /// options that change the rows. The object id is left out, because it is put into the SQL
    /// afterwards; the generated view name is left out, because the server fills it in.
    /// </summary>
    public string GetHash()
    {
        var sb = new StringBuilder();
        sb.Append(ViewName).Append(',').Append(ViewQuery).Append(',');
        sb.Append(IsMobile == true).Append(',');
        if (ViewQueryRequest != null) sb.Append(ViewQueryRequest.GetHash()).Append(',');
        if (SubQueryXml != null)
            foreach (var subQuery in SubQueryXml) sb.Append(subQuery).Append(',');
        if (ViewSettings != null)
            foreach (var column in ViewSettings) sb.Append(column.ColName).Append('|').Append(column.ClassId).Append(',');
        if (ViewSettingsObject != null)
            sb.Append(ViewSettingsObject.ShowOnlyValid).Append(',')
              .Append(ViewSettingsObject.ShowOnlyNewestVersion).Append(',')
              .Append(ViewSettingsObject.ShowRecycled).Append(',')
              .Append(ViewSettingsObject.NaturalSort).Append(',');

        return PririDex.Common.Objects.HelpFunctions.GetHashString(Constants.Version.Value + "," + sb);
    }
}
