/*
 * Holds fixed styling data for five Kendo theme families, each in a light variant and a -dark
 * variant, as ten ThemeSurfaces entries in the public Themes array, listed light first. Each entry
 * is built from a theme name, a dark flag that is true exactly for the -dark names, a hex string,
 * five hex colors, two OklchShift values and three of the private selector arrays declared above
 * it. Both variants of a family are passed the same three arrays, so each of the fifteen arrays
 * serves two entries. C# runs static field initializers in textual order, so the arrays must stay
 * declared above Themes; otherwise Themes would be built from null references. meridian-main is
 * the only entry whose shifts leave the first argument at zero and set the second through fourth.
 */
namespace PririDex.Common.DisplaySettings;

/// <summary>
/// Surface table: per theme, the surface and content colors, the OKLCH
/// shifts for the hover and pressed states, and the hover, pressed and
/// selected selector sets they apply to.
/// </summary>
public static class ThemeSurfaceTable
{
    /// <summary>
    /// The Kendo theme version this table targets.
    /// </summary>
    public const string ThemeVersion = "14.5.0";

    /// <summary>
    /// Hover set passed to default-main and default-main-dark. Every entry carries a hover state.
    /// Each one is written both as the :hover pseudo-class and as the k-hover class, and the
    /// stepper also has k-step-hover. A rule built from it therefore matches whether the state
    /// comes from the pointer or from a class set on the element. It covers primary buttons, slider
    /// handles, selected calendar cells, k-fab elements, selected drawer and panelbar items, done
    /// and current stepper indicators, and the sender's chat bubbles.
    /// </summary>
    private static readonly string[] Selectors0 = new[]
    {
        ".k-button.k-button-primary:hover",
        ".k-button.k-button-primary.k-hover",
        ".k-button.k-button-solid.k-button-primary:hover",
        ".k-button.k-button-solid.k-button-primary.k-hover",
        ".k-slider .k-draghandle:hover",
        ".k-slider .k-draghandle.k-hover",
        ".k-calendar .k-calendar-td.k-selected:hover .k-calendar-cell-inner",
        ".k-calendar .k-calendar-td.k-selected:hover .k-link",
        ".k-calendar .k-calendar-td.k-selected.k-hover .k-calendar-cell-inner",
        ".k-calendar .k-calendar-td.k-selected.k-hover .k-link",
        ".k-fab.k-hover",
        ".k-fab:hover",
        ".k-fab.k-fab-primary.k-hover",
        ".k-fab.k-fab-primary:hover",
        ".k-fab.k-fab-solid.k-hover",
        ".k-fab.k-fab-solid:hover",
        ".k-fab.k-fab-solid.k-fab-primary.k-hover",
        ".k-fab.k-fab-solid.k-fab-primary:hover",
        ".k-drawer-item.k-selected:hover",
        ".k-drawer-item.k-selected.k-hover",
        ".k-stepper .k-step-done:hover .k-step-indicator",
        ".k-stepper .k-step-done.k-hover .k-step-indicator",
        ".k-stepper .k-step-done.k-step-hover .k-step-indicator",
        ".k-stepper .k-step-current:hover .k-step-indicator",
        ".k-stepper .k-step-current.k-hover .k-step-indicator",
        ".k-stepper .k-step-current.k-step-hover .k-step-indicator",
        ".k-panelbar>.k-panelbar-header>.k-link.k-selected:hover",
        ".k-panelbar>.k-panelbar-header>.k-link.k-selected.k-hover",
        ".k-panelbar .k-panelbar-group>.k-panelbar-item>.k-link.k-selected:hover",
        ".k-panelbar .k-panelbar-group>.k-panelbar-item>.k-link.k-selected.k-hover",
        ".k-message-group-sender .k-chat-bubble:hover",
        ".k-message-group-sender .k-chat-bubble.k-hover"
    };

    /// <summary>
    /// Pressed set for the default themes. Besides :active and k-active, it lists the k-selected
    /// forms of primary buttons, k-fab elements and chat bubbles, plus the slider's k-pressed
    /// class. Selected primary buttons therefore fall in the same set as held-down ones.
    /// .k-event.k-selected appears here and in Selectors7, and in no other pressed set.
    /// </summary>
    private static readonly string[] Selectors1 = new[]
    {
        ".k-button.k-button-primary:active",
        ".k-button.k-button-primary.k-active",
        ".k-button.k-button-solid.k-button-primary:active",
        ".k-button.k-button-solid.k-button-primary.k-active",
        ".k-button.k-button-primary.k-selected",
        ".k-button.k-button-solid.k-button-primary.k-selected",
        ".k-slider .k-draghandle:active",
        ".k-slider .k-draghandle.k-active",
        ".k-slider .k-draghandle.k-pressed",
        ".k-fab.k-active",
        ".k-fab.k-selected",
        ".k-fab:active",
        ".k-fab.k-fab-primary.k-active",
        ".k-fab.k-fab-primary.k-selected",
        ".k-fab.k-fab-primary:active",
        ".k-fab.k-fab-solid.k-active",
        ".k-fab.k-fab-solid.k-selected",
        ".k-fab.k-fab-solid:active",
        ".k-fab.k-fab-solid.k-fab-primary.k-active",
        ".k-fab.k-fab-solid.k-fab-primary.k-selected",
        ".k-fab.k-fab-solid.k-fab-primary:active",
        ".k-event.k-selected",
        ".k-message-group-sender .k-chat-bubble:active",
        ".k-message-group-sender .k-chat-bubble.k-active",
        ".k-message-group-sender .k-chat-bubble.k-selected"
    };

    /// <summary>
    /// Third set for the default themes, the one the class summary calls selected. Most entries are
    /// resting or checked states: badges, avatars, checked checkboxes and radios, the on switch
    /// track, primary notifications and spreadsheet selection. It also holds the hover and active
    /// forms of outline primary buttons. The slider handle's :hover and k-hover are here too, and
    /// Selectors0 lists them as well, so a change to one list should be checked against the other.
    /// </summary>
    private static readonly string[] Selectors2 = new[]
    {
        ".k-drop-hint-h .k-drop-hint-start",
        ".k-drop-hint-h .k-drop-hint-end",
        ".k-drop-hint-v .k-drop-hint-start",
        ".k-drop-hint-v .k-drop-hint-end",
        ".k-badge",
        ".k-badge.k-badge-primary",
        ".k-badge.k-badge-solid",
        ".k-badge.k-badge-solid.k-badge-primary",
        ".k-button.k-selected",
        ".k-button.k-button-base.k-selected",
        ".k-button.k-button-solid.k-selected",
        ".k-button.k-button-solid.k-button-base.k-selected",
        ".k-button.k-button-primary",
        ".k-button.k-button-solid.k-button-primary",
        ".k-button.k-button-outline.k-button-primary:hover",
        ".k-button.k-button-outline.k-button-primary.k-hover",
        ".k-button.k-button-outline.k-button-primary:active",
        ".k-button.k-button-outline.k-button-primary.k-active",
        ".k-button.k-button-outline.k-button-primary.k-selected",
        ".k-avatar",
        ".k-avatar.k-avatar-primary",
        ".k-avatar.k-avatar-solid",
        ".k-avatar.k-avatar-solid.k-avatar-primary",
        ".k-checkbox:checked",
        ".k-checkbox.k-checked",
        ".k-listbox .k-drop-hint",
        ".k-radio:checked",
        ".k-radio.k-checked",
        ".k-slider .k-draghandle",
        ".k-slider .k-draghandle:hover",
        ".k-slider .k-draghandle.k-hover",
        ".k-switch-on .k-switch-track",
        ".k-fab",
        ".k-fab.k-fab-primary",
        ".k-fab.k-fab-solid",
        ".k-fab.k-fab-solid.k-fab-primary",
        ".k-notification.k-notification-primary",
        ".k-stepper .k-step-done .k-step-indicator",
        ".k-stepper .k-step-current .k-step-indicator",
        ".k-docking-preview",
        ".k-spreadsheet-selection",
        ".k-spreadsheet-selection-highlight",
        ".k-spreadsheet .k-auto-fill",
        ".k-spreadsheet .k-filter-range",
        ".k-spreadsheet-drawing .k-spreadsheet-drawing-handle",
        ".k-task-planned .k-task-moment",
        ".k-message-group-sender .k-chat-bubble",
        ".k-message-group-sender .k-chat-bubble:focus",
        ".k-message-group-sender .k-chat-bubble.k-focus"
    };

    /// <summary>
    /// Hover set for bootstrap-main and bootstrap-main-dark. It repeats Selectors0 except for the
    /// panelbar entries and adds selected list items, sticky list headers, option labels, custom
    /// values and treeview item content under hover. The option-label entries put k-selected before
    /// the component class. They still match the same elements, because CSS ignores class order
    /// within a compound selector.
    /// </summary>
    private static readonly string[] Selectors3 = new[]
    {
        ".k-list-sticky-header-item.k-selected:hover",
        ".k-list-sticky-header-item.k-selected.k-hover",
        ".k-list-item.k-selected:hover",
        ".k-selected.k-list-optionlabel:hover",
        ".k-list-item.k-selected.k-hover",
        ".k-selected.k-hover.k-list-optionlabel",
        ".k-list-custom-value.k-selected:hover",
        ".k-list-custom-value.k-selected.k-hover",
        ".k-button.k-button-primary:hover",
        ".k-button.k-button-primary.k-hover",
        ".k-button.k-button-solid.k-button-primary:hover",
        ".k-button.k-button-solid.k-button-primary.k-hover",
        ".k-slider .k-draghandle:hover",
        ".k-slider .k-draghandle.k-hover",
        ".k-calendar .k-calendar-td.k-selected:hover .k-calendar-cell-inner",
        ".k-calendar .k-calendar-td.k-selected:hover .k-link",
        ".k-calendar .k-calendar-td.k-selected.k-hover .k-calendar-cell-inner",
        ".k-calendar .k-calendar-td.k-selected.k-hover .k-link",
        ".k-treeview-item-content.k-selected:hover",
        ".k-treeview-item-content.k-selected.k-hover",
        ".k-fab:hover",
        ".k-fab.k-hover",
        ".k-fab.k-fab-primary:hover",
        ".k-fab.k-fab-primary.k-hover",
        ".k-fab.k-fab-solid:hover",
        ".k-fab.k-fab-solid.k-hover",
        ".k-fab.k-fab-solid.k-fab-primary:hover",
        ".k-fab.k-fab-solid.k-fab-primary.k-hover",
        ".k-drawer-item.k-selected:hover",
        ".k-drawer-item.k-selected.k-hover",
        ".k-stepper .k-step-done:hover .k-step-indicator",
        ".k-stepper .k-step-done.k-hover .k-step-indicator",
        ".k-stepper .k-step-done.k-step-hover .k-step-indicator",
        ".k-stepper .k-step-current:hover .k-step-indicator",
        ".k-stepper .k-step-current.k-hover .k-step-indicator",
        ".k-stepper .k-step-current.k-step-hover .k-step-indicator",
        ".k-message-group-sender .k-chat-bubble:hover",
        ".k-message-group-sender .k-chat-bubble.k-hover"
    };

    /// <summary>
    /// Pressed set for the bootstrap themes. Unlike Selectors1, it opens with selected buttons of
    /// any kind, not only primary ones, through .k-button.k-selected and its base and solid forms.
    /// It has no .k-event.k-selected entry. These selected-button selectors sit in the third set,
    /// Selectors2, for the default themes but here in the pressed set for bootstrap.
    /// </summary>
    private static readonly string[] Selectors4 = new[]
    {
        ".k-button.k-selected",
        ".k-button.k-button-base.k-selected",
        ".k-button.k-button-solid.k-selected",
        ".k-button.k-button-solid.k-button-base.k-selected",
        ".k-button.k-button-primary:active",
        ".k-button.k-button-primary.k-active",
        ".k-button.k-button-solid.k-button-primary:active",
        ".k-button.k-button-solid.k-button-primary.k-active",
        ".k-button.k-button-primary.k-selected",
        ".k-button.k-button-solid.k-button-primary.k-selected",
        ".k-slider .k-draghandle:active",
        ".k-slider .k-draghandle.k-active",
        ".k-slider .k-draghandle.k-pressed",
        ".k-fab:active",
        ".k-fab.k-active",
        ".k-fab.k-selected",
        ".k-fab.k-fab-primary:active",
        ".k-fab.k-fab-primary.k-active",
        ".k-fab.k-fab-primary.k-selected",
        ".k-fab.k-fab-solid:active",
        ".k-fab.k-fab-solid.k-active",
        ".k-fab.k-fab-solid.k-selected",
        ".k-fab.k-fab-solid.k-fab-primary:active",
        ".k-fab.k-fab-solid.k-fab-primary.k-active",
        ".k-fab.k-fab-solid.k-fab-primary.k-selected",
        ".k-message-group-sender .k-chat-bubble:active",
        ".k-message-group-sender .k-chat-bubble.k-active",
        ".k-message-group-sender .k-chat-bubble.k-selected"
    };

    /// <summary>
    /// Third set for the bootstrap themes, the longest after Selectors8. Compared with Selectors2,
    /// it adds the drag clue, the marquee color, indeterminate checkboxes, and focused checked
    /// checkboxes and radios. It also adds selected calendar cells, treeview items, items under
    /// k-ct-popup, and Gantt milestones and single tasks. It drops selected plain buttons, slider
    /// hover, primary notifications and the docking preview.
    /// </summary>
    private static readonly string[] Selectors5 = new[]
    {
        ".k-drop-hint-h .k-drop-hint-start",
        ".k-drop-hint-h .k-drop-hint-end",
        ".k-drop-hint-v .k-drop-hint-start",
        ".k-drop-hint-v .k-drop-hint-end",
        ".k-drag-clue",
        ".k-badge",
        ".k-badge.k-badge-primary",
        ".k-badge.k-badge-solid",
        ".k-badge.k-badge-solid.k-badge-primary",
        ".k-button.k-button-primary",
        ".k-button.k-button-solid.k-button-primary",
        ".k-button.k-button-outline.k-button-primary:hover",
        ".k-button.k-button-outline.k-button-primary.k-hover",
        ".k-button.k-button-outline.k-button-primary:active",
        ".k-button.k-button-outline.k-button-primary.k-active",
        ".k-button.k-button-outline.k-button-primary.k-selected",
        ".k-avatar",
        ".k-avatar.k-avatar-primary",
        ".k-avatar.k-avatar-solid",
        ".k-avatar.k-avatar-solid.k-avatar-primary",
        ".k-marquee-color",
        ".k-checkbox:indeterminate",
        ".k-checkbox.k-indeterminate",
        ".k-checkbox:checked",
        ".k-checkbox.k-checked",
        ".k-checkbox:checked:focus",
        ".k-checkbox.k-checked.k-focus",
        ".k-listbox .k-drop-hint",
        ".k-radio:checked",
        ".k-radio.k-checked",
        ".k-radio:checked:focus",
        ".k-radio.k-checked.k-focus",
        ".k-slider .k-draghandle",
        ".k-calendar .k-calendar-td.k-selected .k-calendar-cell-inner",
        ".k-calendar .k-calendar-td.k-selected .k-link",
        ".k-treeview-item-content.k-selected",
        ".k-switch-on .k-switch-track",
        ".k-fab",
        ".k-fab.k-fab-primary",
        ".k-fab.k-fab-solid",
        ".k-fab.k-fab-solid.k-fab-primary",
        ".k-stepper .k-step-done .k-step-indicator",
        ".k-stepper .k-step-current .k-step-indicator",
        ".k-spreadsheet-selection",
        ".k-spreadsheet-selection-highlight",
        ".k-spreadsheet .k-auto-fill",
        ".k-spreadsheet .k-filter-range",
        ".k-spreadsheet-drawing .k-spreadsheet-drawing-handle",
        ".k-ct-popup .k-selected",
        ".k-gantt .k-treelist-scrollable .k-task-milestone.k-selected .k-task-milestone-content",
        ".k-task-milestone.k-selected",
        ".k-task-single.k-selected",
        ".k-task-planned .k-task-moment",
        ".k-message-group-sender .k-chat-bubble",
        ".k-message-group-sender .k-chat-bubble:focus",
        ".k-message-group-sender .k-chat-bubble.k-focus"
    };

    /// <summary>
    /// Hover set for material-main and material-main-dark, and a short one. It covers primary
    /// buttons, selected calendar cells, done and current stepper indicators, the dock indicator
    /// and sender chat bubbles. It has none of the slider handle, k-fab or drawer hover entries
    /// that Selectors0 and Selectors3 carry.
    /// </summary>
    private static readonly string[] Selectors6 = new[]
    {
        ".k-button.k-button-primary:hover",
        ".k-button.k-button-primary.k-hover",
        ".k-button.k-button-solid.k-button-primary:hover",
        ".k-button.k-button-solid.k-button-primary.k-hover",
        ".k-calendar .k-calendar-td.k-selected:hover .k-calendar-cell-inner",
        ".k-calendar .k-calendar-td.k-selected:hover .k-link",
        ".k-calendar .k-calendar-td.k-selected.k-hover .k-calendar-cell-inner",
        ".k-calendar .k-calendar-td.k-selected.k-hover .k-link",
        ".k-stepper .k-step-done:hover .k-step-indicator",
        ".k-stepper .k-step-done.k-hover .k-step-indicator",
        ".k-stepper .k-step-done.k-step-hover .k-step-indicator",
        ".k-stepper .k-step-current:hover .k-step-indicator",
        ".k-stepper .k-step-current.k-hover .k-step-indicator",
        ".k-stepper .k-step-current.k-step-hover .k-step-indicator",
        ".k-dock-indicator:hover",
        ".k-dock-indicator.k-hover",
        ".k-message-group-sender .k-chat-bubble:hover",
        ".k-message-group-sender .k-chat-bubble.k-hover"
    };

    /// <summary>
    /// Pressed set for the material themes. Beyond the plain :active, k-active and k-selected
    /// forms, it spells out every mix of focus (:focus or k-focus), hover (:hover or k-hover) and a
    /// pressed or selected state for primary buttons. That is two by two by three, giving twelve
    /// selectors for each of the two button forms. These selectors carry higher CSS specificity
    /// than the plain forms. The set also holds focused and selected solid k-bottom-nav items, so
    /// it is not only active states.
    /// </summary>
    private static readonly string[] Selectors7 = new[]
    {
        ".k-button.k-button-primary:active",
        ".k-button.k-button-primary.k-active",
        ".k-button.k-button-solid.k-button-primary:active",
        ".k-button.k-button-solid.k-button-primary.k-active",
        ".k-button.k-button-primary.k-selected",
        ".k-button.k-button-solid.k-button-primary.k-selected",
        ".k-button.k-button-primary:focus:hover:active",
        ".k-button.k-button-primary:focus:hover.k-active",
        ".k-button.k-button-primary:focus:hover.k-selected",
        ".k-button.k-button-primary:focus.k-hover:active",
        ".k-button.k-button-primary:focus.k-hover.k-active",
        ".k-button.k-button-primary:focus.k-hover.k-selected",
        ".k-button.k-button-primary.k-focus:hover:active",
        ".k-button.k-button-primary.k-focus:hover.k-active",
        ".k-button.k-button-primary.k-focus:hover.k-selected",
        ".k-button.k-button-primary.k-focus.k-hover:active",
        ".k-button.k-button-primary.k-focus.k-hover.k-active",
        ".k-button.k-button-primary.k-focus.k-hover.k-selected",
        ".k-button.k-button-solid.k-button-primary:focus:hover:active",
        ".k-button.k-button-solid.k-button-primary:focus:hover.k-active",
        ".k-button.k-button-solid.k-button-primary:focus:hover.k-selected",
        ".k-button.k-button-solid.k-button-primary:focus.k-hover:active",
        ".k-button.k-button-solid.k-button-primary:focus.k-hover.k-active",
        ".k-button.k-button-solid.k-button-primary:focus.k-hover.k-selected",
        ".k-button.k-button-solid.k-button-primary.k-focus:hover:active",
        ".k-button.k-button-solid.k-button-primary.k-focus:hover.k-active",
        ".k-button.k-button-solid.k-button-primary.k-focus:hover.k-selected",
        ".k-button.k-button-solid.k-button-primary.k-focus.k-hover:active",
        ".k-button.k-button-solid.k-button-primary.k-focus.k-hover.k-active",
        ".k-button.k-button-solid.k-button-primary.k-focus.k-hover.k-selected",
        ".k-bottom-nav.k-bottom-nav-solid .k-bottom-nav-item.k-focus",
        ".k-bottom-nav.k-bottom-nav-solid .k-bottom-nav-item:focus",
        ".k-bottom-nav.k-bottom-nav-solid .k-bottom-nav-item.k-selected",
        ".k-bottom-nav.k-bottom-nav-solid.k-bottom-nav-primary .k-bottom-nav-item.k-focus",
        ".k-bottom-nav.k-bottom-nav-solid.k-bottom-nav-primary .k-bottom-nav-item:focus",
        ".k-bottom-nav.k-bottom-nav-solid.k-bottom-nav-primary .k-bottom-nav-item.k-selected",
        ".k-event.k-selected",
        ".k-message-group-sender .k-chat-bubble:active",
        ".k-message-group-sender .k-chat-bubble.k-active",
        ".k-message-group-sender .k-chat-bubble.k-selected"
    };

    /// <summary>
    /// Third set for the material themes and the longest here. Its distinctive part is focus:
    /// k-input and k-picker appear in solid, outline and flat forms under :focus, k-focus and
    /// :focus-within, so a field also matches when an element inside it has focus. It also takes
    /// the slider handle in resting, hover, active and pressed forms, plus the reorder cue. Unlike
    /// Selectors2 and Selectors5, it has no radio entries.
    /// </summary>
    private static readonly string[] Selectors8 = new[]
    {
        ".k-drop-hint-h .k-drop-hint-start",
        ".k-drop-hint-h .k-drop-hint-end",
        ".k-drop-hint-v .k-drop-hint-start",
        ".k-drop-hint-v .k-drop-hint-end",
        ".k-badge",
        ".k-badge.k-badge-primary",
        ".k-badge.k-badge-solid",
        ".k-badge.k-badge-solid.k-badge-primary",
        ".k-button.k-button-primary",
        ".k-button.k-button-solid.k-button-primary",
        ".k-button.k-button-outline.k-button-primary:hover",
        ".k-button.k-button-outline.k-button-primary.k-hover",
        ".k-button.k-button-outline.k-button-primary:active",
        ".k-button.k-button-outline.k-button-primary.k-active",
        ".k-button.k-button-outline.k-button-primary.k-selected",
        ".k-avatar",
        ".k-avatar.k-avatar-primary",
        ".k-avatar.k-avatar-solid",
        ".k-avatar.k-avatar-solid.k-avatar-primary",
        ".k-input:focus",
        ".k-input.k-focus",
        ".k-input.k-input-solid:focus",
        ".k-input.k-input-solid.k-focus",
        ".k-input:focus-within",
        ".k-input.k-input-solid:focus-within",
        ".k-input.k-input-outline:focus",
        ".k-input.k-input-outline.k-focus",
        ".k-input.k-input-outline:focus-within",
        ".k-input.k-input-flat:focus",
        ".k-input.k-input-flat.k-focus",
        ".k-input.k-input-flat:focus-within",
        ".k-picker:focus",
        ".k-picker.k-focus",
        ".k-picker.k-picker-solid:focus",
        ".k-picker.k-picker-solid.k-focus",
        ".k-picker:focus-within",
        ".k-picker.k-picker-solid:focus-within",
        ".k-picker.k-picker-outline:focus",
        ".k-picker.k-picker-outline.k-focus",
        ".k-picker.k-picker-outline:focus-within",
        ".k-picker.k-picker-flat:focus",
        ".k-picker.k-picker-flat.k-focus",
        ".k-picker.k-picker-flat:focus-within",
        ".k-checkbox:indeterminate",
        ".k-checkbox.k-indeterminate",
        ".k-checkbox:checked",
        ".k-checkbox.k-checked",
        ".k-listbox .k-drop-hint",
        ".k-slider .k-draghandle",
        ".k-slider .k-draghandle:hover",
        ".k-slider .k-draghandle.k-hover",
        ".k-slider .k-draghandle:active",
        ".k-slider .k-draghandle.k-active",
        ".k-slider .k-draghandle.k-pressed",
        ".k-switch-on .k-switch-track",
        ".k-notification.k-notification-primary",
        ".k-stepper .k-step-done .k-step-indicator",
        ".k-stepper .k-step-current .k-step-indicator",
        ".k-docking-preview",
        ".k-reorder-cue",
        ".k-spreadsheet-selection",
        ".k-spreadsheet-selection-highlight",
        ".k-spreadsheet .k-auto-fill",
        ".k-spreadsheet .k-filter-range",
        ".k-spreadsheet-drawing .k-spreadsheet-drawing-handle",
        ".k-gantt .k-treelist-scrollable .k-task-milestone.k-selected .k-task-milestone-content",
        ".k-task-milestone.k-selected",
        ".k-message-group-sender .k-chat-bubble",
        ".k-message-group-sender .k-chat-bubble:focus",
        ".k-message-group-sender .k-chat-bubble.k-focus"
    };

    /// <summary>
    /// Hover set for fluent-main and fluent-main-dark. It holds only primary buttons and k-fab
    /// elements, twelve selectors in all, with each state in both :hover and k-hover form.
    /// </summary>
    private static readonly string[] Selectors9 = new[]
    {
        ".k-button.k-button-primary:hover",
        ".k-button.k-button-primary.k-hover",
        ".k-button.k-button-solid.k-button-primary:hover",
        ".k-button.k-button-solid.k-button-primary.k-hover",
        ".k-fab.k-hover",
        ".k-fab:hover",
        ".k-fab.k-fab-primary.k-hover",
        ".k-fab.k-fab-primary:hover",
        ".k-fab.k-fab-solid.k-hover",
        ".k-fab.k-fab-solid:hover",
        ".k-fab.k-fab-solid.k-fab-primary.k-hover",
        ".k-fab.k-fab-solid.k-fab-primary:hover"
    };

    /// <summary>
    /// Pressed set for the fluent themes. It holds primary buttons and k-fab elements in active and
    /// selected forms. It also holds solid k-bottom-nav items, both plain and with
    /// k-bottom-nav-primary, under :active, k-active and k-selected. Focused bottom-nav items are
    /// in Selectors11 instead, the reverse of the material themes, where Selectors7 holds them.
    /// </summary>
    private static readonly string[] Selectors10 = new[]
    {
        ".k-button.k-button-primary:active",
        ".k-button.k-button-primary.k-active",
        ".k-button.k-button-solid.k-button-primary:active",
        ".k-button.k-button-solid.k-button-primary.k-active",
        ".k-button.k-button-primary.k-selected",
        ".k-button.k-button-solid.k-button-primary.k-selected",
        ".k-fab.k-active",
        ".k-fab.k-selected",
        ".k-fab:active",
        ".k-fab.k-fab-primary.k-active",
        ".k-fab.k-fab-primary.k-selected",
        ".k-fab.k-fab-primary:active",
        ".k-fab.k-fab-solid.k-active",
        ".k-fab.k-fab-solid.k-selected",
        ".k-fab.k-fab-solid:active",
        ".k-fab.k-fab-solid.k-fab-primary.k-active",
        ".k-fab.k-fab-solid.k-fab-primary.k-selected",
        ".k-fab.k-fab-solid.k-fab-primary:active",
        ".k-bottom-nav.k-bottom-nav-solid .k-bottom-nav-item:active",
        ".k-bottom-nav.k-bottom-nav-solid .k-bottom-nav-item.k-active",
        ".k-bottom-nav.k-bottom-nav-solid .k-bottom-nav-item.k-selected",
        ".k-bottom-nav.k-bottom-nav-solid.k-bottom-nav-primary .k-bottom-nav-item:active",
        ".k-bottom-nav.k-bottom-nav-solid.k-bottom-nav-primary .k-bottom-nav-item.k-active",
        ".k-bottom-nav.k-bottom-nav-solid.k-bottom-nav-primary .k-bottom-nav-item.k-selected"
    };

    /// <summary>
    /// Third set for the fluent themes. Besides badges, primary and outline primary buttons,
    /// avatars and k-fab elements, it lists the solid k-bottom-nav container itself and its focused
    /// items. From the spreadsheet it takes only the filter range. It has no checkbox, switch or
    /// slider entries, which the default, bootstrap and material third sets all carry.
    /// </summary>
    private static readonly string[] Selectors11 = new[]
    {
        ".k-badge",
        ".k-badge.k-badge-primary",
        ".k-badge.k-badge-solid",
        ".k-badge.k-badge-solid.k-badge-primary",
        ".k-button.k-button-primary",
        ".k-button.k-button-solid.k-button-primary",
        ".k-button.k-button-outline.k-button-primary:hover",
        ".k-button.k-button-outline.k-button-primary.k-hover",
        ".k-button.k-button-outline.k-button-primary:active",
        ".k-button.k-button-outline.k-button-primary.k-active",
        ".k-button.k-button-outline.k-button-primary.k-selected",
        ".k-avatar",
        ".k-avatar.k-avatar-primary",
        ".k-avatar.k-avatar-solid",
        ".k-avatar.k-avatar-solid.k-avatar-primary",
        ".k-marquee-color",
        ".k-listbox .k-drop-hint",
        ".k-fab",
        ".k-fab.k-fab-primary",
        ".k-fab.k-fab-solid",
        ".k-fab.k-fab-solid.k-fab-primary",
        ".k-bottom-nav.k-bottom-nav-solid",
        ".k-bottom-nav.k-bottom-nav-solid.k-bottom-nav-primary",
        ".k-bottom-nav.k-bottom-nav-solid .k-bottom-nav-item:focus",
        ".k-bottom-nav.k-bottom-nav-solid .k-bottom-nav-item.k-focus",
        ".k-bottom-nav.k-bottom-nav-solid.k-bottom-nav-primary .k-bottom-nav-item:focus",
        ".k-bottom-nav.k-bottom-nav-solid.k-bottom-nav-primary .k-bottom-nav-item.k-focus",
        ".k-spreadsheet .k-filter-range"
    };

    /// <summary>
    /// Hover set for meridian-main and meridian-main-dark. It takes k-fab elements only in their
    /// primary forms, not the plain .k-fab or .k-fab-solid ones that Selectors0, Selectors3 and
    /// Selectors9 list. It adds the dock indicator, which Selectors6 also has.
    /// </summary>
    private static readonly string[] Selectors12 = new[]
    {
        ".k-button.k-button-primary:hover",
        ".k-button.k-button-primary.k-hover",
        ".k-button.k-button-solid.k-button-primary:hover",
        ".k-button.k-button-solid.k-button-primary.k-hover",
        ".k-fab.k-fab-primary.k-hover",
        ".k-fab.k-fab-primary:hover",
        ".k-fab.k-fab-solid.k-fab-primary.k-hover",
        ".k-fab.k-fab-solid.k-fab-primary:hover",
        ".k-dock-indicator:hover",
        ".k-dock-indicator.k-hover"
    };

    /// <summary>
    /// Pressed set for the meridian themes and the counterpart of Selectors12. It holds primary
    /// buttons and primary k-fab forms under :active, k-active and k-selected, twelve selectors in
    /// all. It has no bottom-nav, slider or chat entries.
    /// </summary>
    private static readonly string[] Selectors13 = new[]
    {
        ".k-button.k-button-primary:active",
        ".k-button.k-button-primary.k-active",
        ".k-button.k-button-solid.k-button-primary:active",
        ".k-button.k-button-solid.k-button-primary.k-active",
        ".k-button.k-button-primary.k-selected",
        ".k-button.k-button-solid.k-button-primary.k-selected",
        ".k-fab.k-fab-primary.k-active",
        ".k-fab.k-fab-primary.k-selected",
        ".k-fab.k-fab-primary:active",
        ".k-fab.k-fab-solid.k-fab-primary.k-active",
        ".k-fab.k-fab-solid.k-fab-primary.k-selected",
        ".k-fab.k-fab-solid.k-fab-primary:active"
    };

    /// <summary>
    /// Third set for the meridian themes. Like Selectors12 and Selectors13, it keeps only primary
    /// k-fab forms. It is the only set with the chart wizard's selected icon background area and
    /// with selected taskboard cards. It has no checkbox, radio, switch, slider or chat bubble
    /// entries.
    /// </summary>
    private static readonly string[] Selectors14 = new[]
    {
        ".k-drop-hint-h .k-drop-hint-start",
        ".k-drop-hint-h .k-drop-hint-end",
        ".k-drop-hint-v .k-drop-hint-start",
        ".k-drop-hint-v .k-drop-hint-end",
        ".k-badge",
        ".k-badge.k-badge-primary",
        ".k-badge.k-badge-solid",
        ".k-badge.k-badge-solid.k-badge-primary",
        ".k-button.k-button-primary",
        ".k-button.k-button-solid.k-button-primary",
        ".k-button.k-button-outline.k-button-primary:hover",
        ".k-button.k-button-outline.k-button-primary.k-hover",
        ".k-button.k-button-outline.k-button-primary:active",
        ".k-button.k-button-outline.k-button-primary.k-active",
        ".k-button.k-button-outline.k-button-primary.k-selected",
        ".k-avatar",
        ".k-avatar.k-avatar-primary",
        ".k-avatar.k-avatar-solid",
        ".k-avatar.k-avatar-solid.k-avatar-primary",
        ".k-listbox .k-drop-hint",
        ".k-fab.k-fab-primary",
        ".k-fab.k-fab-solid.k-fab-primary",
        ".k-notification.k-notification-primary",
        ".k-docking-preview",
        ".k-chart-wizard .k-icon-text-wrapper.k-selected .k-icon-background-area",
        ".k-spreadsheet-selection",
        ".k-spreadsheet-selection-highlight",
        ".k-spreadsheet .k-auto-fill",
        ".k-spreadsheet .k-filter-range",
        ".k-spreadsheet-drawing .k-spreadsheet-drawing-handle",
        ".k-taskboard-card.k-selected",
        ".k-task-planned .k-task-moment"
    };

    /// <summary>
    /// One surface table per theme name.
    /// </summary>
    public static readonly ThemeSurfaces[] Themes = new ThemeSurfaces[]
    {
        new ThemeSurfaces(
            "default-main", false,
            "e07e71e7af41c2ad6c61e8ea09134fb74afe438200d9e4ee5a5fa0893151aab5",
            "#ffffff", "#fafafa", "#ffffff", "#f5f5f5", "#3d3d3d",
            new OklchShift(-0.044, 0, 0, 0, -0.012, 0),
            new OklchShift(-0.088, 0, 0, 0, -0.027, 0),
            Selectors0, Selectors1, Selectors2),
        new ThemeSurfaces(
            "default-main-dark", true,
            "31e90bc7fd0962bcda78ed5339304e00eb93c03089fdecda0253d7af3f510493",
            "#141414", "#242424", "#333333", "#3d3d3d", "#f5f5f5",
            new OklchShift(-0.0481, 0, 0, 0, -0.0143, -0.09),
            new OklchShift(-0.0988, 0, 0, 0, -0.03, -0.21),
            Selectors0, Selectors1, Selectors2),
        new ThemeSurfaces(
            "bootstrap-main", false,
            "bfcf0edf6a05cfae48925d905575532733a2662b2692417524b1be63f7f747d0",
            "#ffffff", "#f8f9fa", "#ffffff", "#dee2e6", "#212529",
            new OklchShift(-0.0633, 0, 0, 0, -0.0285, 0),
            new OklchShift(-0.0865, 0, 0, 0, -0.0379, 0),
            Selectors3, Selectors4, Selectors5),
        new ThemeSurfaces(
            "bootstrap-main-dark", true,
            "608867c603ab6b22063d51652329c534088bdd595324d8247853bc4a6f6cda25",
            "#212529", "#2b3035", "#212529", "#495057", "#dee2e6",
            new OklchShift(-0.0633, 0, 0, 0, -0.0285, -0.22),
            new OklchShift(-0.0865, 0, 0, 0, -0.0378, -0.22),
            Selectors3, Selectors4, Selectors5),
        new ThemeSurfaces(
            "material-main", false,
            "45ef212a338ca30402f3d0ad25dfa40b2976d12f9b340275c44dd9fd703e8638",
            "#fefbff", "#f7f3fa", "#ffffff", "#eae5ec", "#1d1b20",
            new OklchShift(0.029, 0, 0, 0, 0, 0),
            new OklchShift(0.062, 0, 0, 0, 0, 0),
            Selectors6, Selectors7, Selectors8),
        new ThemeSurfaces(
            "material-main-dark", true,
            "f609c1fdce33fa1545844c853a2dbf55fead92b816eb5b78ae70f1558e36ee87",
            "#141218", "#2b2930", "#36343b", "#49454f", "#e6e0e9",
            new OklchShift(-0.0387, 0, 0, 0, 0.0039, 0.09),
            new OklchShift(-0.0575, 0, 0, 0, 0.0045, 0.02),
            Selectors6, Selectors7, Selectors8),
        new ThemeSurfaces(
            "fluent-main", false,
            "897abf5ac5ea3c252c44859cd18cd48e444ca52842d77a88463f33a1bc75815c",
            "#fafafa", "#ffffff", "#ffffff", "#ffffff", "#242424",
            new OklchShift(-0.05, 0, 0, 0, -0.0183, 0),
            new OklchShift(-0.09, 0, 0, 0, -0.0371, 0),
            Selectors9, Selectors10, Selectors11),
        new ThemeSurfaces(
            "fluent-main-dark", true,
            "3c321456660921bce8cdbbbe805694cb543e7ffb0f1538e26d03e671001da529",
            "#1f1f1f", "#292929", "#292929", "#292929", "#ffffff",
            new OklchShift(0.0499, 0, 0, 0, 0.0183, 0.21),
            new OklchShift(-0.04, 0, 0, 0, -0.0187, -2.29),
            Selectors9, Selectors10, Selectors11),
        new ThemeSurfaces(
            "meridian-main", false,
            "a15765739e42bf749a8cdb74ebacaf96a744728e19c76fd4f98f9f6b5f475915",
            "#ffffff", "#f9fafb", "#ffffff", "#f3f5f7", "#232a36",
            new OklchShift(0, 0.0922, 0.35, 0.15, -0.0023, 2.74),
            new OklchShift(0, 0.164, 0.35, 0.2, 0.0007, 8.47),
            Selectors12, Selectors13, Selectors14),
        new ThemeSurfaces(
            "meridian-main-dark", true,
            "a1194f08ade48704299de7c754e46511a1796c3f936050bbea499f42f87ccb25",
            "#060813", "#1a1d28", "#0e111c", "#2b3241", "#eceff3",
            new OklchShift(0.0315, 0, 0, 0, -0.0036, 1.02),
            new OklchShift(0.0598, 0, 0, 0, -0.0072, 2.62),
            Selectors12, Selectors13, Selectors14)
    };
}
