namespace PririDex.Common.Dialog;

/// <summary>
/// What was dropped: the control type it came from, the sender's id and the dropped data as text.
/// </summary>
public class DragDropArgs
{
    public string? ControlType { get; set; }
    public string? Sender { get; set; }
    public string? Data { get; set; }
}

/// <summary>Browser screen size in CSS pixels.</summary>
public class ScreenSize
{
    public double Width { get; set; }
    public double Height { get; set; }
}

/// <summary>Last known mouse position in CSS pixels.</summary>
public class MousePosition
{
    public double MouseX { get; set; }
    public double MouseY { get; set; }
}
