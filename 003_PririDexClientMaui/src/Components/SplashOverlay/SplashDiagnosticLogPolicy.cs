using System.Globalization;

namespace PririDex.ClientMaui.Components.SplashOverlay;

/// <summary>
/// Line format and size bounds of the splash diagnostics log (logs/splash.log): one line per
/// message with its UTC time, and only the newest lines kept.
/// </summary>
internal static class SplashDiagnosticLogPolicy
{
    internal const int MaxLines = 1000;
    internal const int MaxChars = 256 * 1024;

    /// <summary>"2026-12-13T18:00:00.000Z message"; line breaks in the message become spaces.</summary>
    internal static string FormatLine(DateTimeOffset timestamp, string? message)
    {
        string text = (message ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
        return timestamp.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture) + " " + text;
    }

    /// <summary>Drops the oldest lines until at most <see cref="MaxLines"/> lines and <see cref="MaxChars"/> characters remain.</summary>
    internal static IReadOnlyList<string> TrimToBounds(IReadOnlyList<string> lines)
    {
        int start = Math.Max(0, lines.Count - MaxLines);
        long chars = 0;
        for (int i = start; i < lines.Count; i++)
        {
            chars += lines[i].Length;
        }

        while (start < lines.Count && chars > MaxChars)
        {
            chars -= lines[start].Length;
            start++;
        }

        return lines.Skip(start).ToList();
    }
}
