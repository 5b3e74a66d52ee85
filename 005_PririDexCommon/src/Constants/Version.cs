/*
 * Supplies the build version and build date as fixed strings; CalcSvnVersion returns the third
 * space-separated part of _subversionId, or an empty string when there are fewer than three parts.
 */
#pragma warning disable CA1707 // Namensregeln

namespace PririDex.Common.Constants
{
    public abstract class Version
    {
        private static string CalcSvnVersion()
        {
            var arr = _subversionId.Split(" ");
            if (arr.Length > 2)
                return arr[2];
            else
                return "";
        }

        private static string _subversionId = "$Id$";

        public static readonly string Value = "2027.1.1.43293";
        public static readonly string BuildDate = "22.10.2026 02:12";
    }
}
