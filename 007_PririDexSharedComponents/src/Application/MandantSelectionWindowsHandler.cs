/*
 * Holds whether the mandant selection window is shown. Every Show or Close invokes OnChange with
 * the new value, even when it is unchanged.
 */
using Microsoft.AspNetCore.Components;
using System;

namespace PririDex.SharedComponents.Application;

public class MandantSelectionWindowsHandler
{
    private bool _showWindow;
    public bool IsShowing
    {
        get => _showWindow;
        private set { _showWindow = value; OnChange?.Invoke(_showWindow); }
    }

    public Action<bool>? OnChange;

    public void Show() { IsShowing = true; }

    public void Close() { IsShowing = false; }
}
