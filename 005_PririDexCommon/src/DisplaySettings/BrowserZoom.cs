using System.Globalization;

namespace PririDex.Common.DisplaySettings
{
    /// <summary>
    /// The fixed browser zoom ladder.
    /// </summary>
    public static class BrowserZoom
    {
        /// <summary>
        /// Must stay sorted ascending: min and max, the snapping and the step walks all depend on
        /// it.
        /// </summary>
        private static readonly int[] LadderPercents =
            [25, 33, 50, 67, 75, 80, 90, 100, 110, 125, 150, 175, 200, 250, 300, 400, 500];

        /// <summary>
        /// The array is exposed read-only, so callers cannot change it.
        /// </summary>
        public static IReadOnlyList<int> Ladder => LadderPercents;

        /// <summary>
        /// The neutral level of the zoom ladder.
        /// </summary>
        public static int NeutralPercent => 100;

        public static int MinimumPercent => LadderPercents[0];

        public static int MaximumPercent => LadderPercents[^1];

        /// <summary>Snap a percentage to the nearest ladder step.</summary>
        public static int SnapToLadder(double percent) => SnapToLadder(percent, NeutralPercent);

        /// <summary>
        /// Snap a percentage to the nearest ladder step, or to <paramref name="defaultPercent"/>
        /// when that lies strictly closer.
        /// </summary>
        public static int SnapToLadder(double percent, int defaultPercent)
        {
            if (!double.IsFinite(percent))
            {
                return defaultPercent;
            }

            // Out-of-range values snap to the ends: 10 gives 25 and 900 gives 500.
            var clamped = Math.Clamp(percent, MinimumPercent, MaximumPercent);
            var best = LadderPercents[0];
            foreach (var step in LadderPercents)
            {
                // Strict "less than" keeps the lower step on a tie: 70 is 3 from both 67 and 73,
                // and 67 wins.
                if (Math.Abs(step - clamped) < Math.Abs(best - clamped))
                {
                    best = step;
                }
            }

            // The default wins only when it is strictly closer: with default 85, an input of 86
            // gives 85.
            if (Math.Abs(defaultPercent - clamped) < Math.Abs(best - clamped))
            {
                best = defaultPercent;
            }

            return best;
        }

        /// <summary>
        /// The ladder steps walked from the current percentage to a target step, the target included.
        /// </summary>
        public static IReadOnlyList<int> StepSequence(int currentPercent, int targetPercent)
        {
            // Equal values give an empty sequence even if they are not on the ladder.
            if (currentPercent == targetPercent)
            {
                return Array.Empty<int>();
            }

            // Only the target must be on the ladder; the current value may lie off it, for example
            // 85 up to 100 gives 90, 100.
            if (IndexOf(targetPercent) < 0)
            {
                throw new ArgumentException($"{targetPercent} is not a supported browser zoom step.", nameof(targetPercent));
            }

            var steps = new List<int>();
            if (targetPercent > currentPercent)
            {
                foreach (var step in LadderPercents)
                {
                    if (step > currentPercent && step <= targetPercent)
                    {
                        steps.Add(step);
                    }
                }
            }
            else
            {
                // Walking down goes in descending order: 100 down to 67 gives 90, 80, 75, 67.
                for (var i = LadderPercents.Length - 1; i >= 0; i--)
                {
                    var step = LadderPercents[i];
                    if (step >= targetPercent && step < currentPercent)
                    {
                        steps.Add(step);
                    }
                }
            }

            return steps;
        }

        public static int IndexOf(int ladderPercent) => Array.IndexOf(LadderPercents, ladderPercent);

        /// <summary>
        /// Throws for an index outside 0..16.
        /// </summary>
        public static int PercentAt(int index) => LadderPercents[index];

        /// <summary>
        /// Derive the zoom percent from the device pixel ratio and the display scale.
        /// </summary>
        public static int DerivePercent(double devicePixelRatio, double displayScale)
        {
            // Non-finite or non-positive input gives 100 instead of dividing by zero.
            if (!double.IsFinite(devicePixelRatio) || !double.IsFinite(displayScale) || devicePixelRatio <= 0 || displayScale <= 0)
            {
                return NeutralPercent;
            }

            // Example: a ratio of 1.5 on a display scale of 1.25 gives 120, which snaps to 125.
            return SnapToLadder(100.0 * devicePixelRatio / displayScale);
        }

        /// <summary>
        /// Parse a zoom text such as "50 %".
        /// </summary>
        public static bool TryParsePercent(string? text, out double percent)
        {
            var source = text?.Trim() ?? string.Empty;
            if (source.EndsWith('%'))
            {
                source = source[..^1].Trim();
            }

            // de-DE is tried first, so "1,5" reads as 1.5; "1.5" fails there with Float style and
            // falls back to the invariant culture.
            if (!double.TryParse(source, NumberStyles.Float, CultureInfo.GetCultureInfo("de-DE"), out percent) &&
                !double.TryParse(source, NumberStyles.Float, CultureInfo.InvariantCulture, out percent))
            {
                percent = 0;
                return false;
            }

            // Zero and negative values are rejected rather than clamped up to 25.
            if (!double.IsFinite(percent) || percent <= 0)
            {
                percent = 0;
                return false;
            }

            // The result is clamped but not snapped, so 60 stays 60.
            percent = Math.Clamp(percent, MinimumPercent, MaximumPercent);
            return true;
        }

        /// <summary>Format a percentage as a label ("50 %").</summary>
        public static string FormatPercent(double percent) => $"{(int)Math.Round(percent)} %";

        /// <summary>
        /// The preset captions built from the ladder. A default percent that is not on the ladder
        /// is inserted in order.
        /// </summary>
        public static IReadOnlyList<string> BuildPresetCaptions() => BuildPresetCaptions(NeutralPercent);

        public static IReadOnlyList<string> BuildPresetCaptions(int defaultPercent)
        {
            var listed = new List<int>(LadderPercents);
            if (IndexOf(defaultPercent) < 0)
            {
                // A default above every step is appended at the end.
                var insertAt = listed.FindIndex(step => step > defaultPercent);
                listed.Insert(insertAt < 0 ? listed.Count : insertAt, defaultPercent);
            }

            var captions = new List<string>(listed.Count);
            foreach (var percent in listed)
            {
                captions.Add(FormatPercent(percent));
            }

            return captions;
        }
    }
}
