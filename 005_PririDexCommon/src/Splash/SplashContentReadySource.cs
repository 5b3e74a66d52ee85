/*
 * Records what signaled that splash content is ready: nothing, a navigation or a probe.
 */
namespace PririDex.Common.Splash;

public enum SplashContentReadySource
{
    None,
    Navigated,
    Probe
}
