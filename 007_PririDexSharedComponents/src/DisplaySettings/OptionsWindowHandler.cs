/*
 * Tracks whether the options window is shown, and raises `OnChange` on every set, even one to the
 * same value.
 */
namespace PririDex.SharedComponents.DisplaySettings;

public class OptionsWindowHandler
{
    public Action<bool>? OnChange;

    private bool _showWindow;
    public bool IsShowing
    {
        get => _showWindow;
        private set
        {
            _showWindow = value;
            OnChange?.Invoke(_showWindow);
        }
    }

    public void Show()
    {
        IsShowing = true;
    }

    public void Close()
    {
        IsShowing = false;
    }
}
