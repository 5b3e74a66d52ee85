/*
 * Renders a read-only reference field: a text box showing the stored handle, plus a button beside
 * it. In display mode the button builds an "OpenSepView" script call for the referenced object and
 * runs it through the state provider. In input mode it opens an object-selection window, writes
 * the picked id back into the control value, then runs the exit command. Focus entering and
 * leaving the field runs the control's configured enter and exit commands; flags and a short time
 * window keep one focus change from running enter twice. Font settings from the control model are
 * parsed into CSS whenever parameters are set or UpdateUi fires, and emitted in a style element
 * scoped by a per-instance class.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Generic;
using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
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
using System.Drawing;
using System.Linq.Expressions;
using System.Text.Json;
using Telerik.Blazor.Components;
using PririDex.Common;

namespace PririDex.SharedComponents.ProfileCard.PcControls
{
    /// <summary>
    /// ControlModel, StateProvider, IsInUpdateMode, UpdateUi and the ControlValue accessors are not
    /// declared here, so they come from SmBaseValueControl; every handler below reads the control
    /// definition through ControlModel.Control.
    /// </summary>
    public class SmRefToClass : SmBaseValueControl, IDisposable
    {
        #region Properties

        [Inject] IImageCacheService ImageCacheService { get; set; } = null!;
        [Inject] IHelperService HelperService { get; set; } = null!;
        [Inject] ICameraService CameraService { get; set; } = null!;
        [Inject] SplashScreenHandler Splash { get; set; } = null!;
        [Inject] MemoryLogger Logger { get; set; } = null!;
        [Inject] ThemeFactory ThemesFactory { get; set; } = null!;
        [Inject] MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; } = null!;
        [Inject] OptionsWindowHandler OptionsWindowHandling { get; set; } = null!;
        [Inject] ClipboardService ClipboardService { get; set; } = null!;
        [Inject] BasicObjectManager Bom { get; set; } = null!;
        /// <summary>
        /// Used only in display mode, where a null client from GetSeltavanClient makes the button
        /// click end at once.
        /// </summary>
        [Inject] ISeltavanClientClient SeltavanClient { get; set; } = null!;
        [Inject] IJSRuntime Js { get; set; } = null!;

        /// <summary>
        /// Unique CSS class that scopes the generated styles to this control.
        /// </summary>
        private string StyleId { get; } = "SmRefToClass-" + Guid.NewGuid().ToString("N");

        /// <summary>
        /// Defaults written into the scoped style element until Update parses
        /// ControlModel.Control.Font; a font string Update cannot parse leaves whatever values were
        /// set last.
        /// </summary>
        private string FontFamily { get; set; } = "'Tahoma'";
        private string FontSize { get; set; } = "10pt";
        /// <summary>
        /// Stored as the hex text from PcHelpFunctions.HexConverter so it can go straight into the
        /// CSS color declaration.
        /// </summary>
        private string Color { get; set; } = PcHelpFunctions.HexConverter(System.Drawing.Color.Black);
        private string FontWeight { get; set; } = "normal";
        private string FontStyle { get; set; } = "normal";
        private string TextDecorationLine { get; set; } = "normal";

        /// <summary>
        /// Tab order of the text box only; the selection button is rendered with TabIndex -1, so
        /// tabbing never lands on it.
        /// </summary>
        [Parameter]
        public int? TabIndex { get; set; }

        [Parameter]
        public string ToolTip { get; set; } = string.Empty;

        /// <summary>
        /// Input-mode selection needs this card: when it is null the button does nothing in update
        /// mode, because both RefToClassSelection and OpenView check it.
        /// </summary>
        [Parameter]
        public ProfileCard? ProfileCard { get; set; } = null;

        private TelerikTextBox? BaseControl { get; set; }

        // Set while the object-selection window is open; focus events are
        // ignored meanwhile.
        private bool _rtcSelectionOpen;

        // OnEnter awaits a server round trip. While that await is pending,
        // further focus events still reach this instance, so a focus-in would
        // otherwise run OnEnter a second time. _enterRunning collapses the overlaps.
        private bool _enterRunning;
        /// <summary>
        /// Set by OnTextFocusOut when focus leaves while OnEnter is still awaiting, so the finally
        /// block in OnTextFocusIn can open the ignore window.
        /// </summary>
        private bool _focusLeftDuringEnter;

        // The object selection opened by OpenView, held so OnSelectionClosed
        // can unsubscribe after the callback has fired.
        private ObjectSelection? _selection;

        // Focus returning to the field before this point in time does not run
        // OnEnter again (e.g. right after a selection was made).
        private DateTime _ignoreFocusInUntil = DateTime.MinValue;
        /// <summary>
        /// Length of the ignore window. If SuppressReturningFocus runs at time T, any focus-in
        /// before T plus 750 ms is dropped.
        /// </summary>
        private static readonly TimeSpan ReturningFocusWindow = TimeSpan.FromMilliseconds(750);

        /// <summary>
        /// Hides handles that are not positive numbers. "42" shows as "42" and "abc" shows as
        /// "abc", but "0" or "-3" show as an empty box because the getter returns null. The setter
        /// stores the text unchanged.
        /// </summary>
        private string? Text
        {
            get
            {
                var value = ControlValueString;
                if (!string.IsNullOrEmpty(value) && int.TryParse(value, out int id) && id <= 0)
                {
                    value = null;
                }
                return value;
            }
            set
            {
                ControlValueString = value;
            }
        }

        [Parameter]
        public EventCallback<string> TextChanged { get; set; }

        // Height of the selection button; falls back to the standard row height
        // when there is no control.
        private int ControlHeight => ControlModel?.Control != null
            ? ControlModel.Control.Height
            : 32;

        /// <summary>
        /// Key shared by the frame's data-parent-id and HoverComponent's ParentId, so the hover
        /// overlay finds its frame. Column "Owner" with ProjectionId 5 gives "Owner-P5". With
        /// ProjectionId 0 and Id 12 it gives "Owner-12". With no control it is empty.
        /// </summary>
        private string HoverId
        {
            get
            {
                var id = string.Empty;
                if (ControlModel?.Control != null)
                {
                    id += ControlModel.Control.ColumnName;
                }
                if (ControlModel?.Control != null)
                {
                    if (ControlModel.Control.ProjectionId > 0)
                    {
                        id += "-P" + ControlModel.Control.ProjectionId;
                    }
                    else
                    {
                        id += "-" + ControlModel.Control.Id;
                    }
                }
                return id;
            }
        }

        #endregion Properties

        /// <summary>
        /// Builds the render tree by hand with fixed sequence numbers, which must stay unique and
        /// unchanged between renders so Blazor's diff matches frames. Order: scoped style, then the
        /// frame div wrapping ErrorProvider and the input, then the optional hover overlay.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");

            BuildStyle(builder);
            builder.AddMarkupContent(23, "\r\n\r\n    ");

            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "style", ControlStyle);
            builder.AddAttribute(26, "class", "hoverable sm-textbox-frame" + SearchMatchClass);
            builder.AddAttribute(27, "data-parent-id", HoverId);

            builder.OpenComponent<ErrorProvider>(28);
            builder.AddComponentParameter(29, "HasError", ShowRequiredError);
            builder.AddComponentParameter(30, "ErrorMessage", RequiredErrorMessage);
            // The text box and button become the error provider's child content, so a
            // required-field error wraps both.
            builder.AddAttribute(31, "ChildContent", (RenderFragment)BuildInput);
            builder.CloseComponent();

            builder.CloseElement();

            // The hover overlay is rendered only for controls that have a column name and a
            // positive ProjectionId, which matches the "-P" form of HoverId.
            if (!string.IsNullOrEmpty(ControlModel.Control.ColumnName) && ControlModel.Control.ProjectionId > 0)
            {
                builder.OpenComponent<HoverComponent>(61);
                builder.AddComponentParameter(62, "ParentId", HoverId);
                builder.AddComponentParameter(63, "Target1X", ControlModel.Control.Left);
                builder.AddComponentParameter(64, "Target1Y", ControlModel.Control.Top);
                // Drops from the hover overlay are routed through ColumnDroppedAsync, which
                // forwards them only when a ColumnDropped handler is bound.
                builder.AddComponentParameter(65, "ColumnDropped", EventCallback.Factory.Create<ColumnDroppedEventArgs>(this, ColumnDroppedAsync));
                builder.AddComponentParameter(66, "ControlModel", ControlModel);
                builder.CloseComponent();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Emits CSS whose selectors all start with the per-instance StyleId class, so font and
        /// alignment rules reach only this control's elements. The two nested rules align the
        /// Telerik inner input element when GetClass adds centered-textbox or right-textbox.
        /// </summary>
        private void BuildStyle(RenderTreeBuilder builder)
        {
            builder.OpenElement(1, "style");
            builder.AddMarkupContent(2, "\r\n\r\n        .");
            builder.AddContent(3, StyleId);
            // FontFamily is placed inside single quotes with 'Times New Roman' as fallback, so the
            // parsed family name must not carry its own quotes.
            builder.AddMarkupContent(4, " {\r\n        /*overflow: hidden;  Ensure content stays within the textbox */\r\n        font-family: '");
            builder.AddContent(5, FontFamily);
            builder.AddMarkupContent(6, "', 'Times New Roman'; /* Specify your desired font */\r\n        font-size: ");
            builder.AddContent(7, FontSize);
            builder.AddMarkupContent(8, "; /* Specify your desired font size */\r\n        color: ");
            builder.AddContent(9, Color);
            builder.AddMarkupContent(10, "; /* Specify your desired text color */\r\n        font-weight: ");
            builder.AddContent(11, FontWeight);
            builder.AddMarkupContent(12, ";\r\n        font-style: ");
            builder.AddContent(13, FontStyle);
            builder.AddMarkupContent(14, ";\r\n        text-decoration-line: ");
            builder.AddContent(15, TextDecorationLine);
            builder.AddMarkupContent(16, ";\r\n        display: flex;\r\n        ");
            // Inserts whatever declaration text the base class's GetBackColorCss returns for an
            // empty argument, inside the same rule block.
            builder.AddContent(17, GetBackColorCss(""));
            builder.AddMarkupContent(18, "\r\n        }\r\n\r\n        .");
            builder.AddContent(19, StyleId);
            builder.AddMarkupContent(20, " .centered-textbox .k-input-inner {\r\n            text-align: center;\r\n        }\r\n\r\n        .");
            builder.AddContent(21, StyleId);
            builder.AddMarkupContent(22, " .right-textbox .k-input-inner {\r\n            text-align: right;\r\n        }\r\n    ");
            builder.CloseElement();
        }

        /// <summary>
        /// The wrapper div, not the text box, carries the focus and key handlers; focusin and
        /// focusout bubble, so focus moving into or out of the text box reaches OnTextFocusIn and
        /// OnTextFocusOut. The box is read-only, so the value changes only through Delete or the
        /// selection window.
        /// </summary>
        private void BuildInput(RenderTreeBuilder content)
        {
            content.OpenElement(32, "div");
            content.AddAttribute(33, "class", StyleId);
            content.AddAttribute(34, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, DoubleClick));
            content.AddAttribute(35, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, KeyPressed));
            content.AddAttribute(36, "onfocusin", EventCallback.Factory.Create<FocusEventArgs>(this, OnTextFocusIn));
            content.AddAttribute(37, "onfocusout", EventCallback.Factory.Create<FocusEventArgs>(this, OnTextFocusOut));

            content.OpenComponent<TelerikTextBox>(38);
            content.AddComponentParameter(39, "TabIndex", TabIndex);
            content.AddComponentParameter(40, "Size", "sm");
            content.AddComponentParameter(41, "Class", GetClass());
            content.AddComponentParameter(42, "Title", ToolTip);
            content.AddComponentParameter(43, "ReadOnly", true);
            content.AddComponentParameter(44, "Value", Text);
            // Writes back through the Text setter, which stores the raw string in
            // ControlValueString.
            content.AddComponentParameter(45, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Text = value));
            content.AddComponentParameter(46, "ValueExpression", (Expression<Func<string?>>)(() => Text));
            content.AddComponentReferenceCapture(47, value => BaseControl = (TelerikTextBox)value);
            content.CloseComponent();

            content.AddMarkupContent(48, "\r\n                ");

            content.OpenElement(49, "span");
            content.AddAttribute(50, "style", "display: contents;");
            // Preventing the default mousedown keeps a click on the button from taking focus, so
            // pressing it does not fire focusout on the field and run OnExit before the selection
            // opens.
            content.AddEventPreventDefaultAttribute(51, "onmousedown", true);

            content.OpenComponent<CoButton>(52);
            content.AddComponentParameter(53, "Caption", "");
            content.AddComponentParameter(54, "ImageFile", GetIcon());
            content.AddComponentParameter(55, "Height", ControlHeight);
            content.AddComponentParameter(56, "Width", 26);
            content.AddComponentParameter(57, "ButtonIconPosition", IconPosition.Center);
            content.AddComponentParameter(58, "ButtonTextPosition", TextPosition.Center);
            // Keeps the button out of keyboard tab order so the field is the only tab stop.
            content.AddComponentParameter(59, "TabIndex", (int?)-1);
            content.AddComponentParameter(60, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RefToClassSelection));
            content.CloseComponent();

            content.CloseElement();
            content.CloseElement();
        }

        /// <summary>
        /// With TextAlign Center this gives "&lt;StyleId&gt; centered-textbox", with Right
        /// "&lt;StyleId&gt; right-textbox", and any other value just the StyleId followed by a
        /// space.
        /// </summary>
        private string GetClass()
        {
            var alignClass = ControlModel.Control.TextAlign == (int)TextAlign.Center ? "centered-textbox" :
                             ControlModel.Control.TextAlign == (int)TextAlign.Right ? "right-textbox" : "";
            return $"{StyleId} {alignClass}";
        }

        /// <summary>
        /// Delegates to the control value's double-click handling; when there is no control value
        /// it completes at once.
        /// </summary>
        private async Task DoubleClick()
        {
            await (ControlValue?.OnDoubleClick() ?? Task.CompletedTask);
        }

        private async Task ColumnDroppedAsync(ColumnDroppedEventArgs args)
        {
            if (ColumnDropped.HasDelegate)
            {
                await ColumnDropped.InvokeAsync(args);
            }
        }

        /// <summary>
        /// Only the Delete key does anything, and only in input mode. Setting ControlValueInt to
        /// null leaves the field empty. All other keys are ignored.
        /// </summary>
        private void KeyPressed(KeyboardEventArgs e)
        {
            // deleting the content of the current control with the Delete key
            if (!IsInUpdateMode)
            {
                return;
            }
            if (e.Code == "Delete")
            {
                ControlValueInt = null;
            }
        }

        private async Task RefToClassSelection(MouseEventArgs e)
        {
            // Display Mode: Open a separate view of the referenced object
            if (!IsInUpdateMode)
            {
                // A null client ends display mode here, so no view is opened.
                var seltavanClient = await SeltavanClient.GetSeltavanClient();
                if (seltavanClient is null)
                {
                    return;
                }

                var header = new SeltavanClientHeader();
                header.Recipient = seltavanClient.ClientId;
                header.Method = "OpenSeperateView";

                // Nothing is opened when the control has no handle. Each null along the following
                // chain (column name, class manager, main class, basic object, column) also ends
                // the click silently.
                int? objId = ControlValueInt;

                if (objId.HasValue)
                {
                    var colName = ControlModel.Control.ColumnName;
                    if (!string.IsNullOrWhiteSpace(colName))
                    {
                        var cm = StateProvider.GetClassManager();
                        if (cm != null)
                        {
                            // The main class comes from the profile card's data model; -1 is
                            // passed when the model or its class id is missing.
                            var mainClass = await cm.GetClassAsync(ControlModel.ProfileCardPage?.ProfileCard.ObjDataModel?.ClassId ?? -1);
                            if (mainClass != null)
                            {
                                var basicObject = ControlModel.ProfileCardPage?.ProfileCard.ObjDataModel?.GetBasicObject();
                                if (basicObject != null)
                                {
                                    var col = cm.GetColumn(mainClass, colName);
                                    if (col != null)
                                    {
                                        // The column's RefClassId is joined to the handle, so
                                        // class 7 and object 42 give the entry "7,42" in
                                        // CurrentObjects.
                                        var refClassId = col.RefClassId;

                                        var generic = new OpenSepView
                                        {
                                            Name = "OpenSepView",
                                            CurrentObjects = new List<string> { refClassId + "," + objId.Value },
                                            TopDown = false,
                                            TreeView = false,
                                            ViewTypeBySettings = true
                                        };

                                        // The OpenSepView payload is serialized as indented JSON
                                        // with the Seltavan TypeConverter, and the JSON text
                                        // travels as the Generic argument.
                                        var jsonOptions = new JsonSerializerOptions
                                        {
                                            WriteIndented = true,
                                            Converters = { new PririDex.Common.Objects.Seltavan.TypeConverter() }
                                        };
                                        var executeArgs = new ExecuteScriptArgs
                                        {
                                            Sender = basicObject,
                                            Generic = JsonSerializer.Serialize(generic, jsonOptions)
                                        };

                                        // The open-view request is executed as a command against
                                        // the card's basic object, which also serves as Sender.
                                        await StateProvider.ExecuteCommandAsync(basicObject, executeArgs);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // input mode: open marked object or last object in selection history
                if (ControlModel?.Control != null && ProfileCard != null)
                {
                    // Without a Vault name, selection uses a per-user bucket: control Id 15 and
                    // user Id 3 give "RTC15.3". Without a user, nothing opens.
                    if (string.IsNullOrWhiteSpace(ControlModel.Control.Vault))
                    {
                        var user = StateProvider.GetUser();
                        if (user != null)
                        {
                            var viewName = $"RTC{ControlModel.Control.Id}.{user.Id}";
                            await OpenView(viewName);
                        }
                    }
                    else
                    {
                        await OpenView(ControlModel.Control.Vault);
                    }
                }
            }
        }

        /// <summary>
        /// Starts the window in which returning focus is ignored, measured from the current UTC
        /// time.
        /// </summary>
        private void SuppressReturningFocus()
        {
            _ignoreFocusInUntil = DateTime.UtcNow + ReturningFocusWindow;
        }

        /// <summary>
        /// Runs OnEnter at most once per real focus entry. It skips display mode, an open selection
        /// window, an enter already in flight, and focus-in inside the ignore window.
        /// </summary>
        private async Task OnTextFocusIn(FocusEventArgs e)
        {
            if (!IsInUpdateMode || _rtcSelectionOpen ||
                _enterRunning || DateTime.UtcNow < _ignoreFocusInUntil)
            {
                return;
            }
            // Set before the await so a second focus-in arriving during the server round trip sees
            // it and returns.
            _enterRunning = true;
            _focusLeftDuringEnter = false;
            try
            {
                await OnEnter(e);
            }
            finally
            {
                // Cleared in finally so an exception in OnEnter cannot leave the flag set, which
                // would block every later enter.
                _enterRunning = false;

                // Focus left while OnEnter was running: the focus coming back
                // right afterwards must not run OnEnter again.
                if (_focusLeftDuringEnter)
                {
                    SuppressReturningFocus();
                }
            }
        }

        /// <summary>
        /// A focus-out while OnEnter runs is only recorded, and OnExit is not run for it. A
        /// focus-out while the selection window is open is ignored, because OnSelectionClosed runs
        /// OnExit once the window closes.
        /// </summary>
        private async Task OnTextFocusOut(FocusEventArgs e)
        {
            if (!IsInUpdateMode)
            {
                return;
            }

            if (_enterRunning)
            {
                _focusLeftDuringEnter = true;
                return;
            }
            if (_rtcSelectionOpen)
            {
                return;
            }

            await OnExit(e);
        }

        /// <summary>
        /// Opens the object-selection window for <paramref name="viewName"/>
        /// (the mark bucket "RTC{controlId}.{userId}" or the control's own
        /// Vault) and feeds the picked object back into the handle.
        /// </summary>
        private async Task OpenView(string viewName)
        {
            // Resolves the same chain as display mode (main class, basic object, column), then the
            // referenced class, so the window offers only objects of that class; any missing link
            // opens nothing.
            var colName = ControlModel.Control.ColumnName;

            if (!string.IsNullOrWhiteSpace(colName) && ProfileCard != null)
            {
                var cm = StateProvider.GetClassManager();
                if (cm != null)
                {
                    var mainClass = await cm.GetClassAsync(ControlModel.ProfileCardPage?.ProfileCard.ObjDataModel?.ClassId ?? -1);

                    if (mainClass != null)
                    {
                        var basicObject = ControlModel.ProfileCardPage?.ProfileCard.ObjDataModel?.GetBasicObject();

                        if (basicObject != null)
                        {
                            var col = cm.GetColumn(mainClass, colName);
                            if (col != null)
                            {
                                var refClass = await cm.GetClassAsync(col.RefClassId);

                                if (refClass != null)
                                {
                                    var request = new ObjectSelectionWindowMessageRequest
                                    {
                                        ViewName = viewName,
                                        SelectClassNames = refClass.Name,
                                        IsMultiSelect = false
                                    };

                                    // The selection window belongs to the profile card; when the
                                    // card returns none, no flag is set and nothing opens.
                                    var selection = this.ProfileCard.GetObjectSelection();

                                    if (selection != null)
                                    {
                                        // The flag and the close subscription are set before the
                                        // window is shown, so the focus-out the window causes is
                                        // ignored and the close callback is already wired when it
                                        // arrives.
                                        _rtcSelectionOpen = true;
                                        _selection = selection;
                                        selection.OnClose += OnSelectionClosed;
                                        await selection.ShowObjectSelection(request);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Receives the picked object id. Any id of zero or below writes nothing, but the flag is
        /// still cleared, the ignore window still starts and OnExit still runs. Unsubscribing first
        /// keeps later closes of the same shared selection from reaching this control.
        /// </summary>
        private async Task OnSelectionClosed(int e)
        {
            if (_selection != null)
            {
                _selection.OnClose -= OnSelectionClosed;
            }
            _rtcSelectionOpen = false;
            // Focus coming back from the closed window within 750 ms does not run OnEnter.
            SuppressReturningFocus();

            if (e > 0)
            {
                // The id is written both to the data model's value for this column and to
                // ControlValueInt, so the model and the displayed handle agree.
                var cv = ControlModel.ProfileCardPage?.ProfileCard.ObjDataModel?.GetControlValue(ControlModel.Control.ColumnName);
                if (cv != null)
                {
                    cv.Value = e;
                }
                ControlValueInt = e;
            }
            // Uses InvokeAsync because the close callback may not arrive on the component's
            // dispatcher.
            await InvokeAsync(StateHasChanged);

            // The handle was just changed to the selected object;
            // run the same commit a real focus-out would.
            await OnExit(null);
        }

        /// <summary>
        /// The button icon reflects the button's action: a table icon for choosing in input mode, a
        /// view icon for opening in display mode.
        /// </summary>
        private string GetIcon()
        {
            if (IsInUpdateMode)
                return "table.ico";
            else
                return "view.ico";
        }

        /// <summary>
        /// Parses a four-part font string: family, size in points, Win32 color, and a
        /// four-character flag string. Flag positions 0 to 3 mean bold, italic, strike-through and
        /// underline, and any character other than 'F' sets that style. For example "Arial, 9, 255,
        /// TFFT" gives Arial, 9pt, red, bold, normal style and underline. A string with a different
        /// number of parts, or flags shorter than four characters, changes nothing. A non-numeric
        /// color part throws FormatException from Convert.ToInt32.
        /// </summary>
        private void Update()
        {
            if (ControlModel?.Control?.Font is not null)
            {
                var fontSplit = ControlModel.Control.Font.Split(",", StringSplitOptions.None);
                if (fontSplit is not null && fontSplit.Length == 4)
                {
                    FontFamily = fontSplit[0].Trim();
                    FontSize = fontSplit[1].Trim() + "pt";
                    // FromWin32 reads the number as 0x00BBGGRR, so 255 is pure red and 16711680 is
                    // pure blue.
                    Color = PcHelpFunctions.HexConverter(System.Drawing.ColorTranslator.FromWin32(System.Convert.ToInt32(fontSplit[2])));
                    fontSplit[3] = fontSplit[3].Trim();
                    if (fontSplit[3].Length >= 4)
                    {
                        if (fontSplit[3][0] != 'F')
                        {
                            FontWeight = "bold";
                        }
                        else
                        {
                            FontWeight = "normal";
                        }
                        if (fontSplit[3][1] != 'F')
                        {
                            FontStyle = "italic";
                        }
                        else
                        {
                            FontStyle = "normal";
                        }
                        if (fontSplit[3][3] != 'F' && fontSplit[3][2] != 'F')
                        {
                            TextDecorationLine = "underline line-through";
                        }
                        else if (fontSplit[3][3] != 'F')
                        {
                            TextDecorationLine = "underline";
                        }
                        else if (fontSplit[3][2] != 'F')
                        {
                            TextDecorationLine = "line-through";
                        }
                        else
                        {
                            TextDecorationLine = "normal";
                        }
                    }
                }
            }
            // Re-renders even when no font is set, so the style element picks up any other change.
            StateHasChanged();
        }

        /// <summary>
        /// Subscribes to the base class's UpdateUi event; the matching unsubscribe is in Dispose,
        /// which stops a disposed control from handling it.
        /// </summary>
        protected override Task OnInitializedSafeAsync()
        {
            UpdateUi += UpdateUiHandler;

            return Task.CompletedTask;
        }

        /// <summary>
        /// Re-parses the font on every parameter set, so a changed control definition restyles the
        /// field.
        /// </summary>
        protected override Task OnParametersSetSafeAsync()
        {
            if (ControlModel?.Control != null)
            {
                Update();
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Update calls StateHasChanged, so it is marshalled onto the renderer's dispatcher.
        /// </summary>
        private async Task UpdateUiHandler(object sender, PcControl e)
        {
            await InvokeAsync(() => Update());
        }

        /// <summary>
        /// Because this is an explicit interface implementation, the plain Dispose() call inside it
        /// cannot resolve to itself and goes to an accessible Dispose method of the base class
        /// after the event is detached.
        /// </summary>
        void IDisposable.Dispose()
        {
            UpdateUi -= UpdateUiHandler;
            Dispose();
        }

        /// <summary>
        /// Runs the control's exit command when focus leaves it in input mode.
        /// </summary>
        private async Task OnExit(FocusEventArgs? e)
        {
            // Runs on a real focus-out and after every selection close. OnExit takes precedence
            // over GenericExit, and a GenericExit of "Save" becomes the command "Generik:Save".
            // The FocusEventArgs are never read, so null is accepted.
            if (!IsInUpdateMode)
            {
                return;
            }

            if (string.IsNullOrEmpty(ControlModel.Control.OnExit) && string.IsNullOrEmpty(ControlModel.Control.GenericExit))
            {
                return;
            }

            var command = string.Empty;
            if (!string.IsNullOrEmpty(ControlModel.Control.OnExit))
            {
                command = ControlModel.Control.OnExit;
            }
            else if (!string.IsNullOrEmpty(ControlModel.Control.GenericExit))
            {
                command = "Generik:" + ControlModel.Control.GenericExit;
            }

            BasicObject? basicObject = null;
            if (ControlModel.ProfileCardPage?.ProfileCard.ObjDataModel != null)
            {
                basicObject = ControlModel.ProfileCardPage.ProfileCard.ObjDataModel.GetBasicObject();
            }
            // With a basic object the command runs against it; otherwise it runs without one. Both
            // calls pass the card page as Origin.
            if (basicObject != null)
            {
                await StateProvider.ExecuteCommandAsync(basicObject, new ExecuteScriptArgs
                {
                    Command = command,
                    Origin = ControlModel.ProfileCardPage
                });
            }
            else
            {
                await StateProvider.ExecuteCommandAsync(new ExecuteScriptArgs
                {
                    Command = command,
                    Origin = ControlModel.ProfileCardPage
                });
            }
        }

        /// <summary>
        /// Runs the control's enter command when it gains focus in input mode.
        /// </summary>
        private async Task OnEnter(FocusEventArgs? e)
        {
            // Mirrors OnExit for the enter side: OnEnter takes precedence over GenericEnter, which
            // gets the "Generik:" prefix. It is called only from OnTextFocusIn, whose flags keep
            // overlapping focus events from running it twice.
            if (!IsInUpdateMode)
            {
                return;
            }

            if (string.IsNullOrEmpty(ControlModel.Control.OnEnter) && string.IsNullOrEmpty(ControlModel.Control.GenericEnter))
            {
                return;
            }

            var command = string.Empty;
            if (!string.IsNullOrEmpty(ControlModel.Control.OnEnter))
            {
                command = ControlModel.Control.OnEnter;
            }
            else if (!string.IsNullOrEmpty(ControlModel.Control.GenericEnter))
            {
                command = "Generik:" + ControlModel.Control.GenericEnter;
            }

            BasicObject? basicObject = null;
            if (ControlModel.ProfileCardPage?.ProfileCard.ObjDataModel != null)
            {
                basicObject = ControlModel.ProfileCardPage.ProfileCard.ObjDataModel.GetBasicObject();
            }
            if (basicObject != null)
            {
                await StateProvider.ExecuteCommandAsync(basicObject, new ExecuteScriptArgs
                {
                    Command = command,
                    Origin = ControlModel.ProfileCardPage
                });
            }
            else
            {
                await StateProvider.ExecuteCommandAsync(new ExecuteScriptArgs
                {
                    Command = command,
                    Origin = ControlModel.ProfileCardPage
                });
            }
        }
    }
}
