/*
 * Three search display modes numbered 0 to 2. The Display attributes supply the name shown for
 * each.
 */
using System.ComponentModel.DataAnnotations;

namespace PririDex.Common.Models.DisplaySettings
{
    public enum SearchDisplayModeEnum
    {
        [Display(Name = "Standard")]
        Standard = 0,

        [Display(Name = "Ausgefüllt")]
        Ausgefuellt = 1,

        [Display(Name = "Rahmen")]
        Rahmen = 2

    }
}
