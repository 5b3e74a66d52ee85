namespace PririDex.Common.DisplaySettings;

using System.Collections.Concurrent;
using System.Drawing;
using System.Globalization;

/// <summary>The colour derivation rules for the themes. <see cref="Resolve" /> derives a theme's colour set; everything
/// else here is the arithmetic it is built from.</summary>
public static class ThemeColorPolicy
{
    /// <summary>The primary colour used when the stored one is blank or unreadable.</summary>
    public const string DefaultPrimary = "#073285";

    /// <summary>WCAG 2.1 for text, measured against every page surface the colour appears on.</summary>
    public const double TextContrast = 4.6;

    /// <summary>WCAG 2.1 for boundary rings and underlines.</summary>
    public const double IndicatorContrast = 3.1;

    private const double LightnessStep = 0.005;

    private const double MaxLightness = 0.98;
    private const double MinLightness = 0.02;

    // The tints ResolveGridText uses for grid chrome blended onto the theme's own surface: alternating rows and the hover wash.
    private const double GridAltRowTint = 0.05;
    private const double GridHoverTint = 0.11;

    // The share of the primary colour the grid's selection overlays onto a row.
    private const double GridSelectedTint = 0.25;

    private const int AdjustCacheLimit = 4096;

    private static readonly Rgb Black = new(0, 0, 0);
    private static readonly Rgb White = new(255, 255, 255);

    private static readonly ConcurrentDictionary<(Rgb Color, string Grounds, double Target), (Rgb Fixed, bool Fallback)> AdjustCache = new();

    /// <summary>The fixed theme with this name; null when it is not there.</summary>
    public static ThemeSurfaces FindTheme(string name) => Array.Find(ThemeSurfaceTable.Themes, theme => theme.Name == name);

    /// <summary>Derives a theme's colour set from its administrator's primary colour.</summary>
    /// <remarks>
    /// Blank or unreadable falls back to <see cref="DefaultPrimary" />.
    /// </remarks>
    public static ThemeColorSet Resolve(ThemeSurfaces theme, string primaryColor)
    {
        // Only an unreadable stored primary falls back to the default. Theme surfaces are parsed
        // strictly and throw FormatException if any is unreadable.
        var primary = TryParse(primaryColor, out var parsed, out _) ? parsed : Parse(DefaultPrimary);
        var surfaces = theme.Surfaces.Select(Parse).ToArray();
        var shifted = false;
        var indicator = primary;

        // On a dark theme a primary that misses the indicator target on any surface is lightened until it clears all of them,
        // or becomes white when no lighter shade does.
        if (theme.IsDark && MinContrast(primary, surfaces) < IndicatorContrast)
        {
            var lighter = SearchLightness(primary, +1, candidate => MinContrast(candidate, surfaces) >= IndicatorContrast);
            // Any failed search is flagged in the result. This covers a dark-theme primary that
            // becomes white and either Adjust that ends in black or white.
            shifted = lighter is null;
            indicator = lighter ?? White;
        }

        // Hover and active derive from the indicator after it has been lightened, not from the raw
        // primary, so they follow it on dark themes.
        var hover = Shift(indicator, theme.PrimaryHover);
        var active = Shift(indicator, theme.PrimaryActive);
        // Text uses the higher 4.6 target and the on-surface indicator uses 3.1, so the two can
        // end at different lightnesses of the same hue.
        var (text, textFallback) = Adjust(indicator, surfaces, TextContrast);
        var (onSurface, indicatorFallback) = Adjust(indicator, surfaces, IndicatorContrast);

        return new ThemeColorSet(
            theme.Name,
            ToHex(indicator),
            ToHex(OnColor(indicator)),
            ToHex(hover),
            ToHex(OnColor(hover)),
            ToHex(active),
            ToHex(OnColor(active)),
            ToHex(text),
            ToHex(onSurface),
            shifted || textFallback || indicatorFallback);
    }

    /// <summary>Fits a colour used as text so that it reaches <paramref name="target" /> against every readable background.</summary>
    /// <remarks>
    /// Hue and chroma are kept and only the lightness moves. A colour already readable, or one that cannot be read, is returned
    /// unchanged; when no lightness fits, the result is black or white, whichever contrasts better.
    /// </remarks>
    public static AdjustedColor AdjustText(string color, IEnumerable<string> backgrounds, double target = TextContrast)
    {
        // Unreadable backgrounds cannot clear a contrast target. Exclude them rather than poisoning the key.
        var grounds = backgrounds.Select(text => TryParse(text, out var bg, out _) ? (Rgb?)bg : null).OfType<Rgb>().ToArray();
        // This returns early without searching when the colour is unreadable, when no background
        // is readable, or when the colour already meets the target. In those cases the caller's
        // string comes back untrimmed, and null becomes empty.
        if (!TryParse(color, out var original, out _) || grounds.Length == 0 || MinContrast(original, grounds) >= target)
        {
            return new AdjustedColor(color ?? string.Empty, false);
        }

        // The key keeps the order of the grounds, so the same grounds given in another order are
        // stored as a separate entry.
        var key = (original, string.Join(',', grounds.Select(ToHex)), target);
        if (!AdjustCache.TryGetValue(key, out var resolved))
        {
            resolved = Adjust(original, grounds, target);
            // When the limit is reached, the whole cache is dropped at once rather than evicting
            // entries one by one, so memory stays bounded at 4096 entries.
            if (AdjustCache.Count >= AdjustCacheLimit)
            {
                AdjustCache.Clear();
            }

            AdjustCache[key] = resolved;
        }

        return new AdjustedColor(ToHex(resolved.Fixed), resolved.Fallback);
    }

    /// <summary>Resolves a grid's text colours with each selection combination's exact measured ground.</summary>
    public static GridTextColors ResolveGridText(ThemeSurfaces theme, string primary, string fontColor, string rowColor, string altRowColor, string hoverColor, string selectionColor)
    {
        var alternate = Parse(theme.SurfaceAlt);

        // Colours left empty fall back to tints of the theme's text colour over its alternate surface.
        var app = Parse(theme.OnAppSurface);
        // Each layer is composited over the alternate surface using its own alpha, so a
        // translucent row colour produces the opaque colour the text actually sits on.
        var row = Layer(rowColor, alternate) ?? alternate;
        // An unset alternate row reuses the row colour before falling back to the 5% tint.
        var altRow = Layer(altRowColor, alternate) ?? Layer(rowColor, alternate) ?? Over(app, GridAltRowTint, alternate);
        var hover = Layer(hoverColor, alternate) is { } hovered
            ? new[] { hovered }
            : new[] { Over(app, GridHoverTint, alternate), row, altRow };
        Rgb[] backgrounds = [row, altRow, .. hover];
        var primaryRgb = Parse(primary);
        // An explicit selection colour is laid over every row and hover ground using its own
        // alpha. Otherwise the primary is laid over them at 25%. The primary must be readable here
        // or Parse throws.
        var selected = TryParse(selectionColor, out var selection, out var selectionAlpha)

            ? backgrounds.Select(under => Over(selection, selectionAlpha, under)).ToArray()
            : backgrounds.Select(under => Over(primaryRgb, GridSelectedTint, under)).ToArray();

        // Each state is adjusted separately, so row, hover and selected text can differ. Any
        // fallback sets the shared flag.
        var onRow = AdjustText(fontColor, new[] { row, altRow }.Select(ToHex));
        var onHover = AdjustText(fontColor, hover.Select(ToHex));
        var onSelected = AdjustText(fontColor, selected.Select(ToHex));

        return new GridTextColors(
            onRow.Color,
            onHover.Color,
            onSelected.Color,
            onRow.UsedFallback || onHover.UsedFallback || onSelected.UsedFallback);
    }

    /// <summary>Whether a colour has no transparency (alpha 1): a tint, a drop shadow or a marquee wash is not an opaque band.</summary>
    /// <remarks>Unreadable returns false.</remarks>
    public static bool IsOpaqueColor(string color) => TryParse(color, out _, out var alpha) && alpha >= 1;

    /// <summary>The WCAG contrast ratio between two readable colours; throws a <see cref="FormatException" /> if either is unreadable.</summary>
    public static double ContrastRatio(string first, string second) => Contrast(Parse(first), Parse(second));

    /// <summary>Black or white, whichever a fill takes text at: #000000 or #FFFFFF, never the theme tokens.</summary>
    public static string PickTextColor(string fill) => ToHex(OnColor(Parse(fill)));

    /// <summary>Validates an administrator-entered RGB palette colour and returns it in canonical hex form.</summary>
    /// <remarks>
    /// Accepts #RRGGBB, and #RRGGBBAA with its alpha dropped; named colours are not persisted palette choices.
    /// </remarks>
    public static bool TryNormalizeHex(string? value, out string normalized)
    {
        normalized = string.Empty;
        var trimmed = value?.Trim() ?? string.Empty;
        // Only 7 or 9 characters are accepted. The 3- and 4-digit short forms and named colours
        // that TryParse reads are rejected.
        if (!trimmed.StartsWith('#') || trimmed.Length is not (7 or 9) || !trimmed.Skip(1).All(Uri.IsHexDigit))
        {
            return false;
        }

        // Keeping "#RRGGBB" drops any alpha pair. The value is upper-cased, so "#0a1b2c80" becomes
        // "#0A1B2C".
        normalized = trimmed[..7].ToUpperInvariant();
        return true;
    }

    /// <summary>Lightens (positive) or darkens (negative) a #RRGGBB source by mixing it toward white or black by <paramref name="percent"/>%. The mix runs in display bytes, not light.</summary>
    public static string Lighten(string hex, int percent)
    {
        if (!TryNormalizeHex(hex, out var normalized))
        {
            throw new ArgumentException($"'{hex}' is not a #RRGGBB colour.", nameof(hex));
        }

        // Percent is clamped to ±100, so 150 acts as pure white and -150 as pure black.
        var amount = Math.Clamp(percent, -100, 100);
        var value = int.Parse(normalized.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        var mixed = 0;
        for (var shift = 16; shift >= 0; shift -= 8)
        {
            var channel = (value >> shift) & 0xFF;
            // This is integer arithmetic with +50 to round half up. For example, channel 128 at
            // +20 gives (12800 + 127*20 + 50)/100 = 153, and at -20 gives (128*80 + 50)/100 = 102.
            var blended = amount >= 0
                ? ((channel * 100) + ((255 - channel) * amount) + 50) / 100
                : ((channel * (100 + amount)) + 50) / 100;
            mixed = (mixed << 8) | blended;
        }

        return $"#{mixed.ToString("X6", CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// The <see cref="Lighten" /> percentage that lands a lightened shade nearest a colour from an earlier derivation.
    /// </summary>
    /// <remarks>
    /// Returns <paramref name="fallback" /> when either hex is unreadable or when <paramref name="fallback" /> itself reproduces the tint.
    /// Otherwise scans <paramref name="minShare" />..<paramref name="maxShare" /> and keeps the share whose worst channel distance
    /// is least, the share nearest zero winning a tie so a tint that lands between two shares resolves to a definite one.
    /// </remarks>
    public static int EstimateLightenPercent(string baseHex, string tintHex, int fallback, int minShare = 0, int maxShare = 100)
    {
        if (!TryNormalizeHex(baseHex, out var normalizedBase) || !TryNormalizeHex(tintHex, out var normalizedTint))
        {
            return fallback;
        }
        // The fallback is used directly only when it lies within the scan range and reproduces the
        // tint exactly.
        if (fallback >= minShare && fallback <= maxShare && Lighten(normalizedBase, fallback) == normalizedTint)
        {
            return fallback;
        }

        var tint = int.Parse(normalizedTint.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        // If minShare exceeds maxShare the loop does not run and the fallback is returned.
        var best = fallback;
        var bestError = int.MaxValue;
        for (var share = minShare; share <= maxShare; share++)
        {
            var candidate = int.Parse(Lighten(normalizedBase, share).AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            var error = 0;
            for (var shift = 16; shift >= 0; shift -= 8)
            {
                // The error is the largest single-channel byte difference, 0..255, not a sum
                // across channels.
                error = Math.Max(error, Math.Abs(((candidate >> shift) & 0xFF) - ((tint >> shift) & 0xFF)));
            }

            // Ties go to the share with the smaller absolute value. An earlier share keeps the
            // place only when it is at least as near zero.
            if (error < bestError || (error == bestError && Math.Abs(share) < Math.Abs(best)))
            {
                best = share;
                bestError = error;
            }
        }

        return best;
    }

    /// <summary>A colour's Oklab lightness, 0=black..1=white; it is no substitute for the measured contrast.</summary>
    public static double Lightness(string color) => ToOklch(Parse(color)).L;

    private static (Rgb Fixed, bool Fallback) Adjust(Rgb color, Rgb[] backgrounds, double target)
    {
        if (MinContrast(color, backgrounds) >= target)
        {
            return (color, false);
        }

        // The name "dark" means the search goes darker, which happens when every ground is light.
        var dark = backgrounds.All(IsLight);

        // Only when all backgrounds lie on one side is there a direction to search in: darker on light grounds, lighter on dark ones.
        if (dark || !backgrounds.Any(IsLight))
        {
            // A failed search falls through to the black-or-white choice below.
            var light = SearchLightness(color, dark ? -1 : +1, candidate => MinContrast(candidate, backgrounds) >= target);
            if (light is { } lightened)
            {
                return (lightened, false);
            }
        }

        // Mixed grounds, or no shade clears the target: black or white, whichever contrasts better on the worst ground.
        return ((backgrounds.Min(ground => Contrast(Black, ground)) >= backgrounds.Min(ground => Contrast(White, ground))) ? Black : White, true);
    }

    /// <summary>The colour nearest <paramref name="start" /> in <paramref name="direction" /> whose <paramref name="accept" /> predicate passes, 0.005 lightness at a time up to 0.98/0.02; null once that range has no more shades to try.</summary>
    private static Rgb? SearchLightness(Rgb start, int direction, Func<Rgb, bool> accept)
    {
        var original = ToOklch(start);
        for (var step = 1; ; step++)
        {
            // The steps are computed from the original L each time, not accumulated, so rounding
            // does not drift. A start above 0.98 (or below 0.02) returns null on the first step.
            var lightness = original.L + (direction * step * LightnessStep);
            // The 1e-9 slack lets a step that lands exactly on 0.98 or 0.02 through despite
            // floating-point error.
            if (direction > 0 ? lightness > MaxLightness + 1e-9 : lightness < MinLightness - 1e-9)
            {
                return null;
            }

            // Hue and chroma come from the start colour. GamutMap may lower the chroma at the new
            // lightness.
            var candidate = GamutMap(lightness, original.C, original.H);
            if (accept(candidate))
            {
                return candidate;
            }
        }
    }

    private static Rgb Shift(Rgb color, OklchShift shift)
    {
        var original = ToOklch(color);
        // The factor 99999 makes the pull a near step: unless L is within about Swing/99999 of
        // Pivot, it is the full ±Swing toward the pivot. For example, with L 0.50 and Pivot 0.60
        // the pull is +Swing.
        var pull = Math.Clamp((shift.Pivot - original.L) * 99999, -shift.Swing, shift.Swing);
        return GamutMap(
            Math.Clamp(Math.Max(shift.Floor, original.L + shift.Offset + pull), 0, 1),
            Math.Max(0, original.C + shift.DeltaC),
            original.H + shift.DeltaH);
    }

    /// <summary>
    /// Mid-greys where black and white contrast equally count as light and take black.
    /// </summary>
    private static Rgb OnColor(Rgb background) => IsLight(background) ? Black : White;

    // Light when black contrasts with it at least as much as white does.
    private static bool IsLight(Rgb background) => Contrast(background, Black) >= Contrast(background, White);

    private static double MinContrast(Rgb color, IEnumerable<Rgb> backgrounds) => backgrounds.Min(background => Contrast(color, background));

    private static double Contrast(Rgb first, Rgb second)
    {
        var lighter = Luminance(first);
        var darker = Luminance(second);
        // Each luminance gets 0.05 added before the ratio, the same value as GridAltRowTint. The
        // result runs from 1 for equal colours to 21 for black on white, i.e. (1.05)/(0.05).
        return (Math.Max(lighter, darker) + GridAltRowTint) / (Math.Min(lighter, darker) + GridAltRowTint);
    }

    private static double Luminance(Rgb color) => (0.2126 * ToLinear(color.R / 255.0)) + (0.7152 * ToLinear(color.G / 255.0)) + (0.0722 * ToLinear(color.B / 255.0));

    private static Rgb Over(Rgb top, double alpha, Rgb bottom)
    {
        byte Mix(byte t, byte b, double a) => (byte)Math.Round((t * a) + (b * (1 - a)));
        return new Rgb(Mix(top.R, bottom.R, alpha), Mix(top.G, bottom.G, alpha), Mix(top.B, bottom.B, alpha));
    }

    private static Rgb? Layer(string? color, Rgb bottom) => TryParse(color, out var top, out var alpha) ? Over(top, alpha, bottom) : null;

    // L 0..1, H in degrees 0..360, from sRGB 0..255 per channel through OKLab.
    private static Oklch ToOklch(Rgb color)
    {
        var (l, a, bb) = LinearToOklab(ToLinear(color.R / 255.0), ToLinear(color.G / 255.0), ToLinear(color.B / 255.0));
        var chroma = Math.Sqrt((a * a) + (bb * bb));
        // Near-zero chroma gets hue 0 because atan2 of noise would give an arbitrary hue for
        // greys.
        var hue = chroma < 4.0e-6 ? 0 : (((Math.Atan2(bb, a) * 180 / Math.PI) + 360) % 360);
        return new Oklch(l, chroma, hue);
    }

    // Maps an Oklch colour into sRGB, keeping lightness and hue and reducing chroma where the colour lies outside the gamut.
    private static Rgb GamutMap(double lightness, double chroma, double hue)
    {
        // Lightness at or beyond the ends maps straight to pure white or black, avoiding the
        // cube-root inverse outside its range.
        if (lightness >= 1)
        {
            return White;
        }

        if (lightness <= 0)
        {
            return Black;
        }

        var linear = OklchToLinear(lightness, chroma, hue);
        if (linear.InGamut)
        {
            return FromLinear(linear);
        }

        // A clip within the just-noticeable difference (0.02) is close enough and spares the bisection.
        var clipped = linear.Clip();
        // MinLightness (0.02) serves here as the clip-distance tolerance, not as a lightness
        // bound.
        if (DeltaEok(clipped, linear) < MinLightness)
        {
            return FromLinear(clipped);
        }

        // Otherwise bisect the chroma for the most saturated colour whose clip stays within the just-noticeable difference.
        double low = 0;
        double high = chroma;
        var lowInGamut = true;
        // This keeps the best chroma found so far in low. Once one probe has been accepted because
        // of a small clip, lowInGamut stays false and later probes are judged by clip distance
        // only.
        while (high - low > 1e-4)
        {
            var mid = (low + high) / 2;
            linear = OklchToLinear(lightness, mid, hue);
            if (lowInGamut && linear.InGamut)
            {
                low = mid;
                continue;
            }

            clipped = linear.Clip();
            var distance = DeltaEok(clipped, linear);
            if (distance < MinLightness)
            {
                // Stop once the clip distance is within 1e-4 of the tolerance, because no closer
                // chroma is worth more halvings.
                if (MinLightness - distance < 1e-4)
                {
                    break;
                }

                lowInGamut = false;
                low = mid;
            }
            else
            {
                high = mid;
            }
        }

        // This returns the clip of the last probe, which may be from a mid that was rejected.
        return FromLinear(clipped);
    }

    private static double DeltaEok(Linear first, Linear second)
    {
        var (l1, a1, b1) = LinearToOklab(first.R, first.G, first.B);
        var (l2, a2, b2) = LinearToOklab(second.R, second.G, second.B);
        return Math.Sqrt(((l1 - l2) * (l1 - l2)) + ((a1 - a2) * (a1 - a2)) + ((b1 - b2) * (b1 - b2)));
    }

    // OKLab back to linear sRGB, the inverse of LinearToOklab.
    private static Linear OklchToLinear(double lightness, double chroma, double hue)
    {
        var a = chroma * Math.Cos(hue * Math.PI / 180);
        var b = chroma * Math.Sin(hue * Math.PI / 180);
        var cube1 = Math.Pow(lightness + (0.3963377774 * a) + (0.2158037573 * b), 3);
        var cube2 = Math.Pow(lightness - (0.1055613458 * a) - (0.0638541728 * b), 3);
        var cube3 = Math.Pow(lightness - (0.0894841775 * a) - (1.2914855480 * b), 3);
        return new Linear(
            (4.0767416621 * cube1) - (3.3077115913 * cube2) + (0.2309699292 * cube3),
            (-1.2684380046 * cube1) + (2.6097574011 * cube2) - (0.3413193965 * cube3),
            (-0.0041960863 * cube1) - (0.7034186147 * cube2) + (1.7076147010 * cube3));
    }

    private static (double L, double A, double B) LinearToOklab(double r, double g, double b)
    {
        var l = Math.Cbrt((0.4122214708 * r) + (0.5363325363 * g) + (0.0514459929 * b));
        var m = Math.Cbrt((0.2119034982 * r) + (0.6806995451 * g) + (0.1073969566 * b));
        var s = Math.Cbrt((0.0883024619 * r) + (0.2817188376 * g) + (0.6299787005 * b));
        return (
            (0.2104542553 * l) + (0.7936177850 * m) - (0.0040720468 * s),
            (1.9779984951 * l) - (2.4285922050 * m) + (0.4505937099 * s),
            (0.0259040371 * l) + (0.7827717662 * m) - (0.8086757660 * s));
    }

    private static Rgb FromLinear(Linear color)
    {
        // Clamped: a colour at the gamut's edge may sit just outside 0..1.
        static byte Encode(double v)
        {
            var c = Math.Clamp(v, 0, 1);
            // This is the sRGB transfer curve, the inverse of ToLinear. Values below 0.0031308 use
            // the linear segment.
            var srgb = c <= 0.0031308 ? 12.92 * c : (1.055 * Math.Pow(c, 1.0 / 2.4)) - 0.055;
            return (byte)Math.Round(srgb * 255);
        }

        return new Rgb(Encode(color.R), Encode(color.G), Encode(color.B));
    }

    /// <summary>
    /// Input is 0..1 per channel. The threshold 0.04045 marks where the sRGB curve switches from
    /// linear to power.
    /// </summary>
    private static double ToLinear(double channel) => channel <= 0.04045 ? channel / 12.92 : Math.Pow((channel + 0.055) / 1.055, 2.4);

    private static Rgb Parse(string color) => TryParse(color, out var parsed, out _) ? parsed : throw new FormatException($"Not a colour: '{color}'.");

    // A 3-, 4-, 6- or 8-digit hex, colour channels first and alpha last, or a named colour other than a system colour,
    // resolved through Color.FromName with its alpha.
    private static bool TryParse(string? text, out Rgb color, out double alpha)
    {
        color = default;
        alpha = 1;
        var trimmed = text?.Trim() ?? string.Empty;
        // The hex branch allows 3, 4, 6 or 8 digits. Any other length, or a non-hex digit, falls
        // through to named-colour lookup.
        if (trimmed.StartsWith('#') && trimmed.Length is 4 or 5 or 7 or 9 && trimmed.Skip(1).All(Uri.IsHexDigit))
        {
            // A digit doubles per channel for a short form; an absent fourth digit means full coverage.
            var digits = trimmed.Length <= 5
                ? string.Concat(trimmed.Skip(1).Select(d => new string(d, 2)))
                : trimmed[1..];
            byte Channel(int index) => byte.Parse(digits.AsSpan(index * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);

            color = new Rgb(Channel(0), Channel(1), Channel(2));
            // Alpha is 0..1. For example, "#0008" gives 0x88/255 ≈ 0.53.
            alpha = digits.Length == 8 ? Channel(3) / 255.0 : 1;
            return true;
        }

        var named = System.Drawing.Color.FromName(trimmed);
        // FromName never throws on unknown text and instead returns an unknown colour. The
        // IsKnownColor check rejects that, and system colours are refused because they depend on
        // the machine.
        if (named.IsKnownColor && !named.IsSystemColor)
        {
            color = new Rgb(named.R, named.G, named.B);
            alpha = named.A / 255.0;
            return true;
        }

        return false;
    }

    private static string ToHex(Rgb color) => $"#{color.R:X2}{color.G:X2}{color.B:X2}";

    /// <summary>sRGB in bytes 0..255.</summary>
    private readonly record struct Rgb(byte R, byte G, byte B);

    /// <summary>L 0..1, hue 0..360, and near-zero chroma reported as hue 0.</summary>
    private readonly record struct Oklch(double L, double C, double H);

    /// <summary>Linear sRGB; each channel passes through Encode on the way out to display bytes.</summary>
    private readonly record struct Linear(double R, double G, double B)
    {
        /// <summary>
        /// The 1e-9 tolerance stops floating-point noise at the gamut edge from forcing a needless
        /// bisection.
        /// </summary>
        public bool InGamut => R is >= -1e-9 and <= 1.0 + 1e-9 && G is >= -1e-9 and <= 1.0 + 1e-9 && B is >= -1e-9 and <= 1.0 + 1e-9;

        public Linear Clip() => new(Math.Clamp(R, 0, 1), Math.Clamp(G, 0, 1), Math.Clamp(B, 0, 1));
    }
}
