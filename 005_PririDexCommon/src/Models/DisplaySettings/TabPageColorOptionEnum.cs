/*
 * Two tab page color options, each with a display name set through the Display attribute.
 */
using System.ComponentModel.DataAnnotations;

namespace PririDex.Common.Models.DisplaySettings;

public enum TabPageColorOptionEnum
{
    [Display(Name = "Hervorhebung")]
    Hervorhebung,

    [Display(Name = "Ausfüllend")]
    Ausfuellend,
}
