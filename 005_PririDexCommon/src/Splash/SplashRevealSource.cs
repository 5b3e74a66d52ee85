/*
 * Records what triggered the splash reveal: nothing, a navigation or a timer.
 */
namespace PririDex.Common.Splash;

public enum SplashRevealSource
{
    None,
    Navigated,
    Timer
}
