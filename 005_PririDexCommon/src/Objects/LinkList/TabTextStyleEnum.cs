namespace PririDex.Common.Objects.LinkList
{
    /// <summary>
    /// Defines how LinkList tabs should display their content
    /// </summary>
    public enum TabTextStyleEnum
    {
        /// <summary>
        /// Display only text
        /// </summary>
        [System.ComponentModel.DataAnnotations.Display(Name = "Nur Text anzeigen")]
        Text = 0,
        
        /// <summary>
        /// Display icon and text
        /// </summary>
        [System.ComponentModel.DataAnnotations.Display(Name = "Icon und Text anzeigen")]
        IconsAndText = 1,
        
        /// <summary>
        /// Display only icon
        /// </summary>
        [System.ComponentModel.DataAnnotations.Display(Name = "Nur Icons anzeigen")]
        Icons = 2
    }
}
