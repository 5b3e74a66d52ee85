/*
 * Process-wide offline-mode availability flag, false until assigned.
 */
namespace PririDex.Common.Models.Identity;

public abstract class OfflineModeHelper
{
    public static bool OfflineModeAvailable { get; set; }
}
