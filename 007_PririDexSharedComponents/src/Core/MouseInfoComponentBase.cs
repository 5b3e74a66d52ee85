/*
 * Supplies default IMouseInfo members: GetScreenSizeAsync completes with null and GetMousePosition
 * returns a new MousePosition, both overridable by derived components.
 */
using PririDex.Common.Dialog;
using System.Threading.Tasks;

namespace PririDex.SharedComponents.Core
{
    public abstract class MouseInfoComponentBase : SeltavanComponentBase, IMouseInfo
    {
        public virtual async Task<ScreenSize> GetScreenSizeAsync()
        {
            await Task.CompletedTask;
            return null;
        }
        public virtual MousePosition GetMousePosition()
        {
            return new MousePosition();
        }
    }
}
