using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using PririDex.Common.Database;
using PririDex.Common.Objects.Seltavan;
using Telerik.DataSource;

namespace PririDex.Server.WebApi.Communication;

/// <summary>
/// SQL-Server expression builder for a Decimal Text column's numeric comparison value: the column's text with its
/// white space characters normalised and trimmed, validated as a number, its decimal separator normalised to the dot
/// per the loaded dot-decimal flag, and converted to <c>float</c>; an invalid value compares as 0.
/// Pure computation.
/// </summary>
internal static class NumericTextSortKeySql
{
    /// <summary>The white space characters other than the regular space.</summary>
    private static readonly int[] WhitespaceCodes = Enumerable.Range(0, 0x10000)
        .Where(code => code != ' ' && char.IsWhiteSpace((char)code)).ToArray();

    /// <summary>The class columns that carry a number format, excluding control types 24 and 13.</summary>
    internal const string NumberFormatQuery =
        @"SELECT ""CLASS_ID"", ""COL_NAME"", ""NUMBER_FORMAT"" FROM ""GO_PC_DATA"" WHERE ""NUMBER_FORMAT"" IS NOT NULL AND ""CONTROL_TYPE"" <> 24 AND ""CONTROL_TYPE"" <> 13";

    /// <summary>The grid view's dot-decimal setting.</summary>
    internal const string DotDecimalSettingQuery =
        @"SELECT S.""GO_VALUE"" FROM ""TN_SYSTEM_SETTINGS"" S, ""TN_S_PARAMETER"" C " +
        @"WHERE S.""OBJECT_ID"" = C.""OBJECT_ID"" AND S.""GO_APPLICATION"" = 'IXVONIXClient' " +
        @"AND S.""GO_SECTION"" = 'GridView' AND S.""GO_KEY"" = 'SummMitPunkt'";

    /// <summary>
    /// The numeric cast of a quoted column expression, reading ',' as the decimal separator unless
    /// <paramref name="dotDecimal"/> is set.
    /// </summary>
    public static string ForColumn(string quotedColumnExpression, bool dotDecimal)
    {
        // Under a binary collation each white space character is matched exactly; when the value holds one, every
        // white space character is replaced by a regular space before the value is trimmed at both ends.
        string normalized = $"{quotedColumnExpression} COLLATE Latin1_General_BIN";
        // One nested REPLACE per white space code point, so the generated expression is very long;
        // it is only used when the value contains such a character.
        foreach (int code in WhitespaceCodes)
        {
            normalized = $"REPLACE({normalized}, NCHAR({code}), N' ')";
        }

        string whitespaceOnly = string.Join(" + ", WhitespaceCodes.Select(code => $"NCHAR({code})"));
        string stripped = $"CASE WHEN {quotedColumnExpression} COLLATE Latin1_General_BIN "
            + $"LIKE N'%[' + {whitespaceOnly} + N']%' THEN LTRIM(RTRIM({normalized})) "
            + $"ELSE LTRIM(RTRIM({quotedColumnExpression})) END";
        // A binary collation keeps the LIKE character classes exact instead of following the
        // column's collation.
        string latin = $"{stripped} COLLATE Latin1_General_BIN";
        // In comma format dots are thousands separators and dropped, then the comma becomes the
        // decimal point: '1.234,5' becomes '1234.5'.
        string separated = dotDecimal
            ? $"REPLACE({stripped}, ',', '.')"
            : $"REPLACE(REPLACE({stripped}, '.', ''), ',', '.')";
        // Only digits, separators and a leading '-' are accepted; the separator checks reject values that would not
        // convert, such as several decimal separators or a leading dot in the comma format.
        string separatorError = dotDecimal
            ? $"{latin} NOT LIKE '%[,.]%[,.]%'"
            : $"{latin} NOT LIKE '%,%,%' AND {latin} NOT LIKE '%,%.%' AND {latin} NOT LIKE '.%' AND {latin} NOT LIKE '-.%'";
        // Accepts only digits, separators and a '-' in first position, needs at least one digit,
        // and sends everything else to 0 so CONVERT never fails.
        return $"CASE WHEN {latin} NOT LIKE '%[^-0-9,.]%' AND {latin} NOT LIKE '_%-%' AND {latin} LIKE '%[0-9]%' "
            + $"AND {separatorError} THEN CONVERT(float, {separated}) ELSE 0 END";
    }

    /// <summary>
    /// Loads the number format columns and the dot-decimal setting and builds the column flags from them;
    /// <c>null</c> when the number formats cannot be read.
    /// </summary>
    public static async Task<IReadOnlyDictionary<string, bool>?> LoadColumnsAsync(
        string connectionString,
        ClassManager classManager)
    {
        DataResult formats = await ConnectionManager.ReadDictionaryAsync(connectionString, NumberFormatQuery, null);

        // Without the number formats no columns can be flagged, so the whole map is withheld.
        if (formats.Exception != null || formats.Data == null)
        {
            return null;
        }

        DataResult setting = await ConnectionManager.ReadDictionaryAsync(connectionString, DotDecimalSettingQuery, null);
        // A missing or unreadable setting becomes an empty string, which leaves every column
        // unflagged.
        string? settingValue = setting.Data?.FirstOrDefault()?.GetValueOrDefault("GO_VALUE")?.ToString();
        settingValue ??= string.Empty;
        var columns = new List<(int ClassId, string ColumnName, string? NumberFormat)>();

        foreach (Dictionary<string, object?> row in formats.Data!)
        {
            // Rows whose class id does not parse are dropped; so are rows without a column name.
            if (!int.TryParse(row.GetValueOrDefault("CLASS_ID")?.ToString(), out int classId))
            {
                continue;
            }

            string? columnName = row.GetValueOrDefault("COL_NAME")?.ToString();

            if (columnName?.Length > 0)
            {
                columns.Add((classId, columnName, row.GetValueOrDefault("NUMBER_FORMAT")?.ToString()));
            }
        }

        return BuildColumnMap(
            columns,
            settingValue,
            (classId, columnName) => classManager.GetColumn(classManager.GetClass(classId), columnName)?.ClassId);
    }

    /// <summary>
    /// The flags table keyed 'K&lt;ClassId&gt;_&lt;ColName&gt;' case insensitively: a column with a number format is
    /// flagged when the dot-decimal setting holds '&lt;DeclaringClassId&gt;.&lt;ColName&gt;', the declaring class
    /// falling back to the column's own class.
    /// </summary>
    internal static IReadOnlyDictionary<string, bool> BuildColumnMap(
        IEnumerable<(int ClassId, string ColumnName, string? NumberFormat)> rows,
        string dotDecimalSetting,
        Func<int, string, int?> declaringClassId)
    {
        HashSet<string> enabled = NumberFormatHelper.ParseDotDecimalKeys(dotDecimalSetting);
        var columns = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        foreach (var (classId, columnName, numberFormat) in rows)
        {
            // Columns with a blank number format get no entry at all, as opposed to a false flag.
            if (string.IsNullOrWhiteSpace(numberFormat))
            {
                continue;
            }

            int definingClassId = declaringClassId(classId, columnName) ?? classId;
            // The key uses the row's own class, while the setting is matched against the declaring
            // class, so inherited columns share one flag; a later row for the same key overwrites
            // an earlier one.
            columns[$"K{classId}_{columnName}"] = enabled.Contains($"{definingClassId}.{columnName}");
        }

        return columns;
    }
}
