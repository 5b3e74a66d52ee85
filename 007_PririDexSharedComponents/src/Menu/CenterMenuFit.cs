namespace PririDex.SharedComponents.Menu;

/// <summary>
/// Pure center-menu overflow logic: decides how many center buttons may be shown.
/// </summary>
public static class CenterMenuFit
{
    /// <summary>Minimum required width for the tabs.</summary>
    public const int TabsMinWidthPx = 48;
    
    /// <summary>Slack added when sizing the grow check to avoid sub-pixel flicker.</summary>
    public const int GrowMarginPx = 8;

    /// <summary>
    /// Next allowed center-button count for the overflow button.
    /// Grows when there is definitely room, shrinks when there is definitely not.
    /// Returns `cap` unchanged when uncertain (no clip, not at the cap ceiling).
    /// </summary>
    public static int Next(
        int cap,
        int maxCap,
        int visibleButtons,
        bool hasOverflowButton,
        int clipPx,
        int tabsWidthPx,
        int buttonPx)
    {
        // A zero or negative button width would divide by zero below, so the count is kept as it
        // is.
        if (buttonPx <= 0)
        {
            return cap;
        }

        int newCount;
        if (clipPx > 0 && visibleButtons > 0)
        {
            // Without an overflow button yet, one more button must give way to make room for it.
            int adjusted = hasOverflowButton ? clipPx : clipPx + buttonPx;
            
            // Number of buttons to drop: ceil(adjusted / buttonPx).
            int shortfall = (adjusted + buttonPx - 1) / buttonPx;
            newCount = System.Math.Max(0, visibleButtons - shortfall);
        }
        else
        {
            // Grow path: the width the tabs have beyond their minimum and the anti-flicker slack.
            // Example: tabs 200px leave 200 - 48 - 8 = 144px, which fits 3 more 40px buttons.
            int freeWidth = tabsWidthPx - TabsMinWidthPx - GrowMarginPx;
            // It only grows while an overflow button exists, so there are hidden buttons left to
            // bring back, and only while below maxCap.
            if (hasOverflowButton && cap < maxCap && freeWidth >= buttonPx)
            {
                newCount = System.Math.Min(maxCap, cap + (freeWidth / buttonPx));
            }
            else
            {
                newCount = cap;
            }
        }

        return newCount;
    }
}
