/*
 * Defines the wait-window skin: root CSS class, whether a cancel button shows, and the emblem and
 * backdrop component types. Default always returns the single MirovioViewWaitSkin.
 */
using System;

namespace PririDex.SharedComponents.Controls.ViewWait
{
    // UI-Eigenschaften synchroner Admin-Wartefenster
    public abstract class ViewWaitSkin
    {
        public abstract string RootCssClass { get; }
        public abstract bool ShowCancelButton { get; }
        public abstract Type EmblemComponent { get; }
        public abstract Type BackdropComponent { get; }

        /// <summary>
        /// Every caller without an explicit skin gets the single shared Mirovio instance.
        /// </summary>
        public static ViewWaitSkin Default => MirovioViewWaitSkin.Instance;
    }

    public sealed class MirovioViewWaitSkin : ViewWaitSkin
    {
        /// <summary>
        /// The private constructor makes Instance the only object of this type.
        /// </summary>
        private MirovioViewWaitSkin() { }

        public static MirovioViewWaitSkin Instance { get; } = new();

        public override string RootCssClass => "sm-viewwait--mirovio";

        public override bool ShowCancelButton => true;

        public override Type EmblemComponent => typeof(MirovioViewWaitEmblem);

        /// <summary>
        /// A null type means this skin has no backdrop component, so code that renders
        /// BackdropComponent must handle null.
        /// </summary>
        public override Type BackdropComponent => null;
    }
}
