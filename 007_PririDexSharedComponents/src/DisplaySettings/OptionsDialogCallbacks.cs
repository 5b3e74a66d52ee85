/*
 * Bundles the delegates an options dialog calls to ask, show messages, capture and restore themes,
 * open, close and report state changes.
 */
using PririDex.Common.Dialog;

namespace PririDex.SharedComponents.DisplaySettings;

public sealed record OptionsDialogCallbacks(
    Func<string, MessageBoxButtons, Task<DialogResult>> Ask,
    Func<string, Task> ShowMessage,
    Func<string, Task> ShowInfo,
    Func<string, Task<string>> CaptureThemeAtOpen,
    Func<string, Task> RestoreTheme,
    Action Show,
    Func<Task> Close,
    Action StateChanged,
    Func<Task> StateChangedAsync);
