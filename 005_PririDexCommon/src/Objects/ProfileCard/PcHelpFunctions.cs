/*
 * Formats a Color as hex "#RRGGBB" text or as "RGB(r,g,b)" text, leaving out alpha. On an
 * exception, either method logs it at debug level and returns an empty string.
 */
using PririDex.Common.Logging;
using Exception = System.Exception;

using System.Drawing;

namespace PririDex.Common.Objects.ProfileCard;

public class PcHelpFunctions
{
    /// <summary>
    /// Two uppercase hex digits per channel: red 255, green 10, blue 200 gives "#FF0AC8".
    /// </summary>
    public static string HexConverter(Color c)
    {
        var data = string.Empty;
        try
        {
            data = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
        }
        catch (Exception ex)
        {
            Log4NetLogger.Debug(typeof(PcHelpFunctions), "HexConverter failed", ex);
        }
        return data;
    }

    /// <summary>
    /// Decimal channels without spaces: the same color gives "RGB(255,10,200)".
    /// </summary>
    public static string RGBConverter(Color c)
    {
        var data = string.Empty;
        try
        {
            data = "RGB(" + c.R + "," + c.G + "," + c.B + ")";
        }
        catch (Exception ex)
        {
            Log4NetLogger.Debug(typeof(PcHelpFunctions), "RGBConverter failed", ex);
        }
        return data;
    }
}
