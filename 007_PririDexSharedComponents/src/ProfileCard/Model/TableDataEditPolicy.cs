using PririDex.Common.Enum;
using PririDex.Common.Requests;

namespace PririDex.SharedComponents.ProfileCard.Model;

/// <summary>
/// Pure policy helpers for the inline table editor. Kept independent from Razor/JS so the
/// edit-mode decision can be unit tested directly.
/// </summary>
public static class TableDataEditPolicy
{
    /// <summary>
    /// Returns true only when the row is editable because:
    /// 1. the safe-update switch is active,
    /// 2. the current user has row-update rights,
    /// 3. the type is a Tabellendaten type,
    /// 4. the table definition is missing or uses no generic mappings,
    /// 5. the parent profile object needs a real OBJECT_ID before save can be built.
    /// </summary>
    public static bool IsEditActive(
        bool isInUpdateMode,
        bool canUpdate,
        TableDataSettings? settings,
        TableDefinitionResponse? definition,
        int parentObjectId)
    {
        // Any missing precondition turns edit mode off before the definition is looked at.
        if (!isInUpdateMode || !canUpdate || settings is null || !settings.IsValid)
        {
            return false;
        }

        // Editing without generic mappings also requires a saved parent: parentObjectId 0 or below
        // keeps edit mode off.
        if (definition is null || !definition.HasGenericMappings)
        {
            return parentObjectId > 0;
        }

        // A definition with generic mappings is never editable.
        return false;
    }

    /// <summary>
    /// Column drag rewrites the stored column order, so it is only offered on Windows clients,
    /// for tables with a class id and while not editing.
    /// </summary>
    public static bool CanOfferColumnDrag(
        bool hasColumnDroppedDelegate,
        int tableClassId,
        bool isEditActive,
        DeviceClass deviceMode,
        bool isWindows) =>
        hasColumnDroppedDelegate &&
        tableClassId > 0 &&
        !isEditActive &&
        deviceMode == DeviceClass.Windows &&
        isWindows;
}
