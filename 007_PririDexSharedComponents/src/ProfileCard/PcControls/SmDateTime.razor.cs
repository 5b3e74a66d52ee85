/*
 * Shows one date-like value of a profile card control: as read-only formatted text, or in update
 * mode as a Telerik date, time or date-time picker, or as an ISO calendar-week box backed by a
 * hidden date picker. Parameter sets and the base class's UpdateUi event both run Update. Update
 * derives the display format, the HasDate/HasTime flags and the font styles from the control
 * model. BuildRenderTree writes those values into a style block scoped by a per-instance class
 * name, and every picker writes back through ControlValueDateTime. Focus entering or leaving the
 * frame runs the control's Enter or Exit script through StateProvider, and a dropped column is
 * forwarded to the ColumnDropped callback.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Models.Identity;
using PririDex.Common.Objects;
using PririDex.Common.Objects.ProfileCard;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.ProfileCard.Model;
using PririDex.SharedComponents.ProfileCard.Settings;
using PririDex.SharedComponents.Services;
using Telerik.Blazor.Components;
using System.Drawing;
using System.Globalization;
using System.Linq.Expressions;

namespace PririDex.SharedComponents.ProfileCard.PcControls
{
    /// <summary>
    /// Represents a Blazor component that displays and edits a date, time, date-time or calendar-week value,
    /// executing the configured Enter/Exit commands.
    /// </summary>
    /// <remarks>Outside of update mode the value is shown in a read-only text box. In update mode a date, time or
    /// date-time picker is rendered depending on the configured format. All event handler methods invoke the
    /// configured command scripts based on user interactions.</remarks>
    public class SmDateTime: SmBaseValueControl, IDisposable
    {
        /// <summary>
        /// Per-instance CSS class built from a Guid in "N" format (32 hex digits, no hyphens), so
        /// the rules in the style block apply only to this instance. The value is fixed for the
        /// component's lifetime, so the selectors and the class attribute match on every render.
        /// The text prefix keeps the class name from starting with a digit.
        /// </summary>
        private string StyleId { get; } = $"SmDateTime-{Guid.NewGuid():N}";
        /// <summary>
        /// The font defaults are rendered until Update parses a font string with exactly four
        /// comma-separated parts; if the string has any other shape, these values stay in place.
        /// </summary>
        private string FontFamily { get; set; } = "'Tahoma'";
        private string FontSize { get; set; } = "10pt";
        private string Color { get; set; } = PcHelpFunctions.HexConverter(System.Drawing.Color.Black);
        private string FontWeight { get; set; } = "normal";
        private string FontStyle { get; set; } = "normal";
        private string TextDecorationLine { get; set; } = "normal";

        /// <summary>
        /// Default used until Update replaces it with the converted format of the control. The
        /// special value "kw" selects the calendar-week display.
        /// </summary>
        private string DateTimeFormat { get; set; } = "dd.MM.yyyy";
        /// <summary>
        /// Both flags start true, so before the first Update an editable control would render the
        /// combined date-time picker.
        /// </summary>
        private bool HasDate { get; set; } = true;
        private bool HasTime { get; set; } = true;
        /// <summary>
        /// Passed as Title to each picker; the read-only input does not receive it.
        /// </summary>
        [Parameter]
        public string ToolTip { get; set; } = string.Empty;
        [Parameter]
        public int ZIndex { get; set; } = 1;
        [Parameter]
        public EventCallback<string> TextChanged { get; set; }

        /// <summary>
        /// Gets or sets the tab index of the picker.
        /// </summary>
        [Parameter]
        public int? TabIndex { get; set; } = null;

        /// <summary>
        /// The injected services below are resolved by the container when the component is created.
        /// </summary>
        [Inject]
        private IImageCacheService ImageCacheService { get; set; }

        [Inject]
        private IHelperService HelperService { get; set; }

        [Inject]
        private ICameraService CameraService { get; set; }

        [Inject]
        private SplashScreenHandler Splash { get; set; } = null!;

        [Inject]
        private MemoryLogger Logger { get; set; }

        [Inject]
        private ThemeFactory ThemesFactory { get; set; }

        [Inject]
        private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; }

        [Inject]
        private OptionsWindowHandler OptionsWindowHandling { get; set; }

        [Inject]
        private ClipboardService ClipboardService { get; set; }

        [Inject]
        private BasicObjectManager Bom { get; set; } = null!;

        [Inject]
        private ISeltavanClientClient SeltavanClient { get; set; } = null!;

        [Inject]
        private IJSRuntime Js { get; set; }

        /// <summary>
        /// Renders the style block, the picker frame and the hover component.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Outer wrapper holding the scoped style block, the picker frame and the optional
            // hover component. Sequence numbers are constant literals so the renderer can diff
            // reliably, and each branch of BuildPickerContent uses its own range so the branches
            // do not collide.
            builder.OpenElement(0, "div");

            // The style block is rebuilt on every render, so font changes made by Update and the
            // update-mode switch in BuildCssForSelectionButton take effect on the next render.
            builder.OpenElement(1, "style");
            builder.AddMarkupContent(2, "\r\n.");
            builder.AddContent(3, StyleId);
            builder.AddMarkupContent(4, " {\r\n    overflow: hidden;\r\n    font-family: '");
            builder.AddContent(5, FontFamily);
            builder.AddMarkupContent(6, "', 'Times New Roman';\r\n    font-size: ");
            builder.AddContent(7, FontSize);
            builder.AddMarkupContent(8, ";\r\n    color: ");
            builder.AddContent(9, Color);
            builder.AddMarkupContent(10, ";\r\n    font-weight: ");
            builder.AddContent(11, FontWeight);
            builder.AddMarkupContent(12, ";\r\n    font-style: ");
            builder.AddContent(13, FontStyle);
            builder.AddMarkupContent(14, ";\r\n    text-decoration-line: ");
            builder.AddContent(15, TextDecorationLine);
            builder.AddMarkupContent(16, ";\r\n    ");
            // Background rule supplied by the base class, placed inside the same scoped selector
            // as the font rules.
            builder.AddContent(17, GetBackColorCss(""));
            builder.AddMarkupContent(18, "\r\n}\r\n.");
            builder.AddContent(19, StyleId);
            // kw-picker and kw-hidden serve the calendar-week branch. kw-hidden keeps the date
            // picker in the layout but invisible, zero-width and unclickable, so it can still be
            // opened from code.
            builder.AddMarkupContent(20, " .kw-picker {\r\n    position: relative;\r\n    display: inline-block;\r\n}\r\n.");
            builder.AddContent(21, StyleId);
            builder.AddMarkupContent(22, " .kw-hidden {\r\n    opacity: 0;\r\n    width: 0 !important;\r\n    height: 0;\r\n    position: absolute;\r\n    pointer-events: none;\r\n}\r\n.");
            builder.AddContent(23, StyleId);
            // The alignment classes chosen by GetClass target the Telerik inner input element, so
            // text alignment reaches the text inside the picker.
            builder.AddMarkupContent(24, " .centered-textbox .k-input-inner {\r\n    text-align: center;\r\n}\r\n.");
            builder.AddContent(25, StyleId);
            builder.AddMarkupContent(26, " .right-textbox .k-input-inner {\r\n    text-align: right;\r\n}\r\n");
            // Adds the rule that hides the picker buttons, but only outside update mode.
            builder.AddContent(27, BuildCssForSelectionButton());
            builder.CloseElement();

            builder.AddMarkupContent(28, "\r\n");

            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "style", ControlStyle);
            // StyleId is the first class, which scopes every rule above to this frame. HoverId
            // links the frame to the HoverComponent through data-parent-id.
            builder.AddAttribute(31, "class", StyleId + " hoverable sm-textbox-frame" + SearchMatchClass);
            builder.AddAttribute(32, "data-parent-id", HoverId);
            // focusin and focusout bubble, so these handlers fire when focus moves into or out of
            // any descendant, including the picker's inner input.
            builder.AddAttribute(33, "onfocusout", EventCallback.Factory.Create<FocusEventArgs>(this, OnExit));
            builder.AddAttribute(34, "onfocusin", EventCallback.Factory.Create<FocusEventArgs>(this, OnEnter));
            // Receives key presses that bubble up from the pickers. The read-only and
            // calendar-week inputs stop propagation, so their key presses never reach this
            // handler.
            builder.AddAttribute(35, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, KeyPressed));
            // The picker content is wrapped so the base class's required-value error can be shown
            // around it.
            builder.OpenComponent<ErrorProvider>(36);
            builder.AddComponentParameter(37, "HasError", ShowRequiredError);
            builder.AddComponentParameter(38, "ErrorMessage", RequiredErrorMessage);
            builder.AddAttribute(39, "ChildContent", (RenderFragment)BuildPickerContent);
            builder.CloseComponent();
            builder.CloseElement();

            // The hover component is added only when the control is bound to a column. It is
            // placed at the control's Left/Top coordinates and reports drops through
            // ColumnDroppedAsync.
            if (!string.IsNullOrEmpty(ControlModel?.Control?.ColumnName))
            {
                builder.OpenComponent<HoverComponent>(121);
                builder.AddComponentParameter(122, "ParentId", HoverId);
                builder.AddComponentParameter(123, "Target1X", ControlModel.Control.Left);
                builder.AddComponentParameter(124, "Target1Y", ControlModel.Control.Top);
                builder.AddComponentParameter(125, "ColumnDropped", EventCallback.Factory.Create<ColumnDroppedEventArgs>(this, ColumnDroppedAsync));
                builder.AddComponentParameter(126, "ControlModel", ControlModel);
                builder.CloseComponent();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Renders the read-only text box or the picker matching the configured date/time format.
        /// </summary>
        private void BuildPickerContent(RenderTreeBuilder builder)
        {
            // Without a control definition nothing is rendered inside the error provider. GetClass
            // would also need Control.TextAlign.
            if (ControlModel.Control == null) return;

            // Display mode shows the value as plain text: the two-digit ISO week for "kw",
            // otherwise the value formatted with DateTimeFormat. A null value shows as an empty
            // string.
            if (!IsInUpdateMode)
            {
                builder.OpenElement(40, "input");
                builder.AddAttribute(41, "class", GetClass() + " k-textbox");
                builder.AddAttribute(42, "readonly");
                builder.AddAttribute(43, "value", DateTimeFormat == "kw"
                    ? GetKwDisplay(ControlValueDateTime)
                    : GetDisplay(ControlValueDateTime, DateTimeFormat));
                // Stopping propagation keeps key presses away from the frame's KeyPressed.
                // preventDefault is false, so the browser's default key handling still applies.
                builder.AddEventStopPropagationAttribute(44, "onkeydown", true);
                builder.AddEventPreventDefaultAttribute(45, "onkeydown", false);
                builder.CloseElement();
                return;
            }

            // The picker type is chosen from the flags set by Update: both flags give a date-time
            // picker, date only gives a date picker, time only gives a time picker.
            if (HasDate && HasTime)
            {
                builder.OpenComponent<TelerikDateTimePicker<DateTime?>>(52);
                builder.AddComponentParameter(53, "TabIndex", TabIndex);
                builder.AddComponentParameter(54, "ReadOnly", !IsInUpdateMode);
                // Placeholder text shown while the value is null.
                builder.AddComponentParameter(55, "Placeholder", "(leer)");
                builder.AddComponentParameter(56, "Size", "sm");
                builder.AddComponentParameter(57, "Rounded", "sm");
                builder.AddComponentParameter(58, "Class", GetClass());
                builder.AddComponentParameter(59, "Format", DateTimeFormat);
                builder.AddComponentParameter(60, "Title", ToolTip);
                builder.AddComponentParameter(61, "AdaptiveMode", Telerik.Blazor.AdaptiveMode.None);
                // ShowWeekNumbers comes from the global configuration. The time-only picker has no
                // calendar, so that branch does not pass it.
                builder.AddComponentParameter(62, "ShowWeekNumbers", ConfigurationHelper.ShowWeekNumbers);
                builder.AddComponentParameter(63, "Value", ControlValueDateTime);
                // Every branch writes the picked value straight back into ControlValueDateTime.
                // Because the callback is created with this component as receiver, the component
                // re-renders after each change.
                builder.AddComponentParameter(64, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this, value => { ControlValueDateTime = value; }));
                // ValueExpression identifies the bound property for Blazor form validation, as the
                // Telerik pickers expect alongside Value/ValueChanged.
                builder.AddComponentParameter(65, "ValueExpression", (Expression<Func<DateTime?>>)(() => ControlValueDateTime));
                builder.CloseComponent();
            }
            else if (HasDate && !HasTime)
            {
                builder.OpenComponent<TelerikDatePicker<DateTime?>>(66);
                builder.AddComponentParameter(67, "TabIndex", TabIndex);
                builder.AddComponentParameter(68, "ReadOnly", !IsInUpdateMode);
                builder.AddComponentParameter(69, "Placeholder", "(leer)");
                builder.AddComponentParameter(70, "Size", "sm");
                builder.AddComponentParameter(71, "Rounded", "sm");
                builder.AddComponentParameter(72, "Class", GetClass());
                builder.AddComponentParameter(73, "Format", DateTimeFormat);
                builder.AddComponentParameter(74, "Title", ToolTip);
                builder.AddComponentParameter(75, "AdaptiveMode", Telerik.Blazor.AdaptiveMode.None);
                builder.AddComponentParameter(76, "ShowWeekNumbers", ConfigurationHelper.ShowWeekNumbers);
                builder.AddComponentParameter(77, "Value", ControlValueDateTime);
                builder.AddComponentParameter(78, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this, value => { ControlValueDateTime = value; }));
                builder.AddComponentParameter(79, "ValueExpression", (Expression<Func<DateTime?>>)(() => ControlValueDateTime));
                builder.CloseComponent();
            }
            else if (!HasDate && HasTime)
            {
                builder.OpenComponent<TelerikTimePicker<DateTime?>>(80);
                builder.AddComponentParameter(81, "TabIndex", TabIndex);
                builder.AddComponentParameter(82, "ReadOnly", !IsInUpdateMode);
                builder.AddComponentParameter(83, "Placeholder", "(leer)");
                builder.AddComponentParameter(84, "Size", "sm");
                builder.AddComponentParameter(85, "Rounded", "sm");
                builder.AddComponentParameter(86, "Class", GetClass());
                builder.AddComponentParameter(87, "Format", DateTimeFormat);
                builder.AddComponentParameter(88, "Title", ToolTip);
                builder.AddComponentParameter(89, "AdaptiveMode", Telerik.Blazor.AdaptiveMode.None);
                builder.AddComponentParameter(90, "Value", ControlValueDateTime);
                builder.AddComponentParameter(91, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this, value => { ControlValueDateTime = value; }));
                builder.AddComponentParameter(92, "ValueExpression", (Expression<Func<DateTime?>>)(() => ControlValueDateTime));
                builder.CloseComponent();
            }
            else if (DateTimeFormat == "kw")
            {
                // Calendar week: visible text box opening a hidden date picker
                builder.OpenElement(93, "input");
                builder.AddAttribute(94, "class", GetClass() + " k-textbox");
                builder.AddAttribute(95, "readonly");
                builder.AddAttribute(96, "value", GetKwDisplay(ControlValueDateTime));
                // A click opens the hidden picker through the captured reference. The
                // null-conditional call covers the first render, before the reference has been
                // captured.
                builder.AddAttribute(97, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { pickerRef?.Open(); }));
                builder.AddAttribute(98, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKwKeyDown));
                // Propagation is stopped so Delete/Backspace is handled only by OnKwKeyDown and
                // not by the frame's KeyPressed.
                builder.AddEventStopPropagationAttribute(99, "onkeydown", true);
                builder.AddEventPreventDefaultAttribute(100, "onkeydown", false);
                builder.CloseElement();

                builder.AddMarkupContent(101, "\r\n");

                // The span catches key presses coming from the hidden picker's own input, because
                // keyboard focus can still land there. It applies the same clear-on-delete
                // handling.
                builder.OpenElement(102, "span");
                builder.AddAttribute(103, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKwKeyDown));
                builder.AddEventStopPropagationAttribute(104, "onkeydown", true);
                builder.AddEventPreventDefaultAttribute(105, "onkeydown", false);
                builder.OpenComponent<TelerikDatePicker<DateTime?>>(106);
                // Zero width and the kw-hidden class keep this picker invisible. Its popup still
                // opens via pickerRef.Open, and a chosen date becomes the value whose ISO week the
                // text box shows.
                builder.AddComponentParameter(107, "Width", "0px");
                builder.AddComponentParameter(108, "ReadOnly", !IsInUpdateMode);
                builder.AddComponentParameter(109, "Placeholder", "(leer)");
                builder.AddComponentParameter(110, "Size", "sm");
                builder.AddComponentParameter(111, "Rounded", "sm");
                builder.AddComponentParameter(112, "Class", GetClass() + " kw-hidden");
                builder.AddComponentParameter(113, "ShowWeekNumbers", ConfigurationHelper.ShowWeekNumbers);
                builder.AddComponentParameter(114, "Format", DateTimeFormat);
                builder.AddComponentParameter(115, "Title", ToolTip);
                builder.AddComponentParameter(116, "AdaptiveMode", Telerik.Blazor.AdaptiveMode.None);
                builder.AddComponentParameter(117, "Value", ControlValueDateTime);
                builder.AddComponentParameter(118, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this, value => { ControlValueDateTime = value; }));
                builder.AddComponentParameter(119, "ValueExpression", (Expression<Func<DateTime?>>)(() => ControlValueDateTime));
                // Stores the rendered picker instance in pickerRef after each render, for the
                // click handler above.
                builder.AddComponentReferenceCapture(120, component => pickerRef = (TelerikDatePicker<DateTime?>)component);
                builder.CloseComponent();
                builder.CloseElement();
            }
        }

        /// <summary>
        /// Combines the scoped class with an alignment class. For example, TextAlign.Center gives
        /// "SmDateTime-&lt;guid&gt; centered-textbox", Right gives "right-textbox", and any other
        /// alignment leaves only the scope class followed by a trailing space.
        /// </summary>
        private string GetClass()
        {
            return $"{StyleId} {(ControlModel.Control.TextAlign == (int)TextAlign.Center ? "centered-textbox" : ControlModel.Control.TextAlign == (int)TextAlign.Right ? "right-textbox" : "")}";
        }

        /// <summary>
        /// Case-insensitive check, unlike the exact comparison that selects the calendar-week
        /// branch during rendering.
        /// </summary>
        private bool IsKw()
            => string.Equals(DateTimeFormat, "kw", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Formats the ISO 8601 week number with two digits. For example, Monday 1 Jan 2024 is week
        /// 1, giving "01". Friday 1 Jan 2021 still belongs to week 53 of 2020, giving "53". A null
        /// value gives an empty string.
        /// </summary>
        private static string GetKwDisplay(DateTime? dt)
        {
            if (dt == null) return string.Empty;

            // ISO-Kalenderwoche (1–53), zweistellig
            var week = ISOWeek.GetWeekOfYear(dt.Value);
            return week.ToString("00");
        }

        private static string GetDisplay(DateTime? dt, string dateTimeFormat)
        {
            if (dt == null) return string.Empty;
            // Formatting uses the current culture together with the converted format string. For
            // example, "dd.MM.yyyy" turns 5 March 2024 into "05.03.2024".
            return dt.Value.ToString(dateTimeFormat);
        }

        private async Task OnKwKeyDown(KeyboardEventArgs e)
        {
            // Ignores the event unless the format is calendar week, whatever its casing.
            if (!IsKw()) return;

            // If Delete/Backspace, clear value explicitly
            var key = e.Key;
            // Delete and Backspace clear the value. All other keys are ignored, since the week box
            // is read-only and dates are chosen only in the popup.
            if (key is "Delete" or "Backspace")
            {
                // Clearing and re-rendering happen only when there is a value, so repeated presses
                // on an empty box do not trigger renders.
                if (ControlValueDateTime != null)
                {
                    ControlValueDateTime = null;
                    await InvokeAsync(StateHasChanged);
                }
                return;
            }
        }
        /// <summary>
        /// Frame-level handler for the normal pickers. Outside update mode it does nothing. It
        /// compares the physical key code, and only Delete clears the value.
        /// </summary>
        private void KeyPressed(KeyboardEventArgs e)
        {
            if (!IsInUpdateMode) return;
            if(e.Code == "Delete")
            {
                ControlValueDateTime = null;
            }
        }

        /// <summary>
        /// Handles the ColumnDropped event and invokes any registered delegate with the provided event arguments.
        /// </summary>
        /// <param name="args">An instance of ColumnDroppedEventArgs containing information about the column drop event.</param>
        private async Task ColumnDroppedAsync(ColumnDroppedEventArgs args)
        {
            // Forwards the drop from the hover component to the ColumnDropped callback, but only
            // when a handler is bound; otherwise the drop is ignored.
            if (ColumnDropped.HasDelegate)
            {
                await ColumnDropped.InvokeAsync(args);
            }
        }

        /// <summary>
        /// Gets the identifier string used for hover state, combining control, projection, and format information.
        /// </summary>
        /// <remarks>The returned identifier includes the column name, projection ID or control ID, and
        /// date/time format if available, separated by hyphens. This value is typically used to uniquely identify the
        /// control in hover interactions or UI bindings.</remarks>
        private string HoverId
        {
            // Builds a key from the column name, then "-P" plus the projection id when that id is
            // positive, or "-" plus the control id otherwise, then "-F" plus the format. For
            // example, column "Birthday", projection 0, id 17 and format "dd.MM.yyyy" give
            // "Birthday-17-Fdd.MM.yyyy". With projection 5 the key is "Birthday-P5-Fdd.MM.yyyy".
            // Without a control the key is empty.
            get
            {
                var id = string.Empty;
                if(ControlModel?.Control != null)
                {
                    id += ControlModel.Control.ColumnName;
                }
                if(ControlModel?.Control != null)
                {
                    if (ControlModel.Control.ProjectionId > 0)
                    {
                        id += $"-P{ControlModel.Control.ProjectionId}";
                    }
                    else
                    {
                        id += $"-{ControlModel.Control.Id}";
                    }
                    if(!string.IsNullOrEmpty(DateTimeFormat))
                    {
                        id += $"-F{DateTimeFormat}";
                    }
                }
                return id;
            }
        }

        /// <summary>
        /// Builds CSS rules to hide the picker buttons for this component when not in update mode.
        /// </summary>
        private string BuildCssForSelectionButton()
        {
            // In update mode the buttons stay visible, so no rule is emitted.
            if (IsInUpdateMode) return string.Empty;
            return string.Concat("." + StyleId + " .k-input-sm .k-input-button {", Environment.NewLine,
                                 "display: none;",  Environment.NewLine,
                                 "}", Environment.NewLine);
        }

        /// <summary>
        /// Applies the date/time format and font styling of the control to refresh UI formatting.
        /// </summary>
        private void Update()
        {
            // The flags are copied to locals because C# does not allow properties to be passed by
            // ref. The locals are written back once the conversion returns.
            bool hasDate = HasDate;
            bool hasTime = HasTime;

            // Uses your existing conversion logic:
            DateTimeFormat = PririDex.SharedComponents.ProfileCard.Settings.DateTimeHelper.ConvertDateFormat(
                ControlModel.Control?.DateTimeFormat,
                ControlModel.Control?.NumberFormat,
                "dd.MM.yyyy HH:mm",
                ref hasDate,
                ref hasTime);

            HasDate = hasDate;
            HasTime = hasTime;

            // Example: "Tahoma, 8.25, 8388608, TFNF"
            string[] infos = ControlModel.Control?.Font.Split(",");
            // The font string must have exactly four comma-separated parts: family, size in
            // points, a Win32 colour integer, and a flag string. For example, "Tahoma, 8.25, ..."
            // sets the family to Tahoma and the size to "8.25pt".
            if (infos != null && infos.Length == 4)
            {
                FontFamily = infos[0].Trim();
                FontSize = $"{infos[1].Trim()}pt";
                // ColorTranslator.FromWin32 reads the integer in Win32 colour layout, and the
                // result is turned into the hex string used by the style block.
                Color = PcHelpFunctions.HexConverter(System.Drawing.ColorTranslator.FromWin32(Convert.ToInt32(infos[2])));

                infos[3] = infos[3].Trim();
                // Flag positions: 0 is bold, 1 is italic, 2 is strike-through, 3 is underline. Any
                // character other than 'F' turns the style on. For the example "TFNF": 'T' gives
                // bold, 'F' gives normal style, 'N' at position 2 gives line-through, and 'F' at
                // position 3 gives no underline, so the result is "line-through". Flag strings
                // shorter than four characters leave the previous styles unchanged.
                if (infos[3].Length >= 4)
                {
                    FontWeight = infos[3][0] != 'F' ? "bold" : "normal";
                    FontStyle = infos[3][1] != 'F' ? "italic" : "normal";

                    if (infos[3][3] != 'F' && infos[3][2] != 'F')
                        TextDecorationLine = "underline line-through";
                    else if (infos[3][3] != 'F')
                        TextDecorationLine = "underline";
                    else if (infos[3][2] != 'F')
                        TextDecorationLine = "line-through";
                    else
                        TextDecorationLine = "normal";
                }
            }

            // Requests a render so that the style block and picker choice reflect the new values.
            // This matters when Update runs from the UpdateUi event and not from a parameter set.
            StateHasChanged();
        }


        /// <summary>
        /// Performs asynchronous initialization logic when the component is first initialized.
        /// </summary>
        protected override Task OnInitializedSafeAsync()
        {
            // Subscribes to the base class's UpdateUi event so model changes outside a parameter
            // set still reformat this control. The subscription is removed again in Dispose.
            UpdateUi += UpdateUiHandler;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Performs asynchronous operations when the component's parameters are set or updated.
        /// </summary>
        protected override Task OnParametersSetSafeAsync()
        {
            // Update runs on every parameter set while a control definition exists, so format and
            // font always follow the current model.
            if (ControlModel?.Control != null)
            {
                Update();
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Handles the asynchronous update event for a control by invoking the update logic on the component's context.
        /// </summary>
        /// <remarks>This method is typically used to ensure that UI updates are executed on the
        /// component's synchronization context, which is necessary for thread-safe updates in many UI frameworks.</remarks>
        /// <param name="sender">The source of the event that triggered the update. This can be null if the sender is not applicable.</param>
        /// <param name="e">The control that requires an update.</param>
        /// <returns>A task that represents the asynchronous update operation.</returns>
        private async Task UpdateUiHandler(object? sender, PcControl e)
        {
            // The update is marshalled onto the component's dispatcher, because the event may be
            // raised from outside the render context.
            await InvokeAsync(Update);
        }

        /// <summary>
        /// Releases resources used by the current instance and unsubscribes from related UI update events.
        /// </summary>
        /// <remarks>This method should be called when the object is no longer needed to free up
        /// resources and prevent memory leaks. After calling Dispose, the object should not be used.</remarks>
        void IDisposable.Dispose()
        {
            // Removes the handler added in OnInitializedSafeAsync, so the event no longer calls
            // into this disposed component.
            UpdateUi -= UpdateUiHandler;
        }

        /// <summary>
        /// Executes the ON EXIT command for the control asynchronously.
        /// </summary>
        /// <param name="e">The focus event arguments that describe the context of the control exit event.</param>
        private async Task OnExit(FocusEventArgs e)
        {
            // Scripts run only in update mode and only when an exit script or a generic exit is
            // configured.
            if (!IsInUpdateMode) return;
            // Check if any command should be executed
            if (string.IsNullOrEmpty(ControlModel.Control.OnExit) && string.IsNullOrEmpty(ControlModel.Control.GenericExit))
            {
                return;
            }

            // Get Command
            var cmd = string.Empty;
            // A specific OnExit script takes precedence over the generic one. The generic name is
            // prefixed with "Generik:". For example, an empty OnExit with GenericExit "Foo" gives
            // the command "Generik:Foo".
            if (!string.IsNullOrEmpty(ControlModel.Control.OnExit))
            {
                cmd = ControlModel.Control.OnExit;
            }
            else if (!string.IsNullOrEmpty(ControlModel.Control.GenericExit))
            {
                cmd = $"Generik:{ControlModel.Control.GenericExit}";
            }

            // Get BasicObject
            BasicObject? obj = null;
            // If ProfileCardPage is null, the null-conditional chain gives null, so the command
            // runs without a target object.
            if (ControlModel.ProfileCardPage?.ProfileCard.ObjDataModel != null)
            {
                obj = ControlModel.ProfileCardPage.ProfileCard.ObjDataModel.GetBasicObject();
            }

            // Execute command
            if (obj != null)
            {
                // With a data model present, the command runs against its basic object. Otherwise
                // the overload without an object is used. In both cases the page is passed as the
                // origin.
                await StateProvider.ExecuteCommandAsync(obj, new ExecuteScriptArgs
                {
                    Command = cmd,
                    Origin = ControlModel.ProfileCardPage
                });
            }
            else
            {
                await StateProvider.ExecuteCommandAsync(new ExecuteScriptArgs
                {
                    Command = cmd,
                    Origin = ControlModel.ProfileCardPage
                });
            }
        }

        /// <summary>
        /// Executes the ON ENTER command for the control asynchronously.
        /// </summary>
        /// <param name="e">The focus event arguments that describe the context of the control entering focus.</param>
        private async Task OnEnter(FocusEventArgs e)
        {
            // Mirrors OnExit, but reads the Enter script and the generic Enter settings. It also
            // runs only in update mode.
            if (!IsInUpdateMode) return;
            // Check if any command should be executed
            if (string.IsNullOrEmpty(ControlModel.Control.OnEnter) && string.IsNullOrEmpty(ControlModel.Control.GenericEnter))
            {
                return;
            }

            // Get Command
            var cmd = string.Empty;
            // A specific OnEnter script takes precedence. A generic Enter name is sent with the
            // "Generik:" prefix.
            if (!string.IsNullOrEmpty(ControlModel.Control.OnEnter))
            {
                cmd = ControlModel.Control.OnEnter;
            }
            else if (!string.IsNullOrEmpty(ControlModel.Control.GenericEnter))
            {
                cmd = $"Generik:{ControlModel.Control.GenericEnter}";
            }

            // Get BasicObject
            BasicObject? obj = null;
            // The target object is taken from the page's data model when one exists. Otherwise the
            // command runs without a target object.
            if (ControlModel.ProfileCardPage?.ProfileCard.ObjDataModel != null)
            {
                obj = ControlModel.ProfileCardPage.ProfileCard.ObjDataModel.GetBasicObject();
            }

            // Execute command
            if (obj != null)
            {
                // The command is sent through StateProvider with the page as origin, just as for
                // the Exit command.
                await StateProvider.ExecuteCommandAsync(obj, new ExecuteScriptArgs
                {
                    Command = cmd,
                    Origin = ControlModel.ProfileCardPage
                });
            }
            else
            {
                await StateProvider.ExecuteCommandAsync(new ExecuteScriptArgs
                {
                    Command = cmd,
                    Origin = ControlModel.ProfileCardPage
                });
            }
        }

        /// <summary>
        /// Reference to the hidden calendar-week date picker. It is set by the render-tree
        /// reference capture and stays null until that branch has rendered.
        /// </summary>
        private TelerikDatePicker<DateTime?>? pickerRef;
    }
}
