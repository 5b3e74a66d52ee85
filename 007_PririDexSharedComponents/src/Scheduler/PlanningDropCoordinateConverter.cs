/*
 * Turns physical pixel positions into CSS pixel coordinates. A screen point is first made relative
 * to the client origin, then divided by the scale.
 */
namespace PririDex.SharedComponents.Scheduler;

public readonly record struct PlanningDropPoint(double X, double Y);

public static class PlanningDropCoordinateConverter
{
    public static PlanningDropPoint ScreenPhysicalToClientCss(
        double physicalScreenX,
        double physicalScreenY,
        double physicalClientOriginX,
        double physicalClientOriginY,
        double targetRasterizationScale)
    {
        // For example, screen X 1500 with origin X 300 and scale 1.5 gives (1500 − 300) / 1.5 =
        // 800.
        return PhysicalToCss(
            physicalScreenX - physicalClientOriginX,
            physicalScreenY - physicalClientOriginY,
            targetRasterizationScale);
    }

    public static PlanningDropPoint PhysicalToCss(
        double physicalX,
        double physicalY,
        double devicePixelRatio)
    {
        ValidateScale(devicePixelRatio, nameof(devicePixelRatio));
        return new PlanningDropPoint(physicalX / devicePixelRatio, physicalY / devicePixelRatio);
    }

    private static void ValidateScale(double scale, string parameterName)
    {
        // Rejects NaN, infinity, zero and negative scales, so the division always has a positive,
        // finite divisor.
        if (!double.IsFinite(scale) || scale <= 0)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }
}
