using PririDex.Common.Objects;
using PririDex.SharedComponents.Menu;

namespace PririDex.ClientApp.Layout;

/// <summary>
/// Führt einen geklickten Hauptmenübefehl aus, ohne den Menübaum zu mutieren.
/// </summary>
internal static class WindowsMainMenuCommand
{
    /// <param name="item">Geklickter Hauptmenüpunkt.</param>
    /// <param name="closeMenu">Schließt das Menü vor der Ausführung.</param>
    /// <param name="executeCommand">Start der Menüaktion nach dem Schließen.</param>
    internal static async Task ExecuteAsync(
        MenuItem item,
        Func<Task> closeMenu,
        Func<MenuItem, ExecuteScriptArgs, Task> executeCommand
    )
    {
        var command = item.MenuObject;
        // Disabled items, separators, items with child entries and items without a command are
        // ignored, and the menu stays open.
        var runnable = (!item.Disabled && !item.Separator) && item.Items?.Any() != true && command is not null;

        if (!runnable)
        {
            return;
        }

        // The menu is closed first, so the command only starts after the menu has closed.
        await closeMenu();

        var args = new ExecuteScriptArgs
        {
            Command = command.CommandName,
            Script = command.Script
        };
        await executeCommand(item, args);
    }
}
