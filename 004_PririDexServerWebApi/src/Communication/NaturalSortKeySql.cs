using System;
using System.Collections.Generic;
using System.Linq;
using PririDex.Common.Database;
using PririDex.Common.Objects.Seltavan;

namespace PririDex.Server.WebApi.Communication;

/// <summary>
/// SQL-Server expression builder for the natural sort key of a text column that holds decimal numbers: commas are
/// normalised to dots, the value is split into six dot-delimited sections, pure digit sections of up to nine digits
/// are right-aligned into ten digits and every other section gets a 'Z' prefix, so that the lexicographic sort
/// reproduces the numeric order. Pure computation.
/// </summary>
internal static class NaturalSortKeySql
{
    /// <summary>Number of dot-delimited sections the natural sort key is built from.</summary>
    public const int SectionCount = 6;

    /// <summary>Collation the sort keys compare under, case insensitive and accent sensitive.</summary>
    public const string TextCollation = "Latin1_General_CI_AS";

    /// <summary>
    /// The key expression of a quoted column expression: the value's commas normalised to dots, split into six
    /// dot-delimited sections, each section encoded, and the delimiter between two sections left out once the value
    /// has ended. A NULL or empty value yields NULL.
    /// </summary>
    public static string ForColumn(string quotedColumnExpression)
    {
        static string Normalized(string node) =>
            $"REPLACE({node}, ',', '.')";
        // Appending six dots guarantees every CHARINDEX finds a delimiter even when the value has
        // fewer sections.
        string padded = $"({Normalized(quotedColumnExpression)} + CAST('......' AS varchar(max)))";
        var positions = BuildPositions(padded);
        var sections = BuildSections(Normalized(quotedColumnExpression), padded, positions);

        // Each later section is joined with a dot only while its preceding delimiter lies inside
        // the real value, so padding dots never reach the key; for example '1,5' becomes
        // '0000000001.0000000005'.
        string key = Encode(sections[0]);
        for (int i = 1; i < SectionCount; ++i)
        {
            key += $" + CASE WHEN {positions[i - 1]} >= LEN({Normalized(quotedColumnExpression)}) + 1"
                + $" THEN '' ELSE '.' + {Encode(sections[i])} END";
        }

        // The NULL and empty test uses the raw column, before any replacement.
        return $"CASE WHEN {quotedColumnExpression} IS NULL OR {quotedColumnExpression} = '' THEN NULL"
            + $" ELSE {key} END COLLATE {TextCollation}";
    }

    /// <summary>
    /// A <c>CASE</c> expression over <paramref name="quotedColumnExpression"/> returning, per class ID of the map, its
    /// display name expression; keys outside the map yield an empty name.
    /// </summary>
    public static string ClassDisplayNameCase(
        string quotedColumnExpression,
        IReadOnlyList<(int ClassId, string DisplayName)> map)
    {
        // With no map entries every row gets the same empty name, typed as nvarchar under the
        // shared collation.
        if (map.Count == 0)
        {
            // An N'…' literal rather than a bare '…': SQL Server takes the result type from the first branch.
            return $"CASE WHEN {quotedColumnExpression} IS NULL THEN N'' ELSE N'' END COLLATE {TextCollation}";
        }

        string expression = $"CASE {quotedColumnExpression}";
        foreach (var (classId, displayName) in map)
        {
            // Class ids are embedded as integer literals; display names are inserted as given, so
            // they must already be SQL expressions.
            expression += $" WHEN {classId} THEN {displayName}";
        }

        return expression + $" ELSE N'' END COLLATE {TextCollation}";
    }

    private static string[] BuildPositions(string paddedColumn)
    {
        var positions = new string[SectionCount];
        string previous = "1";
        for (int i = 0; i < SectionCount; ++i)
        {
            // Each position searches from just after the previous one, so positions[i] is the
            // (i+1)th dot of the padded value.
            positions[i] = $"CHARINDEX('.', {paddedColumn}, {previous})";
            previous = $"{positions[i]} + 1";
        }

        return positions;
    }

    private static string[] BuildSections(
        string normalizedColumn,
        string paddedColumn,
        IReadOnlyList<string> positions)
    {
        // String functions work one based, so a section between two delimiter positions holds
        // position(i) - position(i - 1) - 1 characters. The last section takes the rest of the value.
        var sections = new string[SectionCount];
        sections[0] = $"SUBSTRING({paddedColumn}, 1, {positions[0]} - 1)";
        for (int i = 1; i < SectionCount - 1; ++i)
        {
            sections[i] = $"SUBSTRING({paddedColumn}, {positions[i - 1]} + 1, {positions[i]} - {positions[i - 1]} - 1)";
        }
        // The last section reads from the unpadded value so trailing padding dots are not part of
        // it; 2147483647 takes everything that remains.
        string last = positions[SectionCount - 2];
        sections[SectionCount - 1] = $"SUBSTRING({normalizedColumn}, {last} + 1, 2147483647)";
        return sections;
    }

    private static string Encode(string section)
    {
        // Digit sections of one to nine characters are right-aligned into ten digits; anything else gets a 'Z' prefix.
        string stripped = $"RTRIM({section})";
        // Ten digits are more than any encoded section, so nine-digit numbers still sort
        // numerically; 'Z' sorts non-numeric sections after all digit ones.
        return $"CASE WHEN {stripped} NOT LIKE '%[^0-9]%' AND LEN({stripped}) BETWEEN 1 AND 9"
            + $" THEN RIGHT('0000000000' + {stripped}, 10) ELSE 'Z' + {section} END";
    }
}
