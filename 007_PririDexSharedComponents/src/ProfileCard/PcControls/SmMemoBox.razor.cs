/*
 * Renders a profile-card memo field as an SmMemoChat wrapped in an ErrorProvider, preceded by a
 * style block scoped to this instance and optionally followed by a HoverComponent. Font family,
 * size, colour, weight, style and decoration come from the control's comma-separated Font string,
 * which Update parses whenever parameters are set or the UpdateUi event fires. The text is bound
 * both ways through MemoValue to the base class's ControlValueString. A captured reference to the
 * inner chat lets the CheckValue handler commit text still pending there. OnInitializedSafeAsync
 * subscribes the two handlers that Dispose removes, and OnAfterRenderSafeAsync re-renders once
 * whenever the stored value differs from the one last seen.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects.ProfileCard;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.DisplaySettings;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Services;
using PririDex.SharedComponents.Controls;
using Telerik.Blazor.Components;
using System.Drawing;
using PririDex.SharedComponents.ProfileCard.Settings;

namespace PririDex.SharedComponents.ProfileCard.PcControls
{
    public class SmMemoBox : SmBaseValueControl, IDisposable
    {
        /// <summary>
        /// The style block writes per-instance values straight into CSS text, so each helper must
        /// return a complete fragment: GetHeight supplies its own trailing semicolon because the
        /// template writes none after the height value, and GetMainChatBackground may return an
        /// empty string, leaving that rule empty.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder) {
            __builder.OpenElement(0, "div");
            __builder.OpenElement(1, "style");
            __builder.AddMarkupContent(2, "\r\n\r\n        .");
            __builder.AddContent(3, StyleId);
            __builder.AddMarkupContent(4, " {\r\n            overflow: hidden; /* Ensure content stays within the textbox */\r\n            font-family: \'");
            __builder.AddContent(5, FontFamily);
            __builder.AddMarkupContent(6, "\', \'Times New Roman\'; /* Specify your desired font */\r\n            font-size: ");
            __builder.AddContent(7, FontSize);
            __builder.AddMarkupContent(8, "; /* Specify your desired font size */\r\n            color: ");
            __builder.AddContent(9, Color);
            __builder.AddMarkupContent(10, "; /* Specify your desired text color */\r\n            font-weight: ");
            __builder.AddContent(11, FontWeight);
            __builder.AddMarkupContent(12, ";\r\n            font-style: ");
            __builder.AddContent(13, FontStyle);
            __builder.AddMarkupContent(14, ";\r\n            text-decoration-line: ");
            __builder.AddContent(15, TextDecorationLine);
            __builder.AddMarkupContent(16, ";\r\n            line-height: 115%;\r\n            ");
            __builder.AddContent(17, GetBackColorCss(""));
            __builder.AddMarkupContent(18, "\r\n        }\r\n\r\n        .");
            __builder.AddContent(19, StyleId);
            __builder.AddMarkupContent(20, " .sm-main-chatbox {\r\n            ");
            __builder.AddContent(21, GetMainChatBackground());
            __builder.AddMarkupContent(22, "\r\n        }\r\n\r\n        .");
            __builder.AddContent(23, StyleIdChat);
            __builder.AddMarkupContent(24, " {\r\n            font-family: \'");
            __builder.AddContent(25, FontFamily);
            __builder.AddMarkupContent(26, "\', \'Times New Roman\'; /* Specify your desired font */\r\n            font-size: ");
            __builder.AddContent(27, FontSize);
            __builder.AddMarkupContent(28, "; /* Specify your desired font size */\r\n            color: ");
            __builder.AddContent(29, Color);
            __builder.AddMarkupContent(30, "; /* Specify your desired text color */\r\n            font-weight: ");
            __builder.AddContent(31, FontWeight);
            __builder.AddMarkupContent(32, ";\r\n            font-style: ");
            __builder.AddContent(33, FontStyle);
            __builder.AddMarkupContent(34, ";\r\n            text-decoration-line: ");
            __builder.AddContent(35, TextDecorationLine);
            __builder.AddMarkupContent(36, ";\r\n            line-height: 115%;\r\n            ");
            __builder.AddContent(37, GetBackColorCss(""));
            __builder.AddMarkupContent(38, "\r\n        }\r\n\r\n        .sm-main-chatbox .k-input-inner {\r\n            flex-grow: 1; \r\n            min-height: 0;\r\n        }\r\n\r\n        .");
            __builder.AddContent(39, StyleId);
            __builder.AddMarkupContent(40, " .k-input-inner {\r\n            height: ");
            __builder.AddContent(41, GetHeight());
            __builder.AddMarkupContent(42, "\r\n        }\r\n\r\n        .");
            __builder.AddContent(43, StyleId);
            __builder.AddMarkupContent(44, " .centered-textbox .k-input-inner {\r\n            text-align: center;\r\n        }\r\n\r\n        .");
            __builder.AddContent(45, StyleId);
            __builder.AddMarkupContent(46, " .right-textbox .k-input-inner {\r\n            text-align: right;\r\n        }\r\n\r\n    ");
            __builder.CloseElement();
            __builder.AddMarkupContent(47, "\r\n    ");
            __builder.OpenComponent<PririDex.SharedComponents.Controls.ErrorProvider>(48);
            // The error frame shows the required-field message when ShowRequiredError is true and
            // uses the same ControlStyle as the inner div.
            __builder.AddComponentParameter(49, "HasError", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(ShowRequiredError));
            __builder.AddComponentParameter(50, "ErrorMessage", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(RequiredErrorMessage));
            __builder.AddComponentParameter(51, "ControlStyle", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(ControlStyle));
            __builder.AddAttribute(52, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenElement(53, "div");
                __builder2.AddAttribute(54, "style", ControlStyle);
                // GetClass puts the instance class and the alignment class on the frame, so the
                // StyleId-scoped rules above apply only to this box.
                __builder2.AddAttribute(55, "class", GetClass() + " hoverable sm-textbox-frame" + SearchMatchClass);
                __builder2.AddAttribute(56, "data-parent-id", ControlModel.Control.ColumnName);
                // Emitted as "1" or "0" so script code can read the hop-next flag as a plain
                // attribute value.
                __builder2.AddAttribute(57, "data-hop-next", ControlModel.Control.HopNextEnabled ? "1" : "0");
                __builder2.OpenComponent<SmMemoChat>(58);
                __builder2.AddComponentParameter(59, "TabIndex", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Nullable<int>>(TabIndex));
                // Null means no length limit is passed to the chat; see GetMaxLength.
                __builder2.AddComponentParameter(60, "MaxLength", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Nullable<int>>(GetMaxLength()));
                __builder2.AddComponentParameter(61, "IsInUpdateMode", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(IsInUpdateMode));
                __builder2.AddComponentParameter(62, "Class", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(GetClass()));
                __builder2.AddComponentParameter(63, "ControlModel", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<PririDex.SharedComponents.ProfileCard.Model.ProfileCardControlModel>(ControlModel));
                // The chat is read-only when the control's Shape starts with "T" in any case, the
                // same test GetMainChatBackground uses.
                __builder2.AddComponentParameter(64, "ChatReadOnly", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(ControlModel.Control.Shape.ToUpper().StartsWith("T")));
                __builder2.AddComponentParameter(65, "ShowButton", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(ControlModel.Control.ShowButton == 1));
                __builder2.AddComponentParameter(66, "ToolTip", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(ToolTip));
                __builder2.AddComponentParameter(67, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(MemoValue));
                // Two-way binding: text typed in the chat is written through MemoValue into
                // ControlValueString.
                __builder2.AddComponentParameter(68, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => MemoValue = __value, MemoValue))));
                // BaseControl is only set once this component has rendered, so code that uses it
                // must allow for null before the first render.
                __builder2.AddComponentReferenceCapture(69, (__value) => {
                    BaseControl = (SmMemoChat)__value;
                }
                );
                __builder2.CloseComponent();
                __builder2.CloseElement();
            }
            ));
            __builder.CloseComponent();
            // The hover component is keyed by the column name, so it is only rendered when a
            // column name exists.
            if (!string.IsNullOrEmpty(ControlModel.Control.ColumnName))
            {
                __builder.OpenComponent<PririDex.SharedComponents.Controls.HoverComponent>(70);
                __builder.AddComponentParameter(71, "ParentId", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(ControlModel.Control.ColumnName));
                __builder.AddComponentParameter(72, "Target1X", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(ControlModel.Control.Left));
                __builder.AddComponentParameter(73, "Target1Y", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(ControlModel.Control.Top));
                // Column drops reported by the hover component are routed through
                // ColumnDroppedAsync to this control's ColumnDropped callback.
                __builder.AddComponentParameter(74, "ColumnDropped", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<PririDex.SharedComponents.Controls.ColumnDroppedEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<PririDex.SharedComponents.Controls.ColumnDroppedEventArgs>(this, ColumnDroppedAsync)));
                __builder.AddComponentParameter(75, "ControlModel", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<PririDex.SharedComponents.ProfileCard.Model.ProfileCardControlModel>(ControlModel));
                __builder.CloseComponent();
            }
            __builder.CloseElement();
        }

        [Inject]
        private IImageCacheService ImageCacheService { get; set; } = default!;

        [Inject]
        private IHelperService HelperService { get; set; } = default!;

        [Inject]
        private ICameraService CameraService { get; set; } = default!;

        [Inject]
        private SplashScreenHandler Splash { get; set; } = default!;

        [Inject]
        private MemoryLogger Logger { get; set; } = default!;

        [Inject]
        private ThemeFactory ThemesFactory { get; set; } = default!;

        [Inject]
        private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; } = default!;

        [Inject]
        private OptionsWindowHandler OptionsWindowHandling { get; set; } = default!;

        [Inject]
        private ClipboardService ClipboardService { get; set; } = default!;

        [Inject]
        private BasicObjectManager Bom { get; set; } = default!;

        [Inject]
        private ISeltavanClientClient SeltavanClient { get; set; } = default!;

        [Inject]
        private IJSRuntime Js { get; set; } = default!;

        /// <summary>
        /// A new GUID per instance keeps the generated class names unique, so several memo boxes on
        /// one page don't share CSS rules; "N" formatting gives 32 hex digits with no hyphens,
        /// which is valid in a class name.
        /// </summary>
        private string StyleId { get; } = "SmMemoChatBox-" + Guid.NewGuid().ToString("N");

        private string StyleIdChat { get; } = "SmMemoBox-" + Guid.NewGuid().ToString("N");

        /// <summary>
        /// These font defaults stay in effect until Update finds a Font string with exactly four
        /// parts.
        /// </summary>
        private string FontFamily { get; set; } = "'Tahoma'";

        private string FontSize { get; set; } = "10pt";

        private string Color { get; set; } = PcHelpFunctions.HexConverter(System.Drawing.Color.Black);

        private string FontWeight { get; set; } = "normal";

        private string FontStyle { get; set; } = "normal";

        private string TextDecorationLine { get; set; } = "normal";

        /// <summary>
        /// Last value that has been rendered or accepted, compared in OnAfterRenderSafeAsync to
        /// detect a value change that needs another render.
        /// </summary>
        private string _lastControlValue = string.Empty;

        [Parameter]
        public string ToolTip { get; set; } = string.Empty;

        [Parameter]
        public int ZIndex { get; set; } = 1;

        /// <summary>
        /// Reference to the inner SmMemoChat component.
        /// Provides access to its methods and properties.
        /// </summary>
        private SmMemoChat? BaseControl { get; set; }


        /// <summary>
        /// Gets or sets the current text value of the textbox.
        /// Handles null values by using string.Empty.
        /// </summary>
        private string MemoValue
        {
            // A null ControlValueString is shown as an empty string, so the chat never receives
            // null.
            get => this.ControlValueString ?? string.Empty;
            set => this.ControlValueString = value;
        }

        /// <summary>
        /// Event callback that is invoked when the text value changes.
        /// </summary>
        [Parameter]
        public EventCallback<string> TextChanged { get; set; }

        /// <summary>
        /// Gets or sets the tab index for keyboard navigation order.
        /// When set, determines the order in which elements receive focus when Tab is pressed.
        /// </summary>
        [Parameter]
        public int? TabIndex { get; set; }

        /// <summary>
        /// Returns the computed limit only for SubObject controls and only when it is positive;
        /// every other case yields null. The class column length falls back to 0 when ControlValue
        /// or its ClassColumn is null.
        /// </summary>
        private int? GetMaxLength()
        {
            var result = this.ControlModel.Control.GetTextMaxLength(this.ControlValue?.ClassColumn?.Length ?? 0);

            if (this.ControlModel.Control.Type == (int)PcControlType.SubObject && result > 0)
                return result;

            return null;
        }
        /// <summary>
        /// Once a render sees a changed value it stores that value before asking for another
        /// render, so the next pass finds them equal and stops instead of rendering in a loop.
        /// </summary>
        protected override async Task OnAfterRenderSafeAsync(bool firstRender) {
            var current = this.ControlValueString ?? string.Empty;

            if (this._lastControlValue != current) {
                this._lastControlValue = current;
                await this.InvokeAsync(this.StateHasChanged);
            }
        }
        /// <summary>
        /// Gives a background only in update mode for shapes starting with "T"; otherwise it
        /// returns an empty string and the .sm-main-chatbox rule stays empty. Within that case, any
        /// right other than NoRight selects the read-only colour and NoRight selects the normal
        /// back colour.
        /// </summary>
        public string GetMainChatBackground() {
            string result = "";
            if (this.IsInUpdateMode && this.ControlModel.Control.Shape.ToUpper().StartsWith("T")) {
                if (GetControlRight() != PcRightType.NoRight)
                    result = GetReadonlyColorCss();
                else
                    result = base.GetBackColorCss("");
            }
            return result;
        }

        /// <summary>
        /// Example: Height 80 gives "80px;", but in update mode with ShowButton 1 it becomes
        /// "calc(80px -  2.5em - 2px);", leaving room for the button row under the input.
        /// </summary>
        public string GetHeight() {
            // Control.Height ist bereits in Pixeln, daher direkt verwenden
            string heightValue = "24px"; // Fallback

            if (this.ControlModel.Control != null) {
                heightValue = $"{(this.ControlModel.Control.Height)}px";
            }

            // Wenn ShowButton 1 ist, auch Button-Höhe berücksichtigen
            if (ControlModel != null && ControlModel.Control != null) {
                if (this.IsInUpdateMode && this.ControlModel.Control.ShowButton == 1)
                    heightValue = "calc(" + heightValue + " -  2.5em - 2px)";

            }
            return heightValue + ";";
        }

        private string GetClass() {
            // Center maps to centered-textbox and Right to right-textbox; any other alignment adds
            // only a trailing space after StyleId.
            return StyleId + " " + (ControlModel.Control.TextAlign == (int)TextAlign.Center ? "centered-textbox" : ControlModel.Control.TextAlign == (int)TextAlign.Right ? "right-textbox" : "");
        }

        /// <summary>
        /// Without a delegate on ColumnDropped the drop is ignored.
        /// </summary>
        private async Task ColumnDroppedAsync(ColumnDroppedEventArgs args) {
            // Forward the event to the parent
            if (this.ColumnDropped.HasDelegate) {
                await this.ColumnDropped.InvokeAsync(args);
            }
        }
        /// <summary>
        /// Example: a Font of "Arial, 12, 0, FTFT" gives family "Arial", size "12pt", colour black
        /// from Win32 value 0, normal weight, italic and underline. A Font that does not split into
        /// exactly four parts leaves all font fields unchanged. A colour part that is not an
        /// integer makes Convert.ToInt32 throw.
        /// </summary>
        private void Update() {
            //--- Font des Controls zerlegen, falls vorhanden
            string[]? tmp = ControlModel.Control?.Font.Split(",");
            if (tmp != null && tmp.Length == 4) {
                //tmp[0]=hfontname, tmp[1]=ptfontsize, tmp[2]=forecolor, tmp[3]=Attributes
                this.FontFamily = $"{tmp[0].Trim()}";
                this.FontSize = $"{tmp[1].Trim()}pt";
                this.Color = PcHelpFunctions.HexConverter(ColorTranslator.FromWin32(Convert.ToInt32(tmp[2])));
                //----------Attibutes abarbeiten-------------
                tmp[3] = tmp[3].Trim();
                // Attribute strings shorter than four characters keep the previous weight, style
                // and decoration. Any character other than 'F' counts as on: index 0 controls
                // bold, index 1 italic, index 2 line-through and index 3 underline.
                if (tmp[3].Length >= 4) {
                    //---------Bold------------
                    FontWeight = tmp[3][0] == 'F' ? "normal" : "bold";
                    //---------Italic----------
                    FontStyle = tmp[3][1] == 'F' ? "normal" : "italic";
                    //---------Underline StrikeOut------------
                    if (tmp[3][3] != 'F' && tmp[3][2] != 'F')
                        TextDecorationLine = "underline line-through";
                    else if (tmp[3][3] != 'F')
                        TextDecorationLine = "underline";
                    else if (tmp[3][2] != 'F')
                        TextDecorationLine = "line-through";
                    else
                        TextDecorationLine = "normal";
                }
            }
            // Syncing the last value here means a render caused by a parameter update is not
            // followed by an extra one from OnAfterRenderSafeAsync.
            this._lastControlValue = this.ControlValueString ?? string.Empty;
            StateHasChanged();
        }

        protected override Task OnInitializedSafeAsync() {
            // These subscriptions are paired with the removals in Dispose; without them the
            // handlers would stay attached after the component is gone.
            UpdateUi += UpdateUiHandler;
            CheckValue += CheckValueHandler;
            this._lastControlValue = this.ControlValueString ?? string.Empty;
            return Task.CompletedTask;
        }
        protected override Task OnParametersSetSafeAsync() {
            if (ControlModel != null && ControlModel.Control != null) {
                Update();
            }
            return Task.CompletedTask;
        }
        private async Task CheckValueHandler(object? sender, SmBaseControl e) {
            // Text typed into the chat but not yet added is committed through AddText before the
            // value is checked, so it is not lost.
            if (this.BaseControl != null && this.BaseControl.PendingChatText != null && !string.IsNullOrEmpty(BaseControl.PendingChatText)) {
                BaseControl.AddText();
            }
            await Task.CompletedTask;
        }
        private async Task UpdateUiHandler(object? sender, PcControl e) {
            // Runs Update through InvokeAsync because Update calls StateHasChanged, which must run
            // on the renderer's dispatcher, and the event may be raised from elsewhere.
            await InvokeAsync(Update);
        }
        void IDisposable.Dispose() {
            UpdateUi -= UpdateUiHandler;
            CheckValue -= CheckValueHandler;
        }
    }
}
