namespace PririDex.Common.DisplaySettings.Bridge;

/// <summary>Who owns the uploaded source of a prepared view state.</summary>
public enum ViewDialogPreparedSourceOwnerRole
{
    /// <summary>
    /// Zero means unknown, while None (4) means explicitly no uploaded source is needed.
    /// </summary>
    Unknown = 0,
    /// <summary>Session / saved invocation.</summary>
    Session = 1,
    /// <summary>An existing view settings resource.</summary>
    ViewSettings = 2,
    /// <summary>Admin seed capture.</summary>
    Admin = 3,
    /// <summary>Generated metadata needs no uploaded source.</summary>
    None = 4,

    // Names other callers use.
    Current = Session,
    CurrentUser = Session,
    Ixvonix = Admin,
    IxvonixV2 = Admin,
    TreeViewFallback = None,
}
