using PririDex.Common.Models.Views;

namespace PririDex.SharedComponents.Grid
{
    /// <summary>
    /// Manages a shared ChildView reference owned by a grid popup lifecycle.
    /// </summary>
    internal sealed class ChildViewReferenceLease
    {
        private ChildView _heldView;

        /// <summary>
        /// Switches the sponsored view and balances every reference change.
        /// </summary>
        /// <param name="view">The view whose shared reference should be held.</param>
        /// <remarks>
        /// Returning the same view intentionally performs no reference change.
        /// Switching to another view closes the old one before adding the new one
        /// so an A→B transition releases the full reference obtained for A.
        /// </remarks>
        internal void SwitchTo(ChildView view)
        {
            // Passing the currently held view again, or null while nothing is held, changes no
            // reference count.
            if (ReferenceEquals(_heldView, view))
            {
                return;
            }

            // The old view is closed before the new one is referenced, so every AddReference is
            // matched by exactly one CloseView.
            _heldView?.CloseView();
            _heldView = view;
            _heldView?.AddReference();
        }

        /// <summary>
        /// Releases the currently sponsored ChildView.
        /// </summary>
        /// <remarks>
        /// Calling this while no reference is held is a no-op, which makes the
        /// explicit close path safe to call from any number of disposal branches.
        /// </remarks>
        internal void Release()
        {
            SwitchTo(null);
        }
    }
}
