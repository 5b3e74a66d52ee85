/*
 * Inserts a table-data database column into a grid view's column list while keeping one table per
 * class in that list. The table name is stored in each column's DateTimeFormat. TryInsert first
 * rejects a column from a different table of the same class, then rejects a duplicate. Otherwise
 * it builds the column, places it at the requested index, and renumbers the Index of every column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PririDex.Common.Objects;
using PririDex.SharedComponents.Controls;

namespace PririDex.SharedComponents.Grid;

/// <summary>
///     Reine Listenlogik des Dateneditor-Drag&amp;Drop ("EINE Tabelle pro
///     Tabellendatenansicht"). Trennt die Plausibilitätsprüfung/Einfügung von
///     der UI-Oberfläche.
/// </summary>
public static class TableDataColumnDrop {
    private const string TableDataClassKey = "Tabellendaten";

    /// <summary>
    ///     Prüft und fügt eine DB-Spalte in <paramref name="used"/> an
    ///     <paramref name="columnIndex"/> ein. Zuordnung zur Tabelle über
    ///     <see cref="GridViewColumn.DateTimeFormat"/>.
    /// </summary>
    public static TableDataDropOutcome TryInsert(
        List<GridViewColumn> used,
        TableDataDropInfo info,
        int columnIndex) {
        // Table names are compared case-insensitively, so an existing "Orders" accepts a drop from
        // "ORDERS".
        if (used.Any(c => c.ClassId == info.ClassId
                          && !string.Equals(c.DateTimeFormat, info.TableName,
                              StringComparison.OrdinalIgnoreCase))) {
            return TableDataDropOutcome.OtherTable;
        }

        // This check runs only after the table check passes. Its ColName comparison is
        // case-sensitive.
        if (used.Any(c => c.ClassId == info.ClassId && c.ColName == info.ColName)) {
            return TableDataDropOutcome.Duplicate;
        }

        // The column reuses the table name already stored for its class, so the first spelling
        // stays in use; info.TableName is taken only for the class's first column.
        var column = new GridViewColumn {
            ClassId = info.ClassId,
            ClassKey = TableDataClassKey,
            ColName = info.ColName,
            Display = info.Caption,
            DateTimeFormat = used.FirstOrDefault(
                                 c => c.ClassId == info.ClassId)?.DateTimeFormat
                             ?? info.TableName,
            TextAlign = "0"
        };

        // Any out-of-range index, such as -1 or used.Count, appends the column at the end.
        if (columnIndex < 0 || columnIndex >= used.Count) {
            used.Add(column);
        } else {
            used.Insert(columnIndex, column);
        }

        // Renumbering keeps each Index equal to its list position after the insert has shifted the
        // later columns.
        for (var i = 0; i < used.Count; i++) {
            used[i].Index = i;
        }

        return TableDataDropOutcome.Inserted;
    }
}
