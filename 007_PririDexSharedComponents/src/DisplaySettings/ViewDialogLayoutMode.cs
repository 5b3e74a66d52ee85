/*
 * Provides a back-navigation hub where the latest subscriber gets the first chance to handle back,
 * plus the rule that the view dialog is compact only on tablets held in portrait.
 */
using PririDex.Common.Enum;

namespace PririDex.SharedComponents.DisplaySettings
{
    public sealed class ViewDialogBackNavigation
    {
        public event Func<bool>? BackRequested;

        public bool TryHandleBack()
        {
            Delegate[] handlers = BackRequested?.GetInvocationList() ?? [];
            // Handlers run from the most recently subscribed backwards and stop at the first that
            // returns true; with none subscribed the result is false.
            for (int index = handlers.Length - 1; index >= 0; index--)
            {
                if (((Func<bool>)handlers[index])())
                {
                    return true;
                }
            }

            return false;
        }
    }

    public static class ViewDialogLayoutMode
    {
        public static bool IsCompact(
            DeviceClass deviceMode,
            ViewDialogPhysicalOrientation orientation)
            => deviceMode is DeviceClass.Tablet or DeviceClass.TabletRugged
                && orientation == ViewDialogPhysicalOrientation.Portrait;
    }
}
