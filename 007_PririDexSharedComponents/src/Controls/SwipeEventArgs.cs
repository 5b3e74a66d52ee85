/*
 * Carries the direction of a swipe gesture to event handlers.
 */
namespace PririDex.SharedComponents.Controls;

public class SwipeEventArgs:EventArgs
{
    public SwipeDirection? Direction { get; set; }
}
