/*
 * Renders a modal password-change dialog with an optional old-password field, a new-password field
 * and a repeat field, and carries out the change in one of two modes. In standalone mode, entered
 * through ShowWindow, the OK handler calls StateProvider.UpdatePassword itself and reports the
 * outcome in a message box. In bridge mode, entered through ShowWindowForBridge, the dialog stores
 * submit and cancel callbacks plus an error text, and OK hands the entered passwords to the submit
 * callback instead. Whether _bridgeSubmitCallback and _bridgeCancelCallback are set decides which
 * path OK and Cancel take, so every entry and close method resets them along with the field
 * values. Both modes first check that the new passwords match, are not empty and meet the length
 * and complexity policy read from the database settings.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PririDex.Common.Dialog;
using PririDex.Common.Icons;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Seltavan;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.ProfileCard.Settings;
using PririDex.Common.DisplaySettings;
using PririDex.SharedComponents.Services;
using PririDex.Infrastructure.Service;

namespace PririDex.SharedComponents.Admin
{
    public class UpdatePassword : SeltavanComponentBase
    {

        #region Services

        /// <summary>
        /// Supplies the message box handler, the database settings used for the password policy,
        /// the PasswordNeedsReset flag that blocks Cancel in standalone mode, and the
        /// UpdatePassword call that standalone mode uses.
        /// </summary>
        [Inject]
        private IAccountManagement StateProvider { get; set; } = default!;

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

        #endregion


        #region fields

        /// <summary>
        /// Captured by the reference capture at the end of BuildRenderTree, so it stays null until
        /// the first render. Its IsVisible flag controls whether the dialog body and button bar are
        /// rendered, and the show, close, OK and Cancel methods change that flag.
        /// </summary>
        private SmModalWindow? _baseWindow;

        /// <summary>
        /// These three references are captured only while the body is rendered, which happens only
        /// while the window is visible. FocusFirstFieldAsync uses the first or second of them.
        /// </summary>
        private global::Telerik.Blazor.Components.TelerikTextBox? _oldPassword;

        private global::Telerik.Blazor.Components.TelerikTextBox? _newPassword1;

        private global::Telerik.Blazor.Components.TelerikTextBox? _newPassword2;

        /// <summary>
        /// Bound two-way to the text boxes. Each value stays null until the user types in its
        /// field, and ClearPasswordFields sets all three back to null every time the dialog is
        /// opened or closed through a method.
        /// </summary>
        private String? _oldPasswordValue;

        private String? _newPassword1Value;

        private String? _newPassword2Value;

        /// <summary>
        /// Shown as a red alert above the fields whenever it is not null or whitespace. Only
        /// ShowWindowForBridge sets it to a value; every other reset clears it.
        /// </summary>
        private String? _bridgeErrorMessage;

        /// <summary>
        /// A non-null value marks bridge mode. Ok_Clicked then passes it the old password (empty if
        /// none was typed) and the new password instead of calling UpdatePassword.
        /// </summary>
        private Func<String, String, Task>? _bridgeSubmitCallback;

        /// <summary>
        /// When set, Cancel always hides the window and awaits this callback, skipping the
        /// PasswordNeedsReset check that applies in standalone mode.
        /// </summary>
        private Func<Task>? _bridgeCancelCallback;

        /// <summary>
        /// Despite the name, this one flag switches masking for all three fields, because every
        /// text box binds Password to its negation.
        /// </summary>
        private Boolean _showOldPassword;

        #endregion


        #region properties

        /// <summary>
        /// When false, the old-password field is not rendered, the first new-password field
        /// receives the initial focus, and UpdatePassword is told not to expect an old password.
        /// </summary>
        private Boolean _allowOldPassword = true;

        private Boolean _allowCancel = true;

        private String _windowTitle = "Passwort ändern";

        /// <summary>
        /// WindowLeft and WindowTop are bound two-way to SmModalWindow, so the dialog keeps a
        /// position the user dragged it to when the component re-renders.
        /// </summary>
        private string WindowLeft { get; set; } = "";

        private string WindowTop { get; set; } = "";

        #endregion


        /// <summary>
        /// The sequence numbers passed to each builder call are fixed constants that Blazor uses to
        /// compare one render with the next. They must stay unique and must not change order
        /// between renders.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            {
                __builder.OpenElement(0, "span");
                __builder.AddAttribute(1, "id", Id);
                __builder.AddAttribute(2, "class", "Sm-NewObjectMenu");
                {
                    __builder.OpenComponent<SmModalWindow>(3);
                    __builder.AddComponentParameter(4, "WindowTitle", (object)_windowTitle);
                    __builder.AddComponentParameter(5, "WindowIcon", (object)"document_new.ico");
                    // The window's own close control is turned off, so only the OK and Cancel
                    // buttons in the button bar can dismiss it.
                    __builder.AddComponentParameter(6, "AllowCloseWindow", (object)false);
                    __builder.AddComponentParameter(7, "Width", (object)350);
                    __builder.AddComponentParameter(8, "WindowLeft", (object)WindowLeft);
                    __builder.AddComponentParameter(9, "WindowLeftChanged", (object)EventCallback.Factory.CreateInferred<String>((object)this, (Action<String>)(__value => WindowLeft = __value), WindowLeft));
                    __builder.AddComponentParameter(10, "WindowTop", (object)WindowTop);
                    __builder.AddComponentParameter(11, "WindowTopChanged", (object)EventCallback.Factory.CreateInferred<String>((object)this, (Action<String>)(__value => WindowTop = __value), WindowTop));
                    __builder.AddAttribute(12, "WindowContent", (RenderFragment)((__builder2) =>
                    {
                        // Because the body is built only while the window is visible, the text
                        // boxes and their captured references come into being on the render that
                        // follows showing the window.
                        if ((_baseWindow?.IsVisible ?? false))
                        {
                            {
                                __builder2.OpenElement(13, "div");
                                __builder2.AddAttribute(14, "style", "display:flex; flex-direction:column; gap:14px; padding:10px;");
                                // The key handler is attached to the container, so pressing Enter
                                // in any field runs the same validation and submit as clicking OK.
                                __builder2.AddAttribute(15, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>((object)this, (Func<KeyboardEventArgs, Task>)OnDialogKeyDown));
                                if (!String.IsNullOrWhiteSpace(_bridgeErrorMessage))
                                {
                                    __builder2.OpenElement(16, "div");
                                    __builder2.AddAttribute(17, "role", "alert");
                                    __builder2.AddAttribute(18, "style", "color:#b00020;");
                                    __builder2.AddContent(19, this._bridgeErrorMessage);
                                    __builder2.CloseElement();
                                }
                                // Building the old-password group is the only part of the body
                                // that depends on _allowOldPassword; the other two groups are
                                // always built.
                                if (_allowOldPassword)
                                {
                                    __builder2.OpenElement(20, "div");
                                    __builder2.AddAttribute(21, "class", "form-group");
                                    __builder2.AddMarkupContent(22, "<label style=\"font-weight:600; margin-bottom:4px;\">Altes Passwort</label>\r\n                            ");
                                    {
                                        __builder2.OpenElement(23, "div");
                                        __builder2.AddAttribute(24, "style", "display:flex; gap:4px; align-items:center;");
                                        // These handlers call preventDefault on copy, cut and
                                        // paste events that bubble up from the text box inside
                                        // this wrapper, so the password cannot be copied out or
                                        // pasted in.
                                        __builder2.AddEventPreventDefaultAttribute(25, "oncopy", true);
                                        __builder2.AddEventPreventDefaultAttribute(26, "oncut", true);
                                        __builder2.AddEventPreventDefaultAttribute(27, "onpaste", true);
                                        {
                                            __builder2.OpenComponent<global::Telerik.Blazor.Components.TelerikTextBox>(28);
                                            __builder2.AddComponentParameter(29, "Password", (object)(Boolean)(!_showOldPassword));
                                            // A debounce delay of zero makes ValueChanged fire on
                                            // every keystroke, so an Enter key press handled by
                                            // OnDialogKeyDown sees the value that was just typed.
                                            __builder2.AddComponentParameter(30, "DebounceDelay", (object)0);
                                            __builder2.AddComponentParameter(31, "Width", (object)"100%");
                                            __builder2.AddComponentParameter(32, "Value", (object)_oldPasswordValue);
                                            __builder2.AddComponentParameter(33, "ValueChanged", (object)EventCallback.Factory.CreateInferred<string>((object)this, (Action<string>)(__value => _oldPasswordValue = __value), _oldPasswordValue));
                                            __builder2.AddComponentParameter(34, "ValueExpression", (object)(global::System.Linq.Expressions.Expression<global::System.Func<string>>)(() => _oldPasswordValue));
                                            __builder2.AddComponentReferenceCapture(35, __value => _oldPassword = (global::Telerik.Blazor.Components.TelerikTextBox)__value);
                                            __builder2.CloseComponent();
                                        }
                                        __builder2.AddMarkupContent(36, "\r\n                                ");
                                        {
                                            __builder2.OpenComponent<global::Telerik.Blazor.Components.TelerikButton>(37);
                                            // Every reveal button calls RevealPassword, so
                                            // clicking any one of them unmasks or masks all three
                                            // fields together.
                                            __builder2.AddComponentParameter(38, "OnClick", (object)EventCallback.Factory.Create<MouseEventArgs>((object)this, (Action)(() => RevealPassword())));
                                            __builder2.AddComponentParameter(39, "Icon", (object)global::Telerik.SvgIcons.SvgIcon.Unlock);
                                            __builder2.AddComponentParameter(40, "ThemeColor", (object)"primary");
                                            // A tab index of -1 keeps the reveal button out of the
                                            // Tab order, so Tab moves straight from one password
                                            // field to the next.
                                            __builder2.AddComponentParameter(41, "TabIndex", (object)-1);
                                            // Setting Button as the type stops a click from acting
                                            // as a form submit.
                                            __builder2.AddComponentParameter(42, "ButtonType", (object)global::Telerik.Blazor.ButtonType.Button);
                                            __builder2.CloseComponent();
                                        }
                                        __builder2.CloseElement();
                                        __builder2.CloseElement();
                                    }
                                }
                                __builder2.OpenElement(43, "div");
                                __builder2.AddAttribute(44, "class", "form-group");
                                __builder2.AddMarkupContent(45, "<label style=\"font-weight:600; margin-bottom:4px;\">Neues Passwort</label>\r\n                        ");
                                {
                                    __builder2.OpenElement(46, "div");
                                    __builder2.AddAttribute(47, "style", "display:flex; gap:4px; align-items:center;");
                                    __builder2.AddEventPreventDefaultAttribute(48, "oncopy", true);
                                    __builder2.AddEventPreventDefaultAttribute(49, "oncut", true);
                                    __builder2.AddEventPreventDefaultAttribute(50, "onpaste", true);
                                    {
                                        __builder2.OpenComponent<global::Telerik.Blazor.Components.TelerikTextBox>(51);
                                        // This field reads the same _showOldPassword flag as the
                                        // old-password field, so it follows the same reveal
                                        // toggle.
                                        __builder2.AddComponentParameter(52, "Password", (object)(Boolean)(!_showOldPassword));
                                        __builder2.AddComponentParameter(53, "DebounceDelay", (object)0);
                                        __builder2.AddComponentParameter(54, "Width", (object)"100%");
                                        __builder2.AddComponentParameter(55, "Value", (object)_newPassword1Value);
                                        __builder2.AddComponentParameter(56, "ValueChanged", (object)EventCallback.Factory.CreateInferred<string>((object)this, (Action<string>)(__value => _newPassword1Value = __value), _newPassword1Value));
                                        __builder2.AddComponentParameter(57, "ValueExpression", (object)(global::System.Linq.Expressions.Expression<global::System.Func<string>>)(() => _newPassword1Value));
                                        __builder2.AddComponentReferenceCapture(58, __value => _newPassword1 = (global::Telerik.Blazor.Components.TelerikTextBox)__value);
                                        __builder2.CloseComponent();
                                    }
                                    __builder2.AddMarkupContent(59, "\r\n                            ");
                                    {
                                        __builder2.OpenComponent<global::Telerik.Blazor.Components.TelerikButton>(60);
                                        __builder2.AddComponentParameter(61, "OnClick", (object)EventCallback.Factory.Create<MouseEventArgs>((object)this, (Action)(() => RevealPassword())));
                                        __builder2.AddComponentParameter(62, "Icon", (object)global::Telerik.SvgIcons.SvgIcon.Unlock);
                                        __builder2.AddComponentParameter(63, "ThemeColor", (object)"primary");
                                        __builder2.AddComponentParameter(64, "TabIndex", (object)-1);
                                        __builder2.AddComponentParameter(65, "ButtonType", (object)global::Telerik.Blazor.ButtonType.Button);
                                        __builder2.CloseComponent();
                                    }
                                    __builder2.CloseElement();
                                    __builder2.CloseElement();
                                }
                                __builder2.AddMarkupContent(66, "\r\n\r\n                    \r\n                    ");
                                __builder2.OpenElement(67, "div");
                                __builder2.AddAttribute(68, "class", "form-group");
                                __builder2.AddMarkupContent(69, "<label style=\"font-weight:600; margin-bottom:4px;\">Passwort wiederholen</label>\r\n                        ");
                                {
                                    __builder2.OpenElement(70, "div");
                                    __builder2.AddAttribute(71, "style", "display:flex; gap:4px; align-items:center;");
                                    __builder2.AddEventPreventDefaultAttribute(72, "oncopy", true);
                                    __builder2.AddEventPreventDefaultAttribute(73, "oncut", true);
                                    __builder2.AddEventPreventDefaultAttribute(74, "onpaste", true);
                                    {
                                        __builder2.OpenComponent<global::Telerik.Blazor.Components.TelerikTextBox>(75);
                                        // The repeat field also reads _showOldPassword, so all
                                        // three fields unmask and mask together.
                                        __builder2.AddComponentParameter(76, "Password", (object)(Boolean)(!_showOldPassword));
                                        __builder2.AddComponentParameter(77, "DebounceDelay", (object)0);
                                        __builder2.AddComponentParameter(78, "Width", (object)"100%");
                                        __builder2.AddComponentParameter(79, "Value", (object)_newPassword2Value);
                                        __builder2.AddComponentParameter(80, "ValueChanged", (object)EventCallback.Factory.CreateInferred<string>((object)this, (Action<string>)(__value => _newPassword2Value = __value), _newPassword2Value));
                                        __builder2.AddComponentParameter(81, "ValueExpression", (object)(global::System.Linq.Expressions.Expression<global::System.Func<string>>)(() => _newPassword2Value));
                                        __builder2.AddComponentReferenceCapture(82, __value => _newPassword2 = (global::Telerik.Blazor.Components.TelerikTextBox)__value);
                                        __builder2.CloseComponent();
                                    }
                                    __builder2.AddMarkupContent(83, "\r\n                            ");
                                    {
                                        __builder2.OpenComponent<global::Telerik.Blazor.Components.TelerikButton>(84);
                                        __builder2.AddComponentParameter(85, "OnClick", (object)EventCallback.Factory.Create<MouseEventArgs>((object)this, (Action)(() => RevealPassword())));
                                        __builder2.AddComponentParameter(86, "Icon", (object)global::Telerik.SvgIcons.SvgIcon.Unlock);
                                        __builder2.AddComponentParameter(87, "ThemeColor", (object)"primary");
                                        __builder2.AddComponentParameter(88, "TabIndex", (object)-1);
                                        __builder2.AddComponentParameter(89, "ButtonType", (object)global::Telerik.Blazor.ButtonType.Button);
                                        __builder2.CloseComponent();
                                    }
                                    __builder2.CloseElement();
                                    __builder2.CloseElement();
                                }
                                __builder2.CloseElement();
                            }
                        }
                    }));
                    __builder.AddAttribute(90, "ButtonBar", (RenderFragment)((__builder2) =>
                    {
                        // The button bar uses the same visibility gate as the body. That also
                        // means _baseWindow is non-null below, which makes reading MobileMode here
                        // safe.
                        if ((_baseWindow?.IsVisible ?? false))
                        {
                            {
                                __builder2.OpenElement(91, "div");
                                __builder2.AddAttribute(92, "style", "display: flex;\r\n                width: 100%;\r\n                height: 40px;\r\n                align-items: center;\r\n                justify-content: space-between;");
                                {
                                    __builder2.OpenElement(93, "div");
                                    __builder2.AddAttribute(94, "style", "margin-right: 0px;");
                                    {
                                        __builder2.OpenComponent<CoButton>(95);
                                        // In mobile mode the buttons show only their icon, centred
                                        // on a 64 by 38 button; otherwise they show a caption with
                                        // the icon on the left on a 150 by 32 button.
                                        __builder2.AddComponentParameter(96, "Caption", (object)(_baseWindow.MobileMode ? "" : "Ok"));
                                        __builder2.AddComponentParameter(97, "ImageFile", (object)"check.ico");
                                        __builder2.AddComponentParameter(98, "Width", (object)(_baseWindow.MobileMode ? 64 : 150));
                                        __builder2.AddComponentParameter(99, "Height", (object)(_baseWindow.MobileMode ? 38 : 32));
                                        __builder2.AddComponentParameter(100, "ButtonIconPosition", (object)(_baseWindow.MobileMode ? IconPosition.Center : IconPosition.Left));
                                        __builder2.AddComponentParameter(101, "ButtonTextPosition", (object)TextPosition.Center);
                                        __builder2.AddComponentParameter(102, "OnClick", (object)EventCallback.Factory.Create<MouseEventArgs>((object)this, (Func<MouseEventArgs, Task>)this.Ok_Clicked));
                                        __builder2.CloseComponent();
                                    }
                                    __builder2.CloseElement();
                                    // Cancel is rendered only when allowed. ShowWindow always
                                    // allows it, while ShowWindowForBridge takes the setting from
                                    // its caller.
                                    if (_allowCancel)
                                    {
                                        __builder2.OpenElement(103, "div");
                                        __builder2.AddAttribute(104, "style", "margin-right: 0px;");
                                        {
                                            __builder2.OpenComponent<CoButton>(105);
                                            __builder2.AddComponentParameter(106, "Caption", (object)(_baseWindow.MobileMode ? "" : "Abbrechen"));
                                            __builder2.AddComponentParameter(107, "ImageFile", (object)"forbidden.ico");
                                            __builder2.AddComponentParameter(108, "Width", (object)(_baseWindow.MobileMode ? 64 : 150));
                                            __builder2.AddComponentParameter(109, "Height", (object)(_baseWindow.MobileMode ? 38 : 32));
                                            __builder2.AddComponentParameter(110, "ButtonIconPosition", (object)(_baseWindow.MobileMode ? IconPosition.Center : IconPosition.Left));
                                            __builder2.AddComponentParameter(111, "ButtonTextPosition", (object)TextPosition.Center);
                                            __builder2.AddComponentParameter(112, "OnClick", (object)EventCallback.Factory.Create<MouseEventArgs>((object)this, (Func<MouseEventArgs, Task>)this.Cancel_Clicked));
                                            __builder2.CloseComponent();
                                        }
                                        __builder2.CloseElement();
                                    }
                                }
                                __builder2.CloseElement();
                            }
                        }
                    }));
                    __builder.AddComponentReferenceCapture(113, __value => _baseWindow = (SmModalWindow)__value);
                    __builder.CloseComponent();
                }
                __builder.CloseElement();
            }
        }

        /// <summary>
        /// The change is applied inside a Blazor event callback, which triggers a re-render
        /// afterwards, so every field picks up the new masking state without an explicit
        /// StateHasChanged.
        /// </summary>
        private void RevealPassword()
        {
            _showOldPassword = !_showOldPassword;
        }

        /// <summary>
        /// Ok_Clicked does not read its argument, so a new, empty MouseEventArgs is enough to reuse
        /// it for the Enter key.
        /// </summary>
        private async Task OnDialogKeyDown(KeyboardEventArgs args)
        {
            if (args.Key == "Enter")
                await Ok_Clicked(new MouseEventArgs());
        }

        /// <summary>
        /// The 50 ms wait gives the renderer time to build the now-visible body and capture the
        /// text box references before focusing. Any exception during focusing is swallowed, so a
        /// failed focus does not stop the dialog from opening.
        /// </summary>
        private async Task FocusFirstFieldAsync()
        {
            try
            {
                await Task.Delay(50);
                if (_baseWindow?.IsVisible == true)
                {
                    // With the old-password field hidden, _oldPassword may still hold a stale
                    // reference, so the target is picked from the flag rather than by checking
                    // which reference is non-null.
                    var focusTarget = _allowOldPassword ? _oldPassword : _newPassword1;
                    if (focusTarget != null)
                        await focusTarget.FocusAsync();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The message box handler is cast to SmMessageBox; if the handler is of another type, the
        /// message is simply not shown and the calling method carries on.
        /// </summary>
        private async Task ShowMessage(String message)
        {
            var messageBox = StateProvider.GetMessageBoxHandler() as SmMessageBox;
            if (messageBox != null) await messageBox.ShowMessageBoxAsync(message, MessageType.Error, MessageBoxButtons.Ok, null);
        }

        /// <summary>
        /// A second call while the window is already open in standalone mode with the same flag
        /// returns at once, so text the user has typed is kept. If the window is open in bridge
        /// mode or the flag differs, the call goes on and switches the dialog to standalone mode.
        /// </summary>
        public async Task ShowWindow(Boolean allowOldPassword = true)
        {
            if (_baseWindow?.IsVisible == true
                && this._bridgeSubmitCallback == null
                && this._allowOldPassword == allowOldPassword)
                return;

            // Resets every bridge setting so that OK and Cancel take the standalone paths, and
            // restores the default title and Cancel button.
            this._allowOldPassword = allowOldPassword;
            _allowCancel = true;
            this._windowTitle = "Passwort ändern";
            this._bridgeErrorMessage = null;
            this._bridgeSubmitCallback = null;
            this._bridgeCancelCallback = null;
            ClearPasswordFields();

            // If the component has not rendered yet, the state is prepared but the window is not
            // shown.
            if (_baseWindow == null) return;
            _baseWindow.IsVisible = true;
            // InvokeAsync runs StateHasChanged on the renderer's dispatcher, because this public
            // method may be called from outside a component event.
            await InvokeAsync(StateHasChanged);
            await FocusFirstFieldAsync();
        }

        /// <summary>
        /// Unlike ShowWindow, this method has no early return. A caller can call it again while the
        /// dialog is open, for example with a new errorMessage after a failed submit, and the
        /// dialog then shows the new text with its fields cleared.
        /// </summary>
        public async Task ShowWindowForBridge(Boolean allowOldPassword, String caption, String errorMessage, Boolean allowCancel, Func<String, String, Task> submitCallback, Func<Task> cancelCallback)
        {
            _allowOldPassword = allowOldPassword;
            _allowCancel = allowCancel;
            // A blank or whitespace caption falls back to the default title, so a caption of "   "
            // still gives "Passwort ändern".
            _windowTitle = String.IsNullOrWhiteSpace(caption) ? "Passwort ändern" : caption;
            _bridgeErrorMessage = errorMessage;
            _bridgeSubmitCallback = submitCallback;
            _bridgeCancelCallback = cancelCallback;
            ClearPasswordFields();

            if (_baseWindow == null) return;
            _baseWindow.IsVisible = true;
            await InvokeAsync(StateHasChanged);
            await FocusFirstFieldAsync();
        }

        /// <summary>
        /// Also turns masking back on, so a dialog that was left revealed opens masked the next
        /// time.
        /// </summary>
        private void ClearPasswordFields()
        {
            _oldPasswordValue = null;
            _newPassword1Value = null;
            _newPassword2Value = null;
            _showOldPassword = false;
        }

        /// <summary>
        /// Clearing both callbacks means any later OK or Cancel uses the standalone path unless the
        /// dialog is opened through a show method again.
        /// </summary>
        public async Task CloseWindowForBridge()
        {
            _bridgeErrorMessage = null;
            _bridgeSubmitCallback = null;
            _bridgeCancelCallback = null;
            ClearPasswordFields();
            if (_baseWindow != null)
                _baseWindow.IsVisible = false;
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// In bridge mode the window is hidden before the callback is awaited. The callbacks
        /// themselves are left set; a later show or close method replaces or clears them.
        /// </summary>
        private async Task Cancel_Clicked(MouseEventArgs obj)
        {
            if (_baseWindow == null) return;
            if (_bridgeCancelCallback != null)
            {
                _baseWindow.IsVisible = false;
                await _bridgeCancelCallback();
                await InvokeAsync(StateHasChanged);
                return;
            }
            // In standalone mode, when the account's password must be reset, Cancel does nothing
            // and the window stays open until a successful change.
            if (StateProvider.PasswordNeedsReset) return; // Cannot cancel
            _baseWindow.IsVisible = false;
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// The checks run in a fixed order: both new fields present, then equal, then not empty,
        /// then the policy. The first check that fails ends the handler, showing a message for
        /// every check except the first.
        /// </summary>
        private async Task Ok_Clicked(MouseEventArgs obj)
        {
            if (_baseWindow == null) 
                return;

            // A new field the user never typed in is still null, so OK silently does nothing until
            // both fields have been edited.
            if (this._newPassword1Value == null || this._newPassword2Value == null)
                return;

            // string.Equals compares ordinally, so the check is case-sensitive: "Abc" and "abc"
            // fail here.
            if (!this._newPassword1Value.Equals(this._newPassword2Value))
            {
                await ShowMessage("Die neuen Passworte stimmen nicht überein.");
                return;
            }

            // An empty value gets this far only when both fields are empty strings, for example
            // after the user typed text and then deleted it in both.
            if (string.IsNullOrEmpty(this._newPassword1Value))
            {
                await ShowMessage("Das neue Passwort muss gefüllt sein.");
                return;
            }

            // The minimum length and the complexity level come from the Login section of the
            // IXVONIXClient settings; if no database parameter is available, null is passed to
            // both parse calls.
            var dbParameter = StateProvider.GetDatabaseParameter();
            int minLength = PririDex.Common.Infrastructure.PasswordPolicy.ParseMinimumLength(dbParameter?.GetSettingsValue(
                "IXVONIXClient",
                "Login",
                "MinimumPasswordLength",
                false));
            int pwComplexity = PririDex.Common.Infrastructure.PasswordPolicy.ParseComplexityLevel(dbParameter?.GetSettingsValue(
                "IXVONIXClient",
                "Login",
                "PasswordComplexity",
                false));
            var violations = PririDex.Common.Infrastructure.PasswordPolicy.Validate(this._newPassword1Value, minLength, pwComplexity);
            if (violations.Count > 0)
            {
                // Only the first violation is looked at. If it is MinLength, the length message is
                // shown; any other first violation gets a message chosen only by the complexity
                // level. For example, level 2 gives the uppercase-and-digit text, and level 3 or
                // any other value gives the three-requirement text.
                if (violations[0] == PririDex.Common.Infrastructure.PasswordPolicyViolation.MinLength)
                    await ShowMessage($"Das neue Passwort muss mindestens {minLength} Zeichen lang sein.");
                else if (pwComplexity == 1)
                    await ShowMessage("Das neue Passwort muss mindestens einen Großbuchstaben enthalten.");
                else if (pwComplexity == 2)
                    await ShowMessage("Das neue Passwort muss mindestens einen Großbuchstaben und eine Ziffer enthalten.");
                else
                    await ShowMessage("Das neue Passwort muss mindestens einen Großbuchstaben, eine Ziffer und ein Sonderzeichen enthalten.");
                return;
            }

            // When the old field was hidden or never typed in, an empty string is sent instead of
            // null.
            var oldPassword = this._oldPasswordValue ?? string.Empty;
            // In bridge mode the window is hidden and the passwords go to the caller.
            // UpdatePassword is not called and no success message is shown here.
            if (_bridgeSubmitCallback != null)
            {
                _baseWindow.IsVisible = false;
                await _bridgeSubmitCallback(oldPassword, this._newPassword1Value);
                await InvokeAsync(StateHasChanged);
                return;
            }

            // The standalone path passes the flag that says whether an old password was requested,
            // so the account service can treat it accordingly.
            String resultMessage = await StateProvider.UpdatePassword(this._allowOldPassword, oldPassword, this._newPassword1Value);

            // Only a result that starts with "E:" counts as an error: "E:xyz" shows "xyz" and
            // keeps the dialog open for another try. Any other result, including "OK", counts as
            // success.
            if (resultMessage != "OK" && resultMessage.StartsWith("E:"))
            {
                await ShowMessage(resultMessage.Substring("E:".Length));
            }
            else
            {
                await ShowMessage("Das Passwort wurde erfolgreich geändert.");
                _baseWindow.IsVisible = false;                
            }

            // Re-renders so that the hidden window, or the retained input after an error, is
            // reflected in the UI.
            await InvokeAsync(StateHasChanged);
        }
    }
}
