/*
 * Implements IWaitWindow with empty virtual ShowWindow and CancelShowWindow methods that
 * subclasses can override.
 */
using PririDex.Common.Dialog;
using PririDex.SharedComponents.Core;

namespace PririDex.SharedComponents.Controls;

public class WaitWindowBase : SeltavanComponentBase, IWaitWindow
{
    public virtual void ShowWindow()
    {
    }

    public virtual void CancelShowWindow()
    {
    }
}
