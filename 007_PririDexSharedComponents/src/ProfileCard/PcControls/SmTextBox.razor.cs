/*
 * Renders a single-line text box for a profile card control, or hands rendering to SmMemoBox when
 * the control is marked multiline. The render tree is built by hand: a style block scoped to this
 * instance, an ErrorProvider wrapping a Telerik text box, and a hover component for bound columns
 * outside update mode. Text reads and writes ControlValueString and upper-cases it when the
 * control's character casing requires. The font values used by the style block come from parsing
 * the control's Font string; this happens on every parameter set and whenever the UpdateUi event
 * fires, which is subscribed at init and unsubscribed on dispose. Focus entering or leaving the
 * frame runs the control's configured commands through StateProvider, but only in update mode.
 */
using System.Drawing;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Primitives;
using Microsoft.JSInterop;
using QRCoder;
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
using Telerik.Blazor.Components;
using Convert = System.Convert;
using ControlValueModel = PririDex.SharedComponents.ProfileCard.Model.ControlValueModel;
using ThemeFactory = PririDex.Common.DisplaySettings.ThemeFactory;

namespace PririDex.SharedComponents.ProfileCard.PcControls
{
    /// <summary>
    /// Text box control for a profile card, built on the base value control and disposable so that
    /// it can detach from the UpdateUi event.
    /// </summary>
    public class SmTextBox : SmBaseValueControl, IDisposable
    {
        #region BasicFunctions & Variables

        #region Properties

        [Inject]
        private IImageCacheService ImageCacheService { get; set; } = null!;

        [Inject]
        private IHelperService HelperService { get; set; } = null!;

        [Inject]
        private ICameraService CameraService { get; set; } = null!;

        [Inject]
        private SplashScreenHandler Splash { get; set; } = null!;

        [Inject]
        private MemoryLogger Logger { get; set; } = null!;

        [Inject]
        private ThemeFactory ThemesFactory { get; set; } = null!;

        [Inject]
        private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; } = null!;

        [Inject]
        private OptionsWindowHandler OptionsWindowHandling { get; set; } = null!;

        [Inject]
        private ClipboardService ClipboardService { get; set; } = null!;

        [Inject]
        private BasicObjectManager Bom { get; set; } = null!;

        [Inject]
        private ISeltavanClientClient SeltavanClient { get; set; } = null!;

        [Inject]
        private IJSRuntime Js { get; set; } = null!;

        [Parameter]
        public string ToolTip { get; set; } = string.Empty;

        [Parameter]
        public int ZIndex { get; set; } = 1;

        #endregion

        #region Variables

        /// <summary>
        /// Set by the reference capture in BuildTextBoxFrame once the Telerik text box renders, so
        /// it stays null before the first render.
        /// </summary>
        private TelerikTextBox? BaseControl { get; set; }

        [Parameter]
        public int? TabIndex { get; set; }

        /// <summary>
        /// Gets the unique CSS style ID for this control instance.
        /// </summary>
        private string StyleId { get; } = $"SmTextBox-{Guid.NewGuid():N}";

        /// <summary>
        /// Font defaults used by BuildStyle until Update parses a four-part Font string and
        /// overwrites them.
        /// </summary>
        private string FontFamily { get; set; } = "'Tahoma'";
        private string FontSize { get; set; } = "10pt";
        /// <summary>
        /// Starts as the hex form of black, and is replaced by the Win32 colour from the Font
        /// string.
        /// </summary>
        private string Color { get; set; } = PcHelpFunctions.HexConverter(System.Drawing.Color.Black);
        private string FontWeight { get; set; } = "normal";
        private string FontStyle { get; set; } = "normal";
        private string TextDecorationLine { get; set; } = "normal";

        #endregion

        #endregion

        #region Rendering

        /// <summary>
        /// Builds the render tree manually, so each sequence number must stay fixed and unique for
        /// Blazor to diff the output correctly.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // A multiline control renders only the memo box and returns early, so none of the
            // style, error or hover output below is produced.
            if (ControlModel?.Control?.Multiline == 1)
            {
                BuildMemoBox(builder);
                return;
            }

            // The outer div holds the scoped style element, the error-wrapped text box and,
            // optionally, the hover component.
            builder.OpenElement(5, "div");
            BuildStyle(builder);
            builder.AddMarkupContent(32, "\r\n        ");

            // The frame is passed as the ErrorProvider's ChildContent, so the required-field error
            // is shown around the whole text box frame.
            builder.OpenComponent<ErrorProvider>(33);
            builder.AddComponentParameter(34, "HasError", ShowRequiredError);
            builder.AddComponentParameter(35, "ErrorMessage", RequiredErrorMessage);
            builder.AddComponentParameter(36, "ControlStyle", ControlStyle);
            builder.AddAttribute(37, "ChildContent", (RenderFragment)BuildTextBoxFrame);
            builder.CloseComponent();

            // The hover component is added only for controls bound to a column while the card is
            // not being edited.
            if (!string.IsNullOrEmpty(ControlModel.Control.ColumnName) && !IsInUpdateMode)
            {
                BuildHoverComponent(builder);
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Forwards tab index, model, value and the ColumnDropped callback to SmMemoBox, which then
        /// does all the rendering.
        /// </summary>
        private void BuildMemoBox(RenderTreeBuilder builder)
        {
            builder.OpenComponent<SmMemoBox>(0);
            builder.AddComponentParameter(1, "TabIndex", TabIndex);
            builder.AddComponentParameter(2, "ControlModel", ControlModel);
            builder.AddComponentParameter(3, "ControlValue", ControlValue);
            builder.AddComponentParameter(4, "ColumnDropped", EventCallback.Factory.Create<ColumnDroppedEventArgs>(this, ColumnDropped));
            builder.CloseComponent();
        }

        /// <summary>
        /// Emits a style element whose selectors are all prefixed with the per-instance StyleId
        /// class, so that several text boxes on one page can carry different fonts without
        /// affecting each other.
        /// </summary>
        private void BuildStyle(RenderTreeBuilder builder)
        {
            builder.OpenElement(6, "style");
            builder.AddMarkupContent(7, "\r\n\r\n        .");
            builder.AddContent(8, StyleId);
            builder.AddMarkupContent(9, " {\r\n            overflow: hidden; /* Ensure content stays within the textbox */\r\n            font-family: '");
            builder.AddContent(10, FontFamily);
            builder.AddMarkupContent(11, "', 'Times New Roman'; /* Specify your desired font */\r\n            font-size: ");
            builder.AddContent(12, FontSize);
            builder.AddMarkupContent(13, "; /* Specify your desired font size */\r\n            color: ");
            builder.AddContent(14, Color);
            builder.AddMarkupContent(15, "; /* Specify your desired text color */\r\n            font-weight: ");
            builder.AddContent(16, FontWeight);
            builder.AddMarkupContent(17, ";\r\n            font-style: ");
            builder.AddContent(18, FontStyle);
            builder.AddMarkupContent(19, ";\r\n            text-decoration-line: ");
            builder.AddContent(20, TextDecorationLine);
            builder.AddMarkupContent(21, ";\r\n            ");
            // Inserts whatever background declaration the base class produces for an empty
            // argument.
            builder.AddContent(22, GetBackColorCss(""));
            builder.AddMarkupContent(23, "\r\n        }\r\n        \r\n        .");
            builder.AddContent(24, StyleId);
            builder.AddMarkupContent(25, " .k-textbox .k-input-inner {\r\n            /* padding-left: 2px; */\r\n            /* padding-right: 0px; */\r\n            /* padding-top: 2px; */\r\n            /* padding-bottom: 0px; */\r\n        }\r\n        \r\n        .");
            builder.AddContent(26, StyleId);
            builder.AddMarkupContent(27, " .k-textbox {\r\n            /* padding-left: 2px; */\r\n            /* padding-right: 0px; */\r\n            /* padding-top: 2px; */\r\n            /* padding-bottom: 0px; */\r\n        }\r\n\r\n        .");
            builder.AddContent(28, StyleId);
            // These two alignment rules match the class names that GetClass adds to the Telerik
            // text box.
            builder.AddMarkupContent(29, " .centered-textbox .k-input-inner {\r\n            text-align: center;\r\n        }\r\n\r\n        .");
            builder.AddContent(30, StyleId);
            builder.AddMarkupContent(31, " .right-textbox .k-input-inner {\r\n            text-align: right;\r\n        }\r\n\r\n    ");
            builder.CloseElement();
        }

        /// <summary>
        /// The focusin and focusout handlers sit on the wrapper div because those events bubble up
        /// from the inner input element.
        /// </summary>
        private void BuildTextBoxFrame(RenderTreeBuilder frame)
        {
            frame.OpenElement(38, "div");
            frame.AddAttribute(39, "style", ControlStyle);
            frame.AddAttribute(40, "class", StyleId + " hoverable sm-textbox-frame" + SearchMatchClass);
            frame.AddAttribute(41, "data-parent-id", ControlModel.Control.ColumnName);
            // Encodes HopNextEnabled as "1" or "0" in a data attribute on the frame element.
            frame.AddAttribute(42, "data-hop-next", ControlModel.Control.HopNextEnabled ? "1" : "0");
            frame.AddAttribute(43, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, DoubleClick));
            frame.AddAttribute(44, "onfocusout", EventCallback.Factory.Create<FocusEventArgs>(this, OnExit));
            frame.AddAttribute(45, "onfocusin", EventCallback.Factory.Create<FocusEventArgs>(this, OnEnter));

            frame.OpenComponent<TelerikTextBox>(46);
            frame.AddComponentParameter(47, "TabIndex", TabIndex);
            frame.AddComponentParameter(48, "MaxLength", (int?)GetMaxLength());
            // A zero debounce delay pushes every keystroke through ValueChanged straight away,
            // instead of waiting for a pause in typing.
            frame.AddComponentParameter(49, "DebounceDelay", 0);
            frame.AddComponentParameter(50, "Size", "sm");
            frame.AddComponentParameter(51, "Class", GetClass());
            frame.AddComponentParameter(52, "Title", ToolTip);
            // The box is editable only in update mode, which is also the only mode in which
            // OnEnter and OnExit act.
            frame.AddComponentParameter(53, "ReadOnly", !IsInUpdateMode);
            frame.AddComponentParameter(54, "Value", Text);
            // Edits go through the Text setter, which applies upper-casing and then stores the
            // result in ControlValueString.
            frame.AddComponentParameter(55, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { Text = value; }));
            // Gives the component an expression naming the bound value, as Blazor input components
            // expect alongside Value and ValueChanged.
            frame.AddComponentParameter(56, "ValueExpression", (Expression<Func<string>>)(() => Text));
            frame.AddComponentReferenceCapture(57, component => BaseControl = (TelerikTextBox)component);
            frame.CloseComponent();

            frame.CloseElement();
        }

        /// <summary>
        /// Places the hover component at the control's Left/Top position and routes dropped columns
        /// through ColumnDroppedAsync.
        /// </summary>
        private void BuildHoverComponent(RenderTreeBuilder builder)
        {
            builder.OpenComponent<HoverComponent>(58);
            builder.AddComponentParameter(59, "ParentId", ControlModel.Control.ColumnName);
            builder.AddComponentParameter(60, "Target1X", ControlModel.Control.Left);
            builder.AddComponentParameter(61, "Target1Y", ControlModel.Control.Top);
            builder.AddComponentParameter(62, "ColumnDropped", EventCallback.Factory.Create<ColumnDroppedEventArgs>(this, ColumnDroppedAsync));
            builder.AddComponentParameter(63, "ControlModel", ControlModel);
            builder.CloseComponent();
        }

        #endregion

        #region TextBox

        /// <summary>
        /// Holds the last value assigned through the setter; the getter does not read it and
        /// derives its result from ControlValueString instead.
        /// </summary>
        private string _text = string.Empty;

        private string Text
        {
            get
            {
                // When casing is Upper, a stored "abc" reads back as "ABC", while null or empty
                // values come back as an empty string.
                var result = ControlValueString ?? string.Empty;
                if (!string.IsNullOrEmpty(result))
                {
                    if (ControlModel.Control.CharacterCasing == (int)TextCase.Upper)
                    {
                        result = result.ToUpper();
                    }
                    
                }

                return result;
            }
            set
            {
                // The setter upper-cases before storing, so for Upper casing the value in
                // ControlValueString is already upper-case.
                _text = value;                
                if (!string.IsNullOrEmpty(_text))
                {
                    if (ControlModel.Control.CharacterCasing ==  (int)TextCase.Upper)
                    {
                        _text = _text.ToUpper();
                    }
                }
                
                ControlValueString = _text;
            }
        }

        [Parameter]
        public EventCallback<string> TextChanged { get; set; }

        /// <summary>
        /// Forwards a double-click to the bound control value, and does nothing when there is no
        /// value.
        /// </summary>
        private async Task DoubleClick()
        {
            if (ControlValue is not null)
            {
                await ControlValue.OnDoubleClick();
            }
        }

        private int GetMaxLength()
        {
            // Passes the class column's length, or 0 when no column is known, to the control's own
            // max-length rule.
            var length = ControlModel.Control.GetTextMaxLength(ControlValue?.ClassColumn?.Length ?? 0);
            // Any result of 0 or less becomes int.MaxValue, so -1 means unlimited, while a result
            // of 50 caps input at 50 characters.
            return length <= 0 ? int.MaxValue : length; //-1 = no limit
        }

        private string GetClass()
        {
            // For example, Center yields "SmTextBox-… centered-textbox", while left or any other
            // alignment leaves only the StyleId and a trailing space.
            var result = $"{StyleId} ";

            if (ControlModel.Control.TextAlign == (int)TextAlign.Center)
            {
                result += "centered-textbox";
            }
            else if (ControlModel.Control.TextAlign == (int)TextAlign.Right)
            {
                result += "right-textbox";
            }
            return result;
        }

        /// <summary>
        /// Raises ColumnDropped only if a handler is attached, so a missing parent handler is not
        /// an error.
        /// </summary>
        private async Task ColumnDroppedAsync(ColumnDroppedEventArgs args)
        {
            if (ColumnDropped.HasDelegate)
            {
                await ColumnDropped.InvokeAsync(args);
            }
        }

        #endregion

        #region Font updaten

        /// <summary>
        /// Parses Font as "family, size, win32Color, flags", for example "Arial, 12, 255, TFFT",
        /// which gives Arial, 12pt, the Win32 colour, bold, not italic and underline.
        /// </summary>
        private void Update()
        {
            // A null Control gives a null result, and any part count other than four leaves all
            // current font values as they are.
            var result = ControlModel.Control?.Font.Split(",");

            if (result is { Length: 4 })
            {
                this.FontFamily = $"{result[0].Trim()}";
                this.FontSize = $"{result[1].Trim()}pt";
                // The colour part is parsed as an integer, so a non-numeric value throws
                // FormatException from Convert.ToInt32.
                this.Color = PcHelpFunctions.HexConverter(ColorTranslator.FromWin32(Convert.ToInt32(result[2])));
                result[3] = result[3].Trim();
                // Flags shorter than four characters leave weight, style and decoration unchanged;
                // in the flags, position 0 is bold, 1 italic, 2 strikeout and 3 underline, and any
                // character other than 'F' counts as set.
                if (result[3].Length >= 4)
                {
                    if (result[3][0] != 'F')
                    {
                        this.FontWeight = "bold";
                    }
                    else
                    {
                        this.FontWeight = "normal";
                    }

                    if (result[3][1] != 'F')
                    {
                        this.FontStyle = "italic";
                    }
                    else
                    {
                        this.FontStyle = "normal";
                    }

                    // The combined case must be tested first, because the single-flag branches
                    // below would otherwise catch it.
                    if (result[3][3] != 'F' && result[3][2] != 'F')
                    {
                        this.TextDecorationLine = "underline line-through";
                    }
                    else if (result[3][3] != 'F')
                    {
                        this.TextDecorationLine = "underline";
                    }
                    else if (result[3][2] != 'F')
                    {
                        this.TextDecorationLine = "line-through";
                    }
                    else
                    {
                        this.TextDecorationLine = "normal";
                    }
                }
            }

            // Triggers a re-render so that the scoped style block picks up the newly parsed
            // values.
            this.StateHasChanged();
        }

        #endregion

        #region Lifecycle

        protected override Task OnInitializedSafeAsync()
        {
            // Subscribing here means the font can be re-parsed on request from outside, not only
            // when parameters change.
            UpdateUi += UpdateUiHandler;
            return Task.CompletedTask;
        }



        protected override Task OnParametersSetSafeAsync()
        {
            // The font is re-parsed on every parameter set, but only once both the model and its
            // control exist.
            if (this.ControlModel is not null && this.ControlModel.Control is not null)
            {
                this.Update();
            }
            return Task.CompletedTask;
        }

        private async Task UpdateUiHandler(object sender, PcControl e)
        {
            // Runs Update through InvokeAsync on the renderer's synchronization context, since the
            // event may be raised from another context.
            await InvokeAsync(Update);
        }

        /// <summary>
        /// Unsubscribes first and then calls the class's accessible Dispose; because this interface
        /// member is explicit, that call binds to a Dispose found in the class hierarchy rather
        /// than to itself.
        /// </summary>
        void IDisposable.Dispose()
        {
            UpdateUi -= UpdateUiHandler;
            this.Dispose();
        }

        #endregion

        #region OnExit/OnEnter

        /// <summary>
        /// Verarbeitet das Ereignis, wenn der Fokus verlässt.
        /// </summary>
        /// <param name="e">Event-Argument mit weiteren Informationen.</param>
        private async Task OnExit(FocusEventArgs e)
        {
            if (!IsInUpdateMode) return;
            // Does nothing when neither a specific nor a generic exit command is set; when both
            // are set, OnExit wins.
            if (string.IsNullOrEmpty(this.ControlModel.Control.OnExit) && string.IsNullOrEmpty(this.ControlModel.Control.GenericExit)) return;

            string command = string.Empty;
            if (!string.IsNullOrEmpty(this.ControlModel.Control.OnExit))
            {
                command = this.ControlModel.Control.OnExit;
            }
            else if (!string.IsNullOrEmpty(this.ControlModel.Control.GenericExit))
            {
                // A generic exit command is sent with the "Generik:" prefix added to its name.
                command = "Generik:" + this.ControlModel.Control.GenericExit;
            }
            BasicObject? ob = null;
            // The command runs against the card's basic object when the page's data model can
            // supply one, and otherwise runs without an object.
            if (this.ControlModel.ProfileCardPage?.ProfileCard.ObjDataModel is not null)
            {
                ob = this.ControlModel.ProfileCardPage?.ProfileCard.ObjDataModel.GetBasicObject();
            }

            if (ob is not null)
            {
                await this.StateProvider.ExecuteCommandAsync(ob, new(){Command = command, Origin = this.ControlModel.ProfileCardPage});
            }
            else
            {                
                await this.StateProvider.ExecuteCommandAsync(new(){Command = command, Origin = this.ControlModel.ProfileCardPage});
            }
        }

        /// <summary>
        /// Tritt auf, wenn das Control den Fokus erhält.
        /// </summary>
        /// <param name="e">Enthält Informationen zum Fokus-Event.</param>
        private async Task OnEnter(FocusEventArgs e)
        {
            // Mirrors OnExit, using the OnEnter and GenericEnter settings, and likewise acts only
            // in update mode.
            if (!IsInUpdateMode) return;

            if (string.IsNullOrEmpty(this.ControlModel.Control.OnEnter) && string.IsNullOrEmpty(this.ControlModel.Control.GenericEnter)) return;
            string command = string.Empty;
            if (!string.IsNullOrEmpty(this.ControlModel.Control.OnEnter))
            {
                command = this.ControlModel.Control.OnEnter;
            }
            else if (!string.IsNullOrEmpty(this.ControlModel.Control.GenericEnter))
            {
                command = "Generik:" + this.ControlModel.Control.GenericEnter;
            }
            BasicObject? ob = null;
            // As in OnExit, the basic object is looked up from the page's data model before
            // choosing which ExecuteCommandAsync overload to call.
            if (this.ControlModel.ProfileCardPage?.ProfileCard.ObjDataModel is not null)
            {
                ob = this.ControlModel.ProfileCardPage?.ProfileCard.ObjDataModel.GetBasicObject();
            }

            if (ob is not null)
            {
                await this.StateProvider.ExecuteCommandAsync(ob, new(){Command = command, Origin = this.ControlModel.ProfileCardPage});
            }
            else
            {
                await this.StateProvider.ExecuteCommandAsync(new(){Command = command, Origin = this.ControlModel.ProfileCardPage});
            }
            
        }

        #endregion
    }

}
