using PririDex.Common.Dialog;

namespace PririDex.Common.Infrastructure;

/// <summary>
/// This message is sent to tell the background Listener to open a new Browser Window (per client)
/// and navigate to the tree - add new object page/popup.
/// </summary>
public class AddObjectWindowMessage
{
    // In
    public string ObjectNewKey { get; set; }

    // In
    public string Title { get; set; }
    
    /// <summary>
    /// Nullable flags let the receiver tell "not set" apart from false.
    /// </summary>
    public bool? AllowApplyAfterFirstInsert { get; set; }

    public bool? AllowUpdate { get; set; }

    public bool? AllowApply { get; set; }

    public string CurrentView { get; set; }

    public int? ClassId { get; set; }

    //Out
    public DialogResult Result { get; set; }
}
