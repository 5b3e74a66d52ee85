namespace PririDex.ClientMaui.Components;

/// <summary>
/// Maps the updater's semantic phase onto the 0-100 progress bar.
/// Phase-keyed, not byte-keyed: downloading owns 5-80%; the remainder sits in fixed slots.
/// </summary>
internal static class UpdateSplashProgress
{
    private const int PreparingPercent = 5;
    private const int DownloadFloorPercent = 5;   // download starts here...
    private const int DownloadCeilingPercent = 80; // ...and ends here
    private const int VerifyingPercent = 85;
    private const int InstallingPercent = 90;
    private const int HandingOverPercent = 100;

    internal static int Map(UpdatePhase phase, double downloadFraction, int previousPercent = 0)
    {
        switch (phase)
        {
            case UpdatePhase.Preparing:
                return PreparingPercent;

            case UpdatePhase.Downloading:
                // NaN would pass through Math.Clamp unchanged and poison the cast, so it counts as
                // no progress; the clamp keeps overshoot or negative fractions inside the 5-80%
                // band.
                var fraction = double.IsNaN(downloadFraction)
                    ? 0
                    : Math.Clamp(downloadFraction, 0, 1);
                // Worked example: a fraction of 0.5 gives 5 + round(37.5) = 5 + 38 = 43, since
                // midpoints round away from zero.
                return DownloadFloorPercent
                     + (int)Math.Round(fraction * (DownloadCeilingPercent - DownloadFloorPercent),
                         MidpointRounding.AwayFromZero);

            case UpdatePhase.Verifying:
                return VerifyingPercent;

            case UpdatePhase.Installing:
                return InstallingPercent;

            case UpdatePhase.HandingOver:
                return HandingOverPercent;

            // Any phase not listed above, not only Failed, returns the caller's previous value.
            default:
                // Failed keeps whatever the bar last showed.
                return previousPercent;
        }
    }
}
