namespace PririDex.Common.Objects.LinkList
{
    /// <summary>
    /// Defines when LinkList tabs should be displayed
    /// </summary>
    public enum TabSettingsEnum
    {
        /// <summary>
        /// Do not show any LinkList tabs
        /// </summary>
        [System.ComponentModel.DataAnnotations.Display(Name = "Keine Links anzeigen")]
        None = 0,
        /// <summary>
        /// Always show LinkList tabs above the form
        /// </summary>
        [System.ComponentModel.DataAnnotations.Display(Name = "Immer anzeigen")]
        ShowAlways = 1,
        /// <summary>
        /// Only show LinkList tabs in grid views (hide in form view)
        /// </summary>
        [System.ComponentModel.DataAnnotations.Display(Name = "Nur in Grid-Ansichten")]
        ShowInGridViews = 2,

        // Names other callers use.
        GotoOnlychildClassesOfList = 3,
    }
}
