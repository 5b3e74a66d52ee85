// Stand-in for Telerik UI for Blazor: the enums this program's components pass.
namespace Telerik.Blazor
{
    public enum AdaptiveMode { None, Auto }
    public enum AnimationType { None, Fade, SlideRight, SlideLeft, SlideUp, SlideDown }
    public enum ButtonGroupSelectionMode { Single, Multiple }
    public enum ButtonType { Button, Submit, Reset }
    public enum CalendarOrientation { Horizontal, Vertical }
    public enum ColorFormat { Hex, Rgb }
    public enum DrawerMode { Overlay, Push }
    public enum DrawerPosition { Start, End }
    public enum EditorEditMode { Iframe, Div }
    public enum FormEditorType { TextBox, CheckBox, TextArea, NumericTextBox, DatePicker }
    public enum FormOrientation { Horizontal, Vertical }
    public enum GridEditMode { None, Incell, Inline, Popup }
    public enum GridEditorType { TextBox, TextArea, CheckBox, DatePicker, NumericTextBox }
    public enum GridFilterMode { None, FilterRow, FilterMenu }
    public enum GridSelectionMode { None, Single, Multiple }
    public enum ListBoxSelectionMode { Single, Multiple }
    public enum ListBoxToolBarPosition { Top, Bottom, Left, Right, None }
    public enum MenuOrientation { Horizontal, Vertical }
    public enum MenuShowEvent { MouseEnter, Click }
    public enum MenuHideEvent { MouseLeave, Click }
    public enum MultiSelectTagMode { Multiple, Single }
    public enum NotificationHorizontalPosition { Left, Center, Right }
    public enum NotificationVerticalPosition { Top, Bottom }
    public enum ProgressBarLabelPosition { Start, Center, End }
    public enum SchedulerGroupOrientation { Horizontal, Vertical }
    public enum SchedulerView { Day, Week, MultiDay, Month }
    public enum SliderTickPosition { None, Before, After, Both }
    public enum SplitterOrientation { Horizontal, Vertical }
    public enum StringFilterOperator { StartsWith, Contains }
    public enum TabPosition { Top, Bottom, Left, Right }
    public enum TextAreaResizeMode { None, Vertical, Auto }
    public enum WindowState { Default, Minimized, Maximized }
}

namespace Telerik.Blazor.Components
{
    public enum DockManagerPaneOrientation { Horizontal, Vertical }
    public enum LoaderPosition { Top, Start, End }
    public enum LoaderType { Pulsing, InfiniteSpinner, ConvergingSpinner }
    public enum TooltipPosition { Top, Bottom, Left, Right }
    public enum TreeViewSelectionMode { None, Single, Multiple }
    public enum TabStripOverflowMode { None, Scroll, Menu }
}
