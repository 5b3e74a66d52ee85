/*
 * Renders one profile-card field as a lookup combo box while the card is in update mode, and as a
 * read-only text box otherwise. Both editors are always rendered, bound to the same
 * ControlValueString and styled by CSS rules scoped to a per-instance class. When the dropdown
 * opens, the combo rebinds; that read can run the field's enter script, which fills Items through
 * the UpdateLookupItems callback before the list is filtered. A JS module reports focus so the
 * enter script runs, and focus-out runs the exit script. Disposal unhooks the UpdateUi event, ends
 * any pending lookup wait and releases the JS listener.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PririDex.Common.Objects.ProfileCard;
using PririDex.Common.Objects.Seltavan;
using PririDex.SharedComponents.ProfileCard.Model;
using Telerik.Blazor.Components;
using PririDex.Common.Identity;
using System.Net.Http.Json;
using Telerik.DataSource.Extensions;
using PririDex.Common.Objects;
using PririDex.SharedComponents.Api.Objects;
using System.Web;
using SmControls = PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.ProfileCard.Settings;

namespace PririDex.SharedComponents.ProfileCard.PcControls
{
    public class SmLookupCombo : SmBaseValueControl, IDisposable {
        /// <summary>
        /// The Guid in "N" format is 32 hex digits with no hyphens, so the name is a valid CSS
        /// class, and each instance's style block applies only to its own elements.
        /// </summary>
        private readonly string StyleId = $"SmLookupCombo-{Guid.NewGuid():N}";

        /// <summary>
        /// Captured during render and used by HandleMouseEnter to call Rebind; it stays null until
        /// the first render has run.
        /// </summary>
        private TelerikComboBox<LookupComboItemModel, string>? BaseControl { get; set; }
        private TelerikTextBox? BaseTextControl { get; set; }

        [CascadingParameter(Name = "ObjectKey")] 
        public string? ObjectKey { get; set; }
        [CascadingParameter(Name = "ProfileCard")] 
        public ProfileCard? ProfileCard { get; set; }
        [Parameter] 
        public IAccountManagement? StateManagement { get; set; }

        // The class manager for the object backing this control (or null); drives lookup fills.
        private ClassManager? _classManager;
        [Parameter] public ClassManager? ClassManager { get => _classManager; set => _classManager = value; }

        // Forwarded to the inner editors by BuildRenderTree.
        [Parameter] public int? TabIndex { get; set; }

        /// <summary>
        /// Source list for every OnRead filter. LookupItems and OnInitializedSafeAsync replace it,
        /// and UpdateLookupItems clears and refills it in place.
        /// </summary>
        private List<LookupComboItemModel> Items { get; set; } = [];
        /// <summary>
        /// The font fields are defaults that Update overwrites from the control's Font and Height.
        /// They are emitted into the scoped CSS block.
        /// </summary>
        private string FontFamily { get; set; } = "'Tahoma'";
        private string FontSize { get; set; } = "10pt";
        private string Color { get; set; } = PcHelpFunctions.HexConverter(System.Drawing.Color.Black);
        private string FontWeight { get; set; } = "normal";
        private string FontStyle { get; set; } = "normal";
        private string TextDecorationLine { get; set; } = "normal";
        private string Height { get; set; } = "20px";
        private string _currentObjectKey = string.Empty;
        [Parameter] public int ZIndex { get; set; } = 1;

        // Wrapper element the JS focus listener is attached to.
        private ElementReference _comboWrapper;
        private DotNetObjectReference<SmLookupCombo>? _focusCallback;
        private IJSObjectReference? _focusListener;
        /// <summary>
        /// Set only when the dropdown opens and cleared by the next read, so only a read caused by
        /// opening runs the enter script; reads from typing a filter just filter the current Items.
        /// </summary>
        private bool _isRebinding = false;
        /// <summary>
        /// True from the moment the enter script is started until UpdateLookupItems delivers items
        /// or disposal clears it; OnComboBoxRead polls this flag.
        /// </summary>
        private bool _requestedLookupItems = false;
        /// <summary>
        /// Kept so ReleaseLookupRequest can detach UpdateLookupItems from the object the script was
        /// run against.
        /// </summary>
        private Common.Objects.Seltavan.BasicObject? _lookupObject;
        /// <summary>
        /// Set by ReleaseLookupRequest and checked after each await in the after-render and read
        /// paths, because disposal can happen while those awaits are pending.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Emits a scoped style block first, then the combo wrapper and the text-box wrapper.
        /// GetControlVisibility hides exactly one of the two, so toggling update mode needs no
        /// re-creation of either editor.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder) {
__builder.OpenElement(0, "div");
__builder.OpenElement(1, "style");
__builder.AddMarkupContent(2, "\r\n        .");
__builder.AddContent(3, StyleId);
__builder.AddMarkupContent(4, " {\r\n            font-family: \'");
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
__builder.AddMarkupContent(16, ";\r\n            height: ");
__builder.AddContent(17, Height);
__builder.AddMarkupContent(18, ";\r\n            ");
// GetBackColorCss's output is inserted as a whole declaration line inside the same rule as the
// font settings.
__builder.AddContent(19, GetBackColorCss(""));
__builder.AddMarkupContent(20, "\r\n        }\r\n\r\n        /* The theme\'s outline rule (.k-input.k-input-outline, 0,2,0) gives the transparent edit-mode combo box the theme text\r\n           colour, which vanished on the light edit fill of the wrapper in dark themes. The text follows that fill instead (D16). */\r\n        .");
__builder.AddContent(21, StyleId);
__builder.AddMarkupContent(22, ".k-input.k-input-outline {\r\n            color: ");
// The outline combo's text colour comes from the options' readable colour for Color against the
// edit-mode fill. It falls back to Color when there are no options or no result.
__builder.AddContent(23, StateProvider.GetOptions()?.GetReadableTextColor(ThemesFactory, Color, GetEditModeFill()) ?? Color);
__builder.AddMarkupContent(24, ";\r\n        }\r\n\r\n        .");
__builder.AddContent(25, StyleId);
__builder.AddMarkupContent(26, " .centered-textbox .k-input-inner {\r\n            text-align: center;\r\n        }\r\n\r\n        .");
__builder.AddContent(27, StyleId);
__builder.AddMarkupContent(28, " .right-textbox .k-input-inner {\r\n            text-align: right;\r\n        }\r\n        \r\n        .");
__builder.AddContent(29, StyleId);
__builder.AddMarkupContent(30, " .readonly-lookup .k-input-inner {\r\n            pointer-events: none; /* Prevents typing/clicking in the text box */\r\n            caret-color: transparent; /* Hides the text cursor */\r\n            user-select: none;\r\n        }\r\n        \r\n    ");
__builder.CloseElement();
__builder.AddMarkupContent(31, "\r\n    \r\n    \r\n    \r\n    ");
__builder.OpenElement(32, "div");
// Adds " display: none;" unless the card is in update mode, so the combo is visible only while
// editing.
__builder.AddAttribute(33, "style", ControlStyle + GetControlVisibility(false));
__builder.AddAttribute(34, "class", StyleId + " hoverable" + SearchMatchClass);
__builder.AddAttribute(35, "data-parent-id", ControlModel.Control.ColumnName);
// focusout bubbles, so this fires whenever focus leaves any element inside the wrapper, including
// the combo's input.
__builder.AddAttribute<Microsoft.AspNetCore.Components.Web.FocusEventArgs>(36, "onfocusout", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.FocusEventArgs>((object)this, new System.Func<Microsoft.AspNetCore.Components.Web.FocusEventArgs, System.Threading.Tasks.Task>(OnExit)));
// The wrapper reference is handed to the JS focus listener in OnAfterRenderSafeAsync, so it must
// be captured before that first after-render call.
__builder.AddElementReferenceCapture(37, new System.Action<Microsoft.AspNetCore.Components.ElementReference>((Microsoft.AspNetCore.Components.ElementReference __value) => {
_comboWrapper = __value;
}
));
__builder.OpenComponent<SmControls.ErrorProvider>(38);
__builder.AddComponentParameter(39, "HasError", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(ShowRequiredError));
__builder.AddComponentParameter(40, "ErrorMessage", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(RequiredErrorMessage));
__builder.AddAttribute(41, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
__builder2.OpenComponent<TelerikComboBox<LookupComboItemModel, string>>(42);
// Opening the dropdown triggers the rebind that makes the next OnRead run the enter script.
__builder2.AddComponentParameter(43, "OnOpen", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Telerik.Blazor.Components.ComboBoxOpenEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Telerik.Blazor.Components.ComboBoxOpenEventArgs>((object)this, new System.Func<Telerik.Blazor.Components.ComboBoxOpenEventArgs, System.Threading.Tasks.Task>(HandleMouseEnter))));
__builder2.AddComponentParameter(44, "OnRead", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Telerik.Blazor.Components.ComboBoxReadEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Telerik.Blazor.Components.ComboBoxReadEventArgs>((object)this, new System.Func<Telerik.Blazor.Components.ComboBoxReadEventArgs, System.Threading.Tasks.Task>(OnComboBoxRead))));
__builder2.AddComponentParameter(45, "TabIndex", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Nullable<System.Int32>>(TabIndex));
__builder2.AddComponentParameter(46, "ReadOnly", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(!IsInUpdateMode));
__builder2.AddComponentParameter(47, "Class", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(GetClass()));
// AllowCustom lets typed text that is not in Items become the value. TextField and ValueField both
// being DisplayText makes the stored value the shown text itself.
__builder2.AddComponentParameter(48, "AllowCustom", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
__builder2.AddComponentParameter(49, "TextField", (object)"DisplayText");
__builder2.AddComponentParameter(50, "ValueField", (object)"DisplayText");
__builder2.AddComponentParameter(51, "Filterable", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
__builder2.AddComponentParameter(52, "FillMode", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>("outline"));
__builder2.AddComponentParameter(53, "Rounded", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>("lg"));
__builder2.AddComponentParameter(54, "Size", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>("md"));
__builder2.AddComponentParameter(55, "AdaptiveMode", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Telerik.Blazor.AdaptiveMode>(Telerik.Blazor.AdaptiveMode.None));
// The combo and the text box both read and write ControlValueString, so a value typed in update
// mode shows in the read-only box afterwards.
__builder2.AddComponentParameter(56, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(ControlValueString));
__builder2.AddComponentParameter(57, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.String>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.String>((object)this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback<System.String>((object)this, new System.Action<System.String>((System.String __value) => {
     
    ControlValueString = __value;
                        })
                        , ControlValueString))));
__builder2.AddComponentParameter(58, "ValueExpression", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Linq.Expressions.Expression<System.Func<System.String>>>(() => ControlValueString));
__builder2.AddComponentReferenceCapture(59, (System.Object __value) => {
BaseControl = (TelerikComboBox<LookupComboItemModel, string>)__value;
}
);
__builder2.CloseComponent();
}
));
__builder.CloseComponent();
__builder.CloseElement();
__builder.AddMarkupContent(60, "\r\n    \r\n    ");
__builder.OpenElement(61, "div");
// The inverse of the combo's visibility: this box is hidden while the card is in update mode.
__builder.AddAttribute(62, "style", ControlStyle + GetControlVisibility(true));
__builder.AddAttribute(63, "class", StyleId + " hoverable sm-textbox-frame" + SearchMatchClass);
__builder.AddAttribute(64, "data-parent-id", ControlModel.Control.ColumnName);
// Double-click is routed to the control value's own handler; with no ControlValue it completes
// without doing anything.
__builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(65, "ondblclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, new System.Func<System.Threading.Tasks.Task>(DoubleClick)));
__builder.OpenComponent<TelerikTextBox>(66);
__builder.AddComponentParameter(67, "TabIndex", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Nullable<System.Int32>>(TabIndex));
__builder.AddComponentParameter(68, "Size", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>("sm"));
__builder.AddComponentParameter(69, "Class", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(GetClass()));
__builder.AddComponentParameter(70, "ReadOnly", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(!IsInUpdateMode));
__builder.AddComponentParameter(71, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(ControlValueString));
__builder.AddComponentParameter(72, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.String>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.String>((object)this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback<System.String>((object)this, new System.Action<System.String>((System.String __value) => {
     
    ControlValueString = __value;
                })
                , ControlValueString))));
__builder.AddComponentParameter(73, "ValueExpression", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Linq.Expressions.Expression<System.Func<System.String>>>(() => ControlValueString));
__builder.AddComponentReferenceCapture(74, (System.Object __value) => {
BaseTextControl = (TelerikTextBox)__value;
}
);
__builder.CloseComponent();
__builder.CloseElement();
// The hover component needs the column name as its parent id, matching the data-parent-id set on
// both wrappers, so it is skipped when there is none.
if (!string.IsNullOrEmpty(ControlModel.Control.ColumnName))
{
__builder.OpenComponent<SmControls.HoverComponent>(75);
__builder.AddComponentParameter(76, "ParentId", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(ControlModel.Control.ColumnName));
__builder.AddComponentParameter(77, "Target1X", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Int32>(ControlModel.Control.Left));
__builder.AddComponentParameter(78, "Target1Y", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Int32>(ControlModel.Control.Top));
__builder.AddComponentParameter(79, "ColumnDropped", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<SmControls.ColumnDroppedEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<SmControls.ColumnDroppedEventArgs>((object)this, new System.Func<SmControls.ColumnDroppedEventArgs, System.Threading.Tasks.Task>(ColumnDroppedAsync))));
__builder.AddComponentParameter(80, "ControlModel", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<ProfileCardControlModel>(ControlModel));
__builder.CloseComponent();
}
__builder.CloseElement();
        }
        /// <summary>
        /// On the first render only, imports the JS module, attaches the focus listener to the
        /// wrapper and keeps the returned listener handle. The module reference itself is disposed
        /// in the finally block, whether or not attaching ran.
        /// </summary>
        protected override async Task OnAfterRenderSafeAsync(bool firstRender)
        {
            await base.OnAfterRenderSafeAsync(firstRender);

            if (firstRender && !_disposed)
            {
                var module = await JsRuntime.InvokeAsync<IJSObjectReference>(
                    "import", "./_content/PririDex.SharedComponents/smLookupCombo.js");
                try
                {
                    // Disposal may have happened during the import await; attaching then would
                    // leave a listener and callback that nothing releases.
                    if (!_disposed)
                    {
                        _focusCallback = DotNetObjectReference.Create(this);
                        _focusListener = await module.InvokeAsync<IJSObjectReference>("attach", _comboWrapper, _focusCallback);
                    }
                    else
                    {
                        return;
                    }
                }
                finally
                {
                    await module.DisposeAsync();
                }

                // If disposal happened during the attach await, the listener just created is
                // released here, because the dispose path may already have run with _focusListener
                // still null.
                if (_disposed)
                {
                    await ReleaseFocusListenerAsync();
                }
            }
        }

        // Called from JS when the combo gains focus; runs the enter script unless focus came via an arrow key.
        [JSInvokable]
        public async Task OnFieldEnter(bool viaArrow)
        {
            // An arrow-key focus change does not run the enter script, and nothing runs once the
            // control is disposed.
            if (viaArrow || _disposed)
            {
                return;
            }

            await OnEnter();
        }

        /// <summary>
        /// Telerik read handler that fills the dropdown. The enter script runs only when a script
        /// exists, the card is in update mode, a data model exists, this read follows a dropdown
        /// open, and IsOnline is not false (null counts as online). Otherwise the current Items are
        /// filtered straight away.
        /// </summary>
        private async Task OnComboBoxRead(ComboBoxReadEventArgs args) {
            // The control's own OnEnter script wins. Only without it is the GenericEnter name
            // used, prefixed with "Generik:".
            string code = string.Empty;

            if (!string.IsNullOrEmpty(ControlModel.Control.OnEnter))
                code = ControlModel.Control.OnEnter;
            else if (!string.IsNullOrEmpty(ControlModel.Control.GenericEnter))
                code = $"Generik:{ControlModel.Control.GenericEnter}";

            if (!string.IsNullOrEmpty(code) && IsInUpdateMode && ControlModel.ProfileCardPage?.ProfileCard?.ObjDataModel != null && _isRebinding)
            {
                if (StateProvider.IsOnline != false)
                {
                    // Cleared before the script runs, so further reads while this script works do
                    // not start it again.
                    _isRebinding = false;
                    var bo = ControlModel.ProfileCardPage.ProfileCard.ObjDataModel.GetBasicObject();
                    if (bo != null)
                    {
                        _requestedLookupItems = true;
                        _lookupObject = bo;

                        // UpdateLookupItems is passed as Sender, so the script can hand back a
                        // LookupControl whose items replace Items. The vars tell the script it
                        // runs as a lookup's enter action in update mode.
                        await StateProvider.ExecuteCommandAsync(bo,
                            new ExecuteScriptArgs
                            {
                                Command = code,
                                Sender = (Func<LookupControl, Task>)UpdateLookupItems,
                                Vars = new Dictionary<string, object?>
                                {
                                    {"SENDER", "LOOKUP"},
                                    {"ACTION", "ONENTER"},
                                    {"MODE", "UPDATE"},
                                },
                                Origin = ControlModel.ProfileCardPage,
                            });

                        // The read waits, polling every 100 ms, until the script has delivered
                        // items, no script of this page runs any more, or the control is disposed.
                        // The command may return before the page's script ends, and a script that
                        // has ended without delivering items delivers none later. Only then are
                        // the current Items filtered below.
                        while (_requestedLookupItems && !_disposed && ControlModel.ProfileCardPage.ScriptActivity.IsRunning)
                        {
                            await Task.Delay(100);
                            await Task.Yield();
                        }
                    }
                }
            }
            
            // Applies the grid request (filter text, paging) to Items in memory. For example,
            // typing "Ber" over three items narrows Data to the matches, and Total is the count
            // after filtering.
            var dataSourceResult = await Items.ToDataSourceResultAsync(args.Request);
            args.Data = dataSourceResult.Data;
            args.Total = dataSourceResult.Total;
        }
        /// <summary>
        /// Joins the scoped class, an alignment class and the read-only class with spaces. For
        /// example, TextAlign Center and ReadOnlyText " true" give "&lt;StyleId&gt;
        /// centered-textbox readonly-lookup"; left alignment and "False" leave two trailing spaces.
        /// </summary>
        private string GetClass() {
            return StyleId + " " + 
                   (ControlModel.Control.TextAlign == (int)TextAlign.Center ? "centered-textbox" : ControlModel.Control.TextAlign == (int)TextAlign.Right ? "right-textbox" : "") + " " + 
                   (ControlModel.Control.ReadOnlyText.Trim().ToUpper().StartsWith("T") ? "readonly-lookup" : "");
        }
        /// <summary>
        /// For isTextBox true, hides the element in update mode; for false, hides it outside update
        /// mode. An empty string leaves the element shown.
        /// </summary>
        private string GetControlVisibility(bool isTextBox) {
            string style = string.Empty;

            if (isTextBox) {
                if (IsInUpdateMode)
                    style = " display: none;";
            } else {
                if (!IsInUpdateMode)
                    style = " display: none;";
            }

            return style;
        }
        private async Task DoubleClick()
        {
            await (ControlValue?.OnDoubleClick() ?? Task.CompletedTask);
        }
        /// <summary>
        /// Runs on the combo's OnOpen. Outside update mode or without a control model it does
        /// nothing, so a read-only card never triggers the enter script.
        /// </summary>
        private async Task HandleMouseEnter(ComboBoxOpenEventArgs args) {
            if (!IsInUpdateMode)
                return;

            if (ControlModel?.Control is null)
                return;
            
            if (BaseControl is not null) {
                _isRebinding = true;
                // Rebind makes the combo raise OnRead again, which now sees _isRebinding and runs
                // the enter script.
                BaseControl.Rebind();
            }
        }
        /// <summary>
        /// Script callback: rebuilds Items from the lookup control's item descriptions, keeping
        /// their order. Clearing _requestedLookupItems ends the wait loop in OnComboBoxRead, which
        /// then filters the new list.
        /// </summary>
        private Task UpdateLookupItems(LookupControl lkpControl)
        {
            Items.Clear();

            foreach (var item in lkpControl.Items)
            {
                Items.Add(new LookupComboItemModel()
                {
                    DisplayText = item.Description
                });
            }

            _requestedLookupItems = false;
            
            return Task.CompletedTask;
        }

        // Ends the lookup wait in OnComboBoxRead once disposed and detaches the lookup callback.
        private void ReleaseLookupRequest()
        {
            // Marks the control disposed here, so both dispose paths set the flag even though
            // IDisposable.Dispose never reaches ReleaseFocusListenerAsync.
            _disposed = true;
            _requestedLookupItems = false;

            _lookupObject?.ClearSender((Func<LookupControl, Task>)UpdateLookupItems);
            _lookupObject = null;
        }

        // Detaches the JS focus handler and releases the .NET callback reference.
        private async Task ReleaseFocusListenerAsync()
        {
            // The field is cleared before any await, so a second call from the after-render path
            // or the other dispose path finds nothing left to dispose.
            var listener = _focusListener;
            _focusListener = null;

            // Asks the JS side to detach, then disposes the handle. Any exception is swallowed,
            // and the .NET callback reference is disposed in every case.
            try
            {
                if (listener is not null)
                {
                    await listener.InvokeVoidAsync("dispose");
                    await listener.DisposeAsync();
                }
            }
            catch (Exception)
            {
                // Circuit already gone; the JS side is released with the circuit.
            }
            finally
            {
                _focusCallback?.Dispose();
                _focusCallback = null;
            }
        }

        // Forward column drag-end events to the page-level handler (if any).
        private async Task ColumnDroppedAsync(SmControls.ColumnDroppedEventArgs args)
        {
            // Without a bound ColumnDropped handler the event is dropped.
            if (ColumnDropped.HasDelegate)
            {
                await ColumnDropped.InvokeAsync(args);
            }
        }

        /// <summary>
        /// Subscribes to UpdateUi before loading, so style changes raised during the awaited lookup
        /// load are not missed. The load needs a class manager and a non-blank lookup name.
        /// </summary>
        protected override async Task OnInitializedSafeAsync() {
            UpdateUi += UpdateUiHandler;

            // With a class manager, load the lookup named by the control's NumberFormat once.
            if (ClassManager is not null && ControlModel?.Control is not null && !string.IsNullOrWhiteSpace(ControlModel.Control.NumberFormat))
            {
                // LookupItems sets Items itself when it finds data, so the assignment below is
                // only a second route for the same list.
                var remoteItems = await LookupItems(string.Empty, ControlModel.Control.NumberFormat);
                if (remoteItems is not null)
                {
                    Items = remoteItems;
                }
            }
        }
        /// <summary>
        /// Loads the lookup named by name into Items. Without StateManagement it stops at once.
        /// Offline, local storage is tried first under "Lookup$" + name, e.g. "Lookup$Countries"
        /// for "Countries"; a hit sets Items and ends the call. Online, or on a miss, the server is
        /// asked.
        /// </summary>
        private async Task<List<LookupComboItemModel>?> LookupItems(string token, string name) {
            if (StateManagement is null)
                return null;
            
            List<LookupComboItemModel>? result = null;
            if (StateManagement.IsOnline == false)
            {
                var items = await StateManagement.GetLocalStorage()
                    .GetItemAsync<List<LookupComboItemModel>>($"Lookup${name}");
                if (items is not null)
                {
                    Items = items;
                    return items;
                }
            }

            // The lookup name and the session token are URL-encoded, so names with spaces or
            // ampersands stay one query value.
            var url = StateManagement.GetHttpClient().BaseAddress
                      + $"OpenLookup/GetLookupByName?lookupName={HttpUtility.UrlEncode(name)}&token=" +
                      $"{HttpUtility.UrlEncode(StateProvider.GetTokenId())}";

            SeltavanObjects? data = null;

            // The telemetry span is tagged with the HTTP status and finished on both success and
            // failure. Exceptions are recorded and not rethrown, so a failed load leaves Items
            // unchanged.
            var lookupSpan = ProfileCardTelemetry.StartChild("profilecard.lookup_load", "lookup " + name);
            try
            {
                var response = await PririDex.Common.LookupRequestGate.GetAsync(StateManagement.GetHttpClient(), url);
                ProfileCardTelemetry.Tag(lookupSpan, "http.status_code", ((int)response.StatusCode).ToString());
                if (response.IsSuccessStatusCode)
                {
                    data = await response.Content.ReadFromJsonAsync<SeltavanObjects>();
                }
                ProfileCardTelemetry.Finish(lookupSpan);
            }
            catch (Exception ex)
            {
                ProfileCardTelemetry.Finish(lookupSpan, ex);
                ProfileCardTelemetry.Capture(ex, nameof(SmLookupCombo) + "." + nameof(LookupItems));
            }

            // Items is replaced only for a non-empty result and when a class manager exists; an
            // empty result keeps the previous list.
            if (data is not null && data.Objects.Any() && ClassManager is not null) {
                var dataTable = await DataConverter.ConvertToDataTable(data, ClassManager);
                Items = DataConverter.ConvertToLookupItems(dataTable, ClassManager);
            }

            return result;
        }
        /// <summary>
        /// Applies the control's Height and Font to the style fields and requests a render. Font
        /// must split on commas into exactly four parts: family, point size, a Win32 colour
        /// integer, and flag letters.
        /// </summary>
        private void Update() {
            Height = $"{ControlModel?.Control?.Height}px";

            var sFont = ControlModel?.Control?.Font.Split(",");
            if (sFont != null && sFont.Length == 4) {
                FontFamily = sFont[0].Trim();
                FontSize = $"{sFont[1].Trim()}pt";
                // ColorTranslator.FromWin32 reads the integer as 0x00BBGGRR, so 255 gives red and
                // 16711680 gives blue.
                Color = PcHelpFunctions.HexConverter(System.Drawing.ColorTranslator.FromWin32(Convert.ToInt32(sFont[2])));

                sFont[3] = sFont[3].Trim();
                // The flags are read by position, and any letter other than 'F' means on: index 0
                // bold, 1 italic, 2 line-through, 3 underline. For example, "Tahoma, 10, 255,
                // TFFT" gives bold, normal style, underline. With fewer than four letters, the
                // weight, style and decoration keep their previous values.
                if (sFont[3].Length >= 4) {
                    FontWeight = sFont[3][0] == 'F' ? "normal" : "bold";
                    FontStyle = sFont[3][1] == 'F' ? "normal" : "italic";

                    if (sFont[3][3] != 'F' && sFont[3][2] != 'F') {
                        TextDecorationLine = "underline line-through";
                    } else if (sFont[3][3] != 'F') {
                        TextDecorationLine = "underline";
                    } else if (sFont[3][2] != 'F') {
                        TextDecorationLine = "line-through";
                    } else {
                        TextDecorationLine = "normal";
                    }
                }
            }

            StateHasChanged();
        }
        /// <summary>
        /// Re-derives the styles whenever parameters change, so a new ControlModel takes effect on
        /// the next render.
        /// </summary>
        protected override Task OnParametersSetSafeAsync() {
            if (ControlModel?.Control != null)
                Update();

            return Task.CompletedTask;
        }

        /// <summary>
        /// The synchronous path cannot await the JS listener's removal, so it only disposes the
        /// .NET callback.
        /// </summary>
        void IDisposable.Dispose()
        {
            UpdateUi -= UpdateUiHandler;
            ReleaseLookupRequest();
            _focusCallback?.Dispose();
        }

        /// <summary>
        /// The async path releases the lookup wait and the JS listener, then drops the card
        /// reference and Items before the base class cleans up.
        /// </summary>
        protected override async ValueTask DisposeAsyncCore(bool disposing)
        {
            UpdateUi -= UpdateUiHandler;
            ReleaseLookupRequest();
            await ReleaseFocusListenerAsync();

            ProfileCard = null;
            Items.Clear();
            await base.DisposeAsyncCore(disposing);
        }

        /// <summary>
        /// UpdateUi may be raised off the renderer's context; InvokeAsync runs Update there, where
        /// StateHasChanged is allowed.
        /// </summary>
        private async Task UpdateUiHandler(object? sender, PcControl e)
            => await InvokeAsync(Update);

        /// <summary>
        /// Runs the field's exit script when focus leaves the wrapper in update mode. The control's
        /// own OnExit wins; otherwise the GenericExit name is used with the "Generik:" prefix. The
        /// script runs against the card's basic object when one exists, or without an object.
        /// </summary>
        private async Task OnExit(FocusEventArgs e)
        {
            if (!IsInUpdateMode)
                return;
            
            if (string.IsNullOrEmpty(ControlModel.Control.OnExit) && string.IsNullOrEmpty(ControlModel.Control.GenericExit))
                return;

            string code = string.Empty;

            if (!string.IsNullOrEmpty(ControlModel.Control.OnExit))
                code = ControlModel.Control.OnExit;
            else if (!string.IsNullOrEmpty(ControlModel.Control.GenericExit))
                code = $"Generik:{ControlModel.Control.GenericExit}";

            BasicObject? bo = null;
            if (ControlModel.ProfileCardPage?.ProfileCard.ObjDataModel is not null)
            { 
                bo = ControlModel.ProfileCardPage.ProfileCard.ObjDataModel.GetBasicObject();
            } 
            
            if(bo is not null)
                await StateProvider.ExecuteCommandAsync(bo, new ExecuteScriptArgs {Command = code, Origin = ControlModel.ProfileCardPage});
            else
                await StateProvider.ExecuteCommandAsync(new ExecuteScriptArgs {Command = code, Origin = ControlModel.ProfileCardPage});
        }
        /// <summary>
        /// Reached from the JS focus callback. It mirrors OnExit with the enter scripts, without
        /// the lookup vars and Sender callback that OnComboBoxRead passes.
        /// </summary>
        private async Task OnEnter()
        {
            if (!IsInUpdateMode)
                return;

            if (string.IsNullOrEmpty(ControlModel.Control.OnEnter) && string.IsNullOrEmpty(ControlModel.Control.GenericEnter))
                return;

            string code = string.Empty;

            if (!string.IsNullOrEmpty(ControlModel.Control.OnEnter))
                code = ControlModel.Control.OnEnter;
            else if (!string.IsNullOrEmpty(ControlModel.Control.GenericEnter))
                code = $"Generik:{ControlModel.Control.GenericEnter}";

            BasicObject? bo = null;
            if (ControlModel.ProfileCardPage?.ProfileCard.ObjDataModel is not null)
            {
                bo = ControlModel.ProfileCardPage.ProfileCard.ObjDataModel.GetBasicObject();
            }

            if (bo is not null)
                await StateProvider.ExecuteCommandAsync(bo, new ExecuteScriptArgs { Command = code, Origin = ControlModel.ProfileCardPage });
            else
                await StateProvider.ExecuteCommandAsync(new ExecuteScriptArgs { Command = code, Origin = ControlModel.ProfileCardPage });
        }

        [Inject]
        private Common.Icons.IImageCacheService? ImageCacheService { get; set; }
        [Inject]
        private Infrastructure.Service.IHelperService? HelperService { get; set; }
        [Inject]
        private Infrastructure.Service.ICameraService? CameraService { get; set; }

        [Inject]
        private Loading.SplashScreenHandler? Splash { get; set; }
        [Inject]
        private Common.Logging.MemoryLogger Logger { get; set; } = default!;
        /// <summary>
        /// Passed to GetReadableTextColor when the scoped style block picks the combo's text
        /// colour.
        /// </summary>
        [Inject] private Common.DisplaySettings.ThemeFactory ThemesFactory { get; set; } = default!;
        [Inject]
        private Application.MandantSelectionWindowsHandler? MandantSelectionWindowsHandling { get; set; }
        [Inject]
        private DisplaySettings.OptionsWindowHandler? OptionsWindowHandling { get; set; }
        [Inject]
        private Services.ClipboardService? ClipboardService { get; set; }
        [Inject]
        private Common.Objects.Seltavan.BasicObjectManager? Bom { get; set; }
        [Inject]
        private Common.Infrastructure.ISeltavanClientClient? SeltavanClient { get; set; }

        [Inject]
        private IJSRuntime Js { get; set; } = null!;
    }
}
