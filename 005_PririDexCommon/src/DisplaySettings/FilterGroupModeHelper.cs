namespace PririDex.Common.DisplaySettings
{
    public static class FilterGroupModeHelper
    {
        /// <summary>
        /// Checks if the flags in the mask are included in the checked flags.
        /// </summary>
        /// <param name="value">The value which is built up out of the filter group modes.</param>
        /// <param name="mode">The mask with the filter group modes</param>
        public static bool HasMode(int value, FilterGroupMode mode)
        {
            // Every bit of the mask must be set; a mask of zero is always present.
            return (value & (int)mode) == (int)mode;
        }


        /// <summary>
        /// Checks if the flags in the mask are included in the checked flags.
        /// </summary>
        /// <param name="value">The value which is built up out of the filter group modes.</param>
        /// <param name="mode">The mask with the filter group modes</param>
        public static bool HasMode(string value, FilterGroupMode mode)
        {
            bool retval = false;
            // Text that is not an integer means no mode is present.
            if (int.TryParse(value, out int intValue))
            {
                retval = HasMode(intValue, mode);
            }

            return retval;
        }

    }
}
