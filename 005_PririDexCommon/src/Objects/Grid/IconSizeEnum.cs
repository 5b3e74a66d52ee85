using System.ComponentModel.DataAnnotations;

namespace PririDex.Common.Objects.Grid
{
    /// <summary>
    /// Supported icon image sizes for grid cell icon display
    /// </summary>
    public enum IconSizeEnum
    {
        /// <summary>
        /// No icon size selected
        /// </summary>
        [Display(Name = "(Leer)")]
        SizeEmpty = 0,

        /// <summary>
        /// 16x16 pixels
        /// </summary>
        [Display(Name = "16")]
        Size16 = 16,

        /// <summary>
        /// 24x24 pixels
        /// </summary>
        [Display(Name = "24")]
        Size24 = 24,

        /// <summary>
        /// 32x32 pixels
        /// </summary>
        [Display(Name = "32")]
        Size32 = 32,

        /// <summary>
        /// 48x48 pixels
        /// </summary>
        [Display(Name = "48")]
        Size48 = 48,

        // Names other callers use.
        Default = SizeEmpty,
        Small = Size16,
        IconSize16 = Size16,
        IconSize24 = Size24,
        IconSize32 = Size32,
        IconSize48 = Size48,
    }
}
