/*
 * Reads one view's display-flag row from GO_VIEW_SETTINGS and copies its values into view options
 * or the selected-view XML. ReadRow runs on a caller-supplied command and picks the first owner id
 * in a precedence list that has a row. ReadRowByLogin joins USERS and falls back from the current
 * login to two fixed logins. Both return a case-insensitive map from column name to value, with
 * DBNull turned into null, or null when nothing matches. RowBackedOptions drives the column list,
 * map keys and XML attribute names, keeping all three in step.
 */
using System.Data;
using System.Globalization;
using Microsoft.Extensions.Configuration;
using PririDex.Common.Database;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Helpers;

namespace PririDex.Server.WebApi.Communication;

internal static class ViewSettingsRowOptions
{
    internal static IReadOnlyDictionary<string, object> ReadRow(
        Func<IDbCommand> freshCommand,
        string viewName,
        IReadOnlyList<int> ownerPrecedence)
    {
        var rows = new Dictionary<int, Dictionary<string, object>>();
        using (var command = freshCommand())
        {
            var placeholders = new List<string>();
            for (var index = 0; index < ownerPrecedence.Count; index++)
            {
                var placeholder = "@owner" + index.ToString(CultureInfo.InvariantCulture);
                placeholders.Add(placeholder);
                AddParameter(command, placeholder, DbType.Int32, ownerPrecedence[index]);
            }

            command.CommandText = "SELECT \"USER_ID\", " + ColumnList()
                + " FROM \"GO_VIEW_SETTINGS\" WHERE \"VIEWNAME\" = @viewName AND \"USER_ID\" IN ("
                + string.Join(", ", placeholders) + ")";
            AddParameter(command, "@viewName", DbType.String, viewName);

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Column 0 is USER_ID and the option columns follow from index 1 in
                // RowBackedOptions order; a second row for the same owner overwrites the first.
                var owner = Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture);
                var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                for (var index = 0; index < RowBackedOptions.Length; index++)
                {
                    var value = reader.GetValue(index + 1);
                    values[RowBackedOptions[index].Storage] = value == DBNull.Value ? null : value;
                }

                rows[owner] = values;
            }
        }

        // For precedence [42, 0], the row for 42 wins when both exist, and the row for 0 is used
        // only when 42 has none.
        foreach (var owner in ownerPrecedence)
        {
            if (rows.TryGetValue(owner, out var row))
            {
                return row;
            }
        }

        return null;
    }

    internal static IReadOnlyDictionary<string, object> ReadRowByLogin(
        IConfiguration configuration,
        string viewName,
        string currentLogin)
    {
        var sql = "SELECT U.\"LOGIN\", " + ColumnList("S.")
            + " FROM \"GO_VIEW_SETTINGS\" S INNER JOIN \"USERS\" U ON S.\"USER_ID\" = U.\"OBJECT_ID\""
            + " WHERE S.\"VIEWNAME\" = @1 AND U.\"LOGIN\" IN (@2, 'VIEWEINSTELLUNGEN', 'IXVONIX')";
        var parameters = new List<IDataParameter>
        {
            ConnectionManager.CreateParameter("@1", DbType.String, viewName.Length, ParameterDirection.Input, "VIEWNAME", viewName),
            ConnectionManager.CreateParameter("@2", DbType.String, currentLogin.Length, ParameterDirection.Input, "LOGIN", currentLogin)
        };
        var result = ConnectionManager.ReadDictionary(
            configuration.GetValue<string>("SeltavanConfiguration:ConnectionString"),
            sql,
            parameters);
        // A read error or an empty result gives null, the same as finding no matching row.
        if (result.Exception != null || result.Data == null || result.Data.Count == 0)
        {
            return null;
        }

        // Login matching is case-insensitive, so "ixvonix" still matches the IXVONIX row.
        foreach (var login in new[] { currentLogin }.Concat(FallbackLogins))
        {
            // The current login is tried first, then VIEWEINSTELLUNGEN, then IXVONIX; the first
            // login with a row supplies a copy of every option, with missing or DBNull columns set
            // to null.
            var row = result.Data.FirstOrDefault(candidate => candidate.TryGetValue("LOGIN", out var value)
                && string.Equals(Convert.ToString(value, CultureInfo.InvariantCulture), login, StringComparison.OrdinalIgnoreCase));
            if (row != null)
            {
                var rowBacked = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (var option in RowBackedOptions)
                {
                    rowBacked[option.Storage] = row.TryGetValue(option.Storage, out var value) && value != DBNull.Value
                        ? value
                        : null;
                }

                return rowBacked;
            }
        }

        return null;
    }

    /// <summary>
    /// A null row or an unreadable flag sets the matching option to null rather than false.
    /// </summary>
    internal static void ApplyToOptions(ViewDialogViewOptions options, IReadOnlyDictionary<string, object> row)
    {
        options.ShowClassIcons = ReadFlag(row, "SHOW_CLASS_ICON");
        options.ShowDocStatus = ReadFlag(row, "SHOW_STATUS_ICON");
        options.ShowOnlyNewestVersion = ReadFlag(row, "NEWEST_REVISION");
        options.ShowOnlyValid = ReadFlag(row, "EFFECTIVE_DATE_ONLY");
        options.SaveLastSelection = ReadFlag(row, "HOPOBJECT");
    }

    /// <summary>
    /// Only the first /Views/View/ViewSettings element is changed; empty input, or XML without that
    /// element, is returned as the same array.
    /// </summary>
    internal static byte[] ApplyToSelectedXml(byte[] selectedXml, IReadOnlyDictionary<string, object> row)
    {
        if (selectedXml.Length == 0)
        {
            return selectedXml;
        }

        var xmlText = System.Text.Encoding.UTF8.GetString(selectedXml);
        var document = SafeXmlReader.LoadXmlDocument(xmlText);
        if (document.SelectSingleNode("/Views/View/ViewSettings") is not System.Xml.XmlElement settings)
        {
            return selectedXml;
        }

        foreach (var option in RowBackedOptions)
        {
            var value = ReadFlag(row, option.Storage);
            // Each attribute takes its legacy name with "1", "0", or an empty string when the flag
            // is unknown.
            settings.SetAttribute(option.Legacy, value.HasValue ? (value.Value ? "1" : "0") : string.Empty);
        }

        return System.Text.Encoding.UTF8.GetBytes(PririDex.Common.DisplaySettings.HelpFunctions.ConvertXmlDocToString(document, true));
    }

    /// <summary>
    /// "Orders - Mobile" maps to "Orders", so a mobile response view shares the settings row stored
    /// under its plain name.
    /// </summary>
    internal static string ToRowViewName(string responseViewName)
    {
        return responseViewName.Replace(" - Mobile", string.Empty, StringComparison.Ordinal);
    }

    private static bool? ReadFlag(IReadOnlyDictionary<string, object> row, string column)
    {
        if (row == null || !row.TryGetValue(column, out var value) || value == null || value == DBNull.Value)
        {
            return null;
        }

        // Only a numeric 1 means true, while 0, 2 or -1 all give false; a value Convert cannot
        // turn into an integer throws.
        return Convert.ToInt32(value, CultureInfo.InvariantCulture) == 1;
    }

    /// <summary>
    /// With prefix "S." this yields S."SHOW_CLASS_ICON", S."SHOW_STATUS_ICON" and so on, in array
    /// order.
    /// </summary>
    private static string ColumnList(string prefix = "")
    {
        return string.Join(", ", RowBackedOptions.Select(option => prefix + "\"" + option.Storage + "\""));
    }

    private static void AddParameter(IDbCommand command, string name, DbType type, object value)
    {
        var parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.DbType = type;
        parameter.Value = value;
        command.Parameters.Add(parameter);
    }

    /// <summary>
    /// Pairs each database column with its attribute name in the view XML; the array order fixes
    /// the column order of both SELECT statements and the reader indexes in ReadRow.
    /// </summary>
    private static readonly (string Storage, string Legacy)[] RowBackedOptions =
    {
        ("SHOW_CLASS_ICON", "ShowClassIcon"),
        ("SHOW_STATUS_ICON", "ShowStatusIcon"),
        ("NEWEST_REVISION", "NewestRevision"),
        ("EFFECTIVE_DATE_ONLY", "EffectiveDateOnly"),
        ("HOPOBJECT", "HopObject")
    };

    private static readonly string[] FallbackLogins = { "VIEWEINSTELLUNGEN", "IXVONIX" };
}
