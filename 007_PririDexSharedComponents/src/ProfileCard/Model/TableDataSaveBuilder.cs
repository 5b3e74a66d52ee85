/*
 * Turns each row that has pending edits into one UPDATE HandleObject keyed on OBJECT_ID, with one
 * value entry per dirty column.
 */
using PririDex.Common.Objects;

namespace PririDex.SharedComponents.ProfileCard.Model;

/// <summary>
/// Builds the existing UPDATE HandleObject contract without touching UI or MSSQL code.
/// </summary>
public static class TableDataSaveBuilder
{
    public static IReadOnlyList<HandleObject> BuildHandleObjects(
        TableDataEditBuffer buffer,
        int tabellendatenClassId,
        string className,
        string token)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        ArgumentException.ThrowIfNullOrWhiteSpace(className);
        ArgumentException.ThrowIfNullOrWhiteSpace(token);

        var handles = new List<HandleObject>();

        // Only the new values from DirtyCells are sent and the originals are not used. A buffer
        // with no changes yields an empty list.
        foreach (var (objectId, cells) in buffer.DirtyCells)
        {
            // Every value entry carries the same class id and class name as its handle.
            var values = cells.Select(cell => new SeltavanObjectValue
            {
                FieldName = cell.Key,
                ClassId = tabellendatenClassId,
                ClassName = className,
                Value = cell.Value
            }).ToList();

            handles.Add(new HandleObject
            {
                Token = token,
                ClassId = tabellendatenClassId,
                ClassName = className,
                Mode = "UPDATE",
                Keys =
                [
                    new SeltavanObjectValue
                    {
                        // The row's id from the buffer is the only key, so each update targets
                        // exactly that row.
                        FieldName = "OBJECT_ID",
                        ClassId = tabellendatenClassId,
                        ClassName = className,
                        Value = objectId
                    }
                ],
                Values = values
            });
        }

        return handles;
    }
}
