namespace PririDex.SharedComponents.Tree
{
    /// <summary>
    /// ItemsRead and Tree are not initialised here. Handlers see null unless the raiser sets them.
    /// </summary>
    public class OnFirstReadEventArgs : EventArgs
    {
        public List<Common.Objects.SeltavanItem> ItemsRead { get; set; }
        public SmTree Tree { get; set; }

        /// <summary>
        /// Outcome of the settings load, or null when no settings load ran.
        /// </summary>
        public TreeSettingsRestoreContext SettingsRestore { get; set; }
    }

    /// <summary>
    /// Captures the result of a tree settings load.
    /// </summary>
    public sealed class TreeSettingsRestoreContext
    {
        /// <summary>
        /// Persisted selection restored into the tree. Empty when nothing was restored.
        /// </summary>
        public List<Common.Objects.SeltavanItem> Selection { get; init; } = [];

        /// <summary>
        /// Whether the live selection still equals <see cref="Selection"/>.
        /// </summary>
        public bool SelectionUnchanged { get; init; }

        /// <summary>
        /// Whether the load that produced this context is still the latest one. Always true by default.
        /// </summary>
        public Func<bool> IsCurrent { get; init; } = () => true;
    }
}
