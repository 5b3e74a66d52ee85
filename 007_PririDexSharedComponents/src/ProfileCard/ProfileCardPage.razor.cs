/*
 * Renders one page of a profile card from a ProfileCardPageModel: a style element that adjusts
 * theme field metrics, then a scrollable gradient panel with the page's background controls
 * followed by its value controls, each mapped by control type to a field component. It re-renders
 * when the bound model raises PropertyChanged for required state or controls, and when the options
 * window closes. After rendering, it gathers every control marked to run its generic on display
 * into one request, registers a client callback for the answers and writes the returned view
 * counts back into the controls. Column drops, button clicks and double clicks are passed to the
 * parent's callbacks or to the card's data model. DisposeAsync undoes the subscriptions and the
 * callback registration, and a disposed flag stops later handlers and renders.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PririDex.Common.DisplaySettings;
using PririDex.Infrastructure.Service;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Identity;
using PririDex.Common.Icons;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Services;
using PririDex.SharedComponents.ProfileCard.Model;
using PririDex.SharedComponents.ProfileCard.PcControls;
using PririDex.SharedComponents.Loading;
using PririDex.Common.Helpers;
using PririDex.Common.Objects.ProfileCard;
using Telerik.Blazor.Components;
using PririDex.SharedComponents.Controls;

namespace PririDex.SharedComponents.ProfileCard;

public partial class ProfileCardPage : ComponentBase, IAsyncDisposable
{
    #region Variable

    /// <summary>
    /// Start and end colours of the vertical gradient painted behind the page; the same two colours
    /// are also handed to every frame control so frames match the page background.
    /// </summary>
    [Parameter]
    public string BackgroundGradientFrom { get; set; } = "#DEE9F5";
    [Parameter]
    public string BackgroundGradientTo { get; set; } = "#EFF6FD";

    /// <summary>
    /// Supplies the options that may override the full-text match CSS and the control frame CSS
    /// written into the style element.
    /// </summary>
    [Inject]
    private IAccountManagement StateProvider { get; set; }

    /// <summary>
    /// Starts at DateTime.MinValue so the first render after the requests exist is always more than
    /// five minutes later, which makes the first pass send the view-count request at once.
    /// </summary>
    private DateTime _lastRender = DateTime.MinValue;

    /// <summary>
    /// Tags this instance in the debug log lines written while the page is drawn.
    /// </summary>
    private readonly string _id;

    #endregion

    #region Injection

    [Inject]
    private IImageCacheService ImageCacheService { get; set; }
    [Inject]
    private IHelperService HelperService { get; set; }
    [Inject]
    private ICameraService CameraService { get; set; }
    [Inject]
    private SplashScreenHandler Splash { get; set; }
    [Inject]
    private MemoryLogger Logger { get; set; }
    [Inject]
    private ThemeFactory ThemesFactory { get; set; }
    /// <summary>
    /// Its OnChange event is subscribed in OnInitialized and removed in DisposeAsync.
    /// </summary>
    [Inject]
    private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; }
    [Inject]
    private OptionsWindowHandler OptionsWindowHandling { get; set; }
    [Inject]
    private ClipboardService ClipboardService { get; set; }
    [Inject]
    private BasicObjectManager Bom { get; set; }

    /// <summary>
    /// Used to register and remove the view-count callback and to send the request that asks the
    /// client for counts.
    /// </summary>
    [Inject]
    private ISeltavanClientClient SeltavanClient { get; set; }

    [Inject]
    private IJSRuntime Js { get; set; }

    #endregion

    #region Constructor

    /// <summary>
    /// Takes the log id at construction so it is set before any render can write a log line.
    /// </summary>
    public ProfileCardPage()
    {
        _id = IdUtility.GetNextId();
    }

    #endregion

    /// <summary>
    /// Subscribes to the options window so the page redraws once the window is closed; DisposeAsync
    /// removes this handler again.
    /// </summary>
    protected override void OnInitialized()
    {
        OptionsWindowHandling.OnChange += OptionsWindowOnChange;
        base.OnInitialized();
    }

    #region CSS

    /// <summary>
    /// Draws the style element first on every render, even without a model, and draws the page
    /// panel only while a model is bound and the component is not disposed.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // The CSS raises its selectors so they win over the theme's own input and picker padding
        // rules, letting each field fit the fixed-height wrapper it is placed in.
        __builder.OpenElement(0, "style");
        __builder.AddAttribute(1, "class", "sm-profilecard-match-style");
        __builder.AddMarkupContent(2, @"
    /* Dense field metrics (WD-10). Every field of a card sits in a wrapper of a fixed height (24px) and takes its font
       and width 1:1 from the view definition (10pt Tahoma), so there is no slack for the theme's own font size or
       padding: the Material theme gives .k-input / .k-picker a 16px font and 5px/16px inner padding, and even the
       Default theme's 2px/8px clipped long values. The Kendo 14.5 themes set the inner padding with
       "".k-input.k-input-sm .k-input-inner"" / "".k-picker.k-picker-sm .k-input-inner"" (0,3,0), which outranked the
       former "".k-textbox .k-input-inner"" (0,2,0) rules of this card. All rules here are lifted to (0,4,0) for every
       size and theme; they skip the icon lookups, whose own rule in SmLookup keeps the room for the icon. */
    .sm-profilecard-page :is(.k-input, .k-picker):is(.k-input, .k-picker) {
    font-size: inherit;
    line-height: inherit;
    }

    /* Other field kinds (date, numeric, ...) keep the Default theme's small-size metrics on every theme. */
    .sm-profilecard-page :is(.k-input, .k-picker) .k-input-inner:not(.tb-icon-container *) {
    padding-block: var(--kendo-spacing-0\.5, 2px);
    padding-inline: var(--kendo-spacing-2, 8px);
    }

    /* Legacy text box metrics: 2px left, no right padding, 1px/3px top/bottom. Same (0,4,0) as above; later wins. */
    .sm-profilecard-page .k-textbox .k-input-inner:not(.tb-icon-container *) {
    padding: 1px 0 3px 2px;
    }

    /* Legacy combo box metrics: 2px left and top, no right or bottom padding. */
    .sm-profilecard-page .k-combobox .k-input-inner:not(.tb-icon-container *) {
    padding: 2px 0 0 2px;
    }

    .sm-label {
    border: 1px solid gray;
    position: absolute;
    padding: 20px;
    margin: 10px 0;
    border-radius: 2px; /* Adds rounded corners */
    box-shadow: 0 0 10px rgba(0,0,0,0.1); /* Optional: Adds a subtle shadow for depth */
    }

    ");
        // If no options object exists or it returns null, a built-in amber outline is used to mark
        // full-text matches.
        __builder.AddContent(3, StateProvider.GetOptions()?.GetFulltextMatchCss() ?? ".sm-profilecard-page .sm-fulltext-match { outline: 2px solid #FFB300; outline-offset: 1px; border-radius: 2px; }");
        __builder.AddMarkupContent(4, @"

    /* .sm-profilecard-page .sm-textbox-frame */
    ");
        // Appends the control frame CSS from the options; with no options nothing is added and the
        // element holds only the rules above.
        __builder.AddContent(5, StateProvider.GetOptions()?.GetProfileCardControlFrame());
        __builder.CloseElement();
        // The panel is left out once disposal has begun, so a late render does not touch a model
        // that DisposeAsync has already cleared.
        if (CardPage is not null && !_disposed && !_disposing)
        {
            __builder.OpenElement(6, "div");
            __builder.AddAttribute(7, "class", "sm-profilecard-page");
            // The gradient is built from the two colour parameters, e.g. "#DEE9F5" to "#EFF6FD" by
            // default, and overflow: auto lets a card larger than its host scroll.
            __builder.AddAttribute(8, "style", "position: relative; max-width: 100%; height: 100%; overflow: auto; background-image: linear-gradient(180deg, " + BackgroundGradientFrom + ", " + BackgroundGradientTo + ");");
            // A double click anywhere on the panel goes to DoubleClick, which passes it to the
            // card's data model.
            __builder.AddAttribute<MouseEventArgs>(9, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<MouseEventArgs, Task>(DoubleClick)));
            // Enter and exit log lines bracket the drawing of the controls so the time spent on
            // one page can be read from the debug log.
            LogControlValueString(@"Start zeichne Tabpage", true);
            { // Scope to avoid local variable collision in Razor compiler
                // Background controls are drawn before value controls, so when z-indexes are equal
                // the value fields come later in the markup and appear above the background.
                foreach (ProfileCardControlModel line in CardPage.BackgroundControls)
                {
                    // Only the listed control types produce output; a background entry of any
                    // other type is skipped without a component.
                    switch ((Common.Objects.ProfileCard.Enum.ControlType)line.Control.Type)
                    {
                    // Hintergrund Linie + Label
                    case Common.Objects.ProfileCard.Enum.ControlType.Other:
                    // Both Other and Label entries are drawn as SmLabel.
                    case Common.Objects.ProfileCard.Enum.ControlType.Label:
                        __builder.OpenComponent<PririDex.SharedComponents.ProfileCard.PcControls.SmLabel>(10);
                        __builder.AddComponentParameter(11, "ZIndex", line.Control.ZPos);
                        __builder.AddComponentParameter(12, "ControlModel", (PririDex.SharedComponents.ProfileCard.Model.ProfileCardControlModel)(line));
                        __builder.CloseComponent();
                        break;
                    // Hintergrund Frame
                    case Common.Objects.ProfileCard.Enum.ControlType.Frame:
                        __builder.OpenComponent<PririDex.SharedComponents.ProfileCard.PcControls.SmFrame>(13);
                        __builder.AddComponentParameter(14, "ZIndex", line.Control.ZPos);
                        __builder.AddComponentParameter(15, "ControlModel", (PririDex.SharedComponents.ProfileCard.Model.ProfileCardControlModel)(line));
                        // The frame gets the page's own gradient so the area it covers looks like
                        // the page behind it rather than blank.
                        __builder.AddComponentParameter(16, "Style", (string)("background-image: linear-gradient(180deg, " + BackgroundGradientFrom + ", " + BackgroundGradientTo + "); "));
                        __builder.CloseComponent();
                        break;
                    }
                }
            }

            { // Scope to avoid local variable collision in Razor compiler
                // Each value control receives its model line and, for most types, its value model,
                // tab order and z-index from the control definition; types not listed below are
                // not drawn.
                foreach (ProfileCardControlModel line in CardPage.ValueControls)
                {
                    switch ((Common.Objects.ProfileCard.Enum.ControlType)line.Control.Type)
                    {
                    case Common.Objects.ProfileCard.Enum.ControlType.TextBox:
                        __builder.OpenComponent<PririDex.SharedComponents.ProfileCard.PcControls.SmTextBox>(17);
                        __builder.AddComponentParameter(18, "ControlModel", (PririDex.SharedComponents.ProfileCard.Model.ProfileCardControlModel)(line));
                        __builder.AddComponentParameter(19, "TabIndex", (int?)(line.Control.TabOrder));
                        __builder.AddComponentParameter(20, "ControlValue", (PririDex.SharedComponents.ProfileCard.Model.ControlValueModel)(line.ControlValue));
                        __builder.AddComponentParameter(21, "ZIndex", (int)(line.Control.ZPos));
                        // Every value field that accepts a column drop routes it to
                        // ColumnDroppedAsync, which fills in the class id before raising the
                        // parent's ColumnDropped.
                        __builder.AddComponentParameter(22, "ColumnDropped", (Microsoft.AspNetCore.Components.EventCallback<PririDex.SharedComponents.Controls.ColumnDroppedEventArgs>)(EventCallback.Factory.Create<ColumnDroppedEventArgs>(this, new Func<ColumnDroppedEventArgs, Task>(ColumnDroppedAsync))));
                        __builder.CloseComponent();
                        break;
                    case Common.Objects.ProfileCard.Enum.ControlType.Combobox:
                        __builder.OpenComponent<PririDex.SharedComponents.ProfileCard.PcControls.SmLookup>(23);
                        // Lookup controls read the state management and class manager from the
                        // card that owns this page, not from this component's injected services.
                        __builder.AddComponentParameter(24, "StateManagement", (PririDex.Common.Identity.IAccountManagement)(CardPage.ProfileCard.StateManagement));
                        __builder.AddComponentParameter(25, "ZIndex", (int)(line.Control.ZPos));
                        __builder.AddComponentParameter(26, "ControlModel", (PririDex.SharedComponents.ProfileCard.Model.ProfileCardControlModel)(line));
                        __builder.AddComponentParameter(27, "TabIndex", (int?)(line.Control.TabOrder));
                        __builder.AddComponentParameter(28, "ControlValue", (PririDex.SharedComponents.ProfileCard.Model.ControlValueModel)(line.ControlValue));
                        __builder.AddComponentParameter(29, "ClassManager", (PririDex.Common.Objects.Seltavan.ClassManager)(CardPage.ProfileCard.ClassManager));
                        __builder.AddComponentParameter(30, "ColumnDropped", (Microsoft.AspNetCore.Components.EventCallback<PririDex.SharedComponents.Controls.ColumnDroppedEventArgs>)(EventCallback.Factory.Create<ColumnDroppedEventArgs>(this, new Func<ColumnDroppedEventArgs, Task>(ColumnDroppedAsync))));
                        __builder.CloseComponent();
                        break;
                    case Common.Objects.ProfileCard.Enum.ControlType.LookupImage:
                        __builder.OpenComponent<PririDex.SharedComponents.ProfileCard.PcControls.SmLookupImage>(31);
                        __builder.AddComponentParameter(32, "StateManagement", (PririDex.Common.Identity.IAccountManagement)(CardPage.ProfileCard.StateManagement));
                        __builder.AddComponentParameter(33, "ZIndex", (int)(line.Control.ZPos));
                        __builder.AddComponentParameter(34, "ControlModel", (PririDex.SharedComponents.ProfileCard.Model.ProfileCardControlModel)(line));
                        __builder.AddComponentParameter(35, "ControlValue", (PririDex.SharedComponents.ProfileCard.Model.ControlValueModel)(line.ControlValue));
                        __builder.AddComponentParameter(36, "ClassManager", (PririDex.Common.Objects.Seltavan.ClassManager)(CardPage.ProfileCard.ClassManager));
                        __builder.AddComponentParameter(37, "ColumnDropped", (Microsoft.AspNetCore.Components.EventCallback<PririDex.SharedComponents.Controls.ColumnDroppedEventArgs>)(EventCallback.Factory.Create<ColumnDroppedEventArgs>(this, new Func<ColumnDroppedEventArgs, Task>(ColumnDroppedAsync))));
                        __builder.CloseComponent();
                        break;
                    case Common.Objects.ProfileCard.Enum.ControlType.Button:
                        __builder.OpenComponent<PririDex.SharedComponents.ProfileCard.PcControls.SmButton>(38);
                        __builder.AddComponentParameter(39, "StateManagement", (PririDex.Common.Identity.IAccountManagement)(CardPage.ProfileCard.StateManagement));
                        // Buttons get the tab strip reference and the token of the card's state
                        // management in addition to their model.
                        __builder.AddComponentParameter(40, "TabRef", (Telerik.Blazor.Components.TelerikTabStrip)(TabRef));
                        __builder.AddComponentParameter(41, "TabIndex", (int?)(line.Control.TabOrder));
                        __builder.AddComponentParameter(42, "ZIndex", (int)(line.Control.ZPos));
                        __builder.AddComponentParameter(43, "Token", (string)(CardPage.ProfileCard.StateManagement.GetTokenId()));
                        __builder.AddComponentParameter(44, "ControlModel", (PririDex.SharedComponents.ProfileCard.Model.ProfileCardControlModel)(line));
                        // Button clicks go to SmButtonClicked, which forwards them to this page's
                        // ButtonClicked parameter.
                        __builder.AddComponentParameter(45, "ButtonClicked", (Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>)(EventCallback.Factory.Create<MouseEventArgs>(this, new Func<MouseEventArgs, Task>(SmButtonClicked))));
                        __builder.CloseComponent();
                        break;
                    case Common.Objects.ProfileCard.Enum.ControlType.Image:
                        __builder.OpenComponent<PririDex.SharedComponents.ProfileCard.PcControls.SmImage>(46);
                        __builder.AddComponentParameter(47, "ZIndex", (int)(line.Control.ZPos));
                        __builder.AddComponentParameter(48, "ControlModel", (PririDex.SharedComponents.ProfileCard.Model.ProfileCardControlModel)(line));
                        __builder.CloseComponent();
                        break;
                    case Common.Objects.ProfileCard.Enum.ControlType.Memo:
                        __builder.OpenComponent<PririDex.SharedComponents.ProfileCard.PcControls.SmMemoBox>(49);
                        __builder.AddComponentParameter(50, "ZIndex", (int)(line.Control.ZPos));
                        __builder.AddComponentParameter(51, "ControlModel", (PririDex.SharedComponents.ProfileCard.Model.ProfileCardControlModel)(line));
                        __builder.AddComponentParameter(52, "TabIndex", (int?)(line.Control.TabOrder));
                        __builder.AddComponentParameter(53, "ControlValue", (PririDex.SharedComponents.ProfileCard.Model.ControlValueModel)(line.ControlValue));
                        __builder.AddComponentParameter(54, "ColumnDropped", (Microsoft.AspNetCore.Components.EventCallback<PririDex.SharedComponents.Controls.ColumnDroppedEventArgs>)(EventCallback.Factory.Create<ColumnDroppedEventArgs>(this, new Func<ColumnDroppedEventArgs, Task>(ColumnDroppedAsync))));
                        __builder.CloseComponent();
                        break;
                    case Common.Objects.ProfileCard.Enum.ControlType.LookupCombo:
                        __builder.OpenComponent<PririDex.SharedComponents.ProfileCard.PcControls.SmRefToClass>(55);
                        __builder.AddComponentParameter(56, "TabIndex", (int?)(line.Control.TabOrder));
                        __builder.AddComponentParameter(57, "ZIndex", line.Control.ZPos);
                        __builder.AddComponentParameter(58, "ControlModel", (PririDex.SharedComponents.ProfileCard.Model.ProfileCardControlModel)(line));
                        // This control and the table data control receive the parent ProfileCard
                        // component itself instead of the state management and class manager.
                        __builder.AddComponentParameter(59, "ProfileCard", (PririDex.SharedComponents.ProfileCard.ProfileCard)(ProfileCardControl));
                        __builder.AddComponentParameter(60, "ControlValue", (PririDex.SharedComponents.ProfileCard.Model.ControlValueModel)(line.ControlValue));
                        __builder.AddComponentParameter(61, "ColumnDropped", (Microsoft.AspNetCore.Components.EventCallback<PririDex.SharedComponents.Controls.ColumnDroppedEventArgs>)(EventCallback.Factory.Create<ColumnDroppedEventArgs>(this, new Func<ColumnDroppedEventArgs, Task>(ColumnDroppedAsync))));
                        __builder.CloseComponent();
                        break;
                    case Common.Objects.ProfileCard.Enum.ControlType.Check:
                        __builder.OpenComponent<PririDex.SharedComponents.ProfileCard.PcControls.SmCheckBox>(62);
                        __builder.AddComponentParameter(63, "ControlModel", (PririDex.SharedComponents.ProfileCard.Model.ProfileCardControlModel)(line));
                        __builder.AddComponentParameter(64, "TabIndex", (int?)(line.Control.TabOrder));
                        __builder.AddComponentParameter(65, "ControlValue", (PririDex.SharedComponents.ProfileCard.Model.ControlValueModel)(line.ControlValue));
                        __builder.AddComponentParameter(66, "ColumnDropped", (Microsoft.AspNetCore.Components.EventCallback<PririDex.SharedComponents.Controls.ColumnDroppedEventArgs>)(EventCallback.Factory.Create<ColumnDroppedEventArgs>(this, new Func<ColumnDroppedEventArgs, Task>(ColumnDroppedAsync))));
                        __builder.CloseComponent();
                        break;
                    // Date, DateTime, Numeric and Currency values all share the SmDateTime
                    // component, which receives the same parameters for each of these types.
                    case Common.Objects.ProfileCard.Enum.ControlType.Date:
                    case Common.Objects.ProfileCard.Enum.ControlType.DateTime:
                    case Common.Objects.ProfileCard.Enum.ControlType.Numeric:
                    case Common.Objects.ProfileCard.Enum.ControlType.Currency:
                        __builder.OpenComponent<PririDex.SharedComponents.ProfileCard.PcControls.SmDateTime>(67);
                        __builder.AddComponentParameter(68, "ZIndex", (int)(line.Control.ZPos));
                        __builder.AddComponentParameter(69, "ControlModel", (PririDex.SharedComponents.ProfileCard.Model.ProfileCardControlModel)(line));
                        __builder.AddComponentParameter(70, "TabIndex", (int?)(line.Control.TabOrder));
                        __builder.AddComponentParameter(71, "ControlValue", (PririDex.SharedComponents.ProfileCard.Model.ControlValueModel)(line.ControlValue));
                        __builder.AddComponentParameter(72, "ColumnDropped", (Microsoft.AspNetCore.Components.EventCallback<PririDex.SharedComponents.Controls.ColumnDroppedEventArgs>)(EventCallback.Factory.Create<ColumnDroppedEventArgs>(this, new Func<ColumnDroppedEventArgs, Task>(ColumnDroppedAsync))));
                        __builder.CloseComponent();
                        break;
                    case Common.Objects.ProfileCard.Enum.ControlType.HyperLink:
                        __builder.OpenComponent<PririDex.SharedComponents.ProfileCard.PcControls.SmHyperLink>(73);
                        __builder.AddComponentParameter(74, "ControlModel", (PririDex.SharedComponents.ProfileCard.Model.ProfileCardControlModel)(line));
                        __builder.AddComponentParameter(75, "TabIndex", (int?)(line.Control.TabOrder));
                        __builder.AddComponentParameter(76, "ControlValue", (PririDex.SharedComponents.ProfileCard.Model.ControlValueModel)(line.ControlValue));
                        __builder.AddComponentParameter(77, "ZIndex", (int)(line.Control.ZPos));
                        __builder.AddComponentParameter(78, "ColumnDropped", (Microsoft.AspNetCore.Components.EventCallback<PririDex.SharedComponents.Controls.ColumnDroppedEventArgs>)(EventCallback.Factory.Create<ColumnDroppedEventArgs>(this, new Func<ColumnDroppedEventArgs, Task>(ColumnDroppedAsync))));
                        __builder.CloseComponent();
                        break;
                    case Common.Objects.ProfileCard.Enum.ControlType.LookupComboWithObject:
                        __builder.OpenComponent<PririDex.SharedComponents.ProfileCard.PcControls.SmLookupCombo>(79);
                        __builder.AddComponentParameter(80, "ZIndex", (int)(line.Control.ZPos));
                        __builder.AddComponentParameter(81, "ControlModel", (PririDex.SharedComponents.ProfileCard.Model.ProfileCardControlModel)(line));
                        __builder.AddComponentParameter(82, "TabIndex", (int?)(line.Control.TabOrder));
                        __builder.AddComponentParameter(83, "ControlValue", (PririDex.SharedComponents.ProfileCard.Model.ControlValueModel)(line.ControlValue));
                        __builder.AddComponentParameter(84, "StateManagement", (PririDex.Common.Identity.IAccountManagement)(CardPage.ProfileCard.StateManagement));
                        __builder.AddComponentParameter(85, "ClassManager", (PririDex.Common.Objects.Seltavan.ClassManager)(CardPage.ProfileCard.ClassManager));
                        __builder.AddComponentParameter(86, "ColumnDropped", (Microsoft.AspNetCore.Components.EventCallback<PririDex.SharedComponents.Controls.ColumnDroppedEventArgs>)(EventCallback.Factory.Create<ColumnDroppedEventArgs>(this, new Func<ColumnDroppedEventArgs, Task>(ColumnDroppedAsync))));
                        __builder.CloseComponent();
                        break;
                    case Common.Objects.ProfileCard.Enum.ControlType.RichTextMemo:
                        __builder.OpenComponent<PririDex.SharedComponents.ProfileCard.PcControls.SmRichTextMemo>(87);
                        __builder.AddComponentParameter(88, "ZIndex", (int)(line.Control.ZPos));
                        __builder.AddComponentParameter(89, "ControlModel", (PririDex.SharedComponents.ProfileCard.Model.ProfileCardControlModel)(line));
                        __builder.AddComponentParameter(90, "ControlValue", (PririDex.SharedComponents.ProfileCard.Model.ControlValueModel)(line.ControlValue));
                        __builder.AddComponentParameter(91, "ColumnDropped", (Microsoft.AspNetCore.Components.EventCallback<PririDex.SharedComponents.Controls.ColumnDroppedEventArgs>)(EventCallback.Factory.Create<ColumnDroppedEventArgs>(this, new Func<ColumnDroppedEventArgs, Task>(ColumnDroppedAsync))));
                        __builder.CloseComponent();
                        break;
                    case Common.Objects.ProfileCard.Enum.ControlType.TableData:
                        __builder.OpenComponent<PririDex.SharedComponents.ProfileCard.PcControls.SmTableData>(92);
                        __builder.AddComponentParameter(93, "ZIndex", (int)(line.Control.ZPos));
                        __builder.AddComponentParameter(94, "ControlModel", (PririDex.SharedComponents.ProfileCard.Model.ProfileCardControlModel)(line));
                        __builder.AddComponentParameter(95, "ProfileCard", (PririDex.SharedComponents.ProfileCard.ProfileCard)(ProfileCardControl));
                        __builder.AddComponentParameter(96, "ColumnDropped", (Microsoft.AspNetCore.Components.EventCallback<PririDex.SharedComponents.Controls.ColumnDroppedEventArgs>)(EventCallback.Factory.Create<ColumnDroppedEventArgs>(this, new Func<ColumnDroppedEventArgs, Task>(ColumnDroppedAsync))));
                        __builder.CloseComponent();
                        break;
                    }
                }
            }

            // Matching exit log line for the enter line written before the controls were drawn.
            LogControlValueString(@"Ende zeichne Tabpage", false);
            __builder.CloseElement();
        }
    }
    #endregion

    #region Methode

    /// <summary>
    /// Redraws only when the options window closes, i.e. showWindow is false, because options
    /// chosen there may change the CSS written into the style element.
    /// </summary>
    private void OptionsWindowOnChange(bool showWindow)
    {
        // InvokeAsync is used because the event may be raised outside the renderer's
        // synchronization context; after disposal nothing is scheduled.
        if (!showWindow && !_disposed)
        {
            InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Writes an enter line when enter is true and an exit line otherwise, naming the log id and,
    /// if a model is bound, the page description.
    /// </summary>
    private void LogControlValueString(string val, bool enter)
    {
        // The message is only built when debug logging is enabled, so normal renders pay for a
        // single check.
        if (Log4NetLogger.DebugEnabled(typeof(SmMemoChat)))
        {
            var tabPage = "ProfileCardPage (" + (_id ?? "null") + ", ";
            if (CardPage is not null)
            {
                tabPage += "Tab Page: " + CardPage.ProfileCardPage.Description;
            }
            tabPage += "): " + (val ?? "null");
            if (enter)
            {
                Log4NetLogger.DebugEnter(typeof(ProfileCardPage), tabPage);
                return;
            }
            Log4NetLogger.DebugExit(typeof(ProfileCardPage), tabPage);
        }
    }

    [Parameter]
    public ProfileCardPageModel CardPage { get; set; }

    /// <summary>
    /// Moves the PropertyChanged subscription from the previously bound model to the new CardPage,
    /// so a replaced model no longer triggers redraws here and is not held by this handler.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (_disposed)
        {
            return;
        }
        // Removing before adding also keeps a single subscription when the same model is passed
        // again, since -= followed by += leaves exactly one handler.
        if (_cardPage is not null)
        {
            _cardPage.PropertyChanged -= ControlOnPropertyChanged;
        }

        // _cardPage remembers which model holds the handler, because CardPage already holds the
        // new value when this method runs.
        _cardPage = CardPage;

        if (_cardPage is not null)
        {
            _cardPage.PropertyChanged += ControlOnPropertyChanged;
        }
    }

    /// <summary>
    /// OnPropertyChanged für ProfileCardPageModel
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void ControlOnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only changes to IsRequired or to the control list trigger a redraw; all other property
        // names are ignored.
        if (e.PropertyName == "IsRequired")
        {
            StateHasChanged();
        }
        else if (e.PropertyName == nameof(ProfileCardPageModel.Controls))
        {
            StateHasChanged();
        }
    }

    /// <summary>
    /// Referenz auf TabStrip
    /// </summary>
    [Parameter]
    public TelerikTabStrip TabRef { get; set; }

    /// <summary>
    /// Event Button gedrückt
    /// </summary>
    [Parameter]
    public EventCallback<MouseEventArgs> ButtonClicked { get; set; }

    /// <summary>
    /// Raised by ColumnDroppedAsync after it has filled in a missing class id.
    /// </summary>
    [Parameter]
    public EventCallback<ColumnDroppedEventArgs> ColumnDropped { get; set; }

    /// <summary>
    /// Passed on to the lookup combo and table data controls.
    /// </summary>
    [Parameter]
    public ProfileCard ProfileCardControl { get; set; }

    /// <summary>
    /// Builds the view-count request once per component, registers its callback the first time, and
    /// then sends the request at most once every five minutes of renders.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_disposed)
        {
            return;
        }
        // _bvReq is built only once, so controls added to the model later are not part of the
        // request.
        if (CardPage is not null && _bvReq is null)
        {
            _bvReq = new ButtonViewRequests()
            {
                CallBack = "VBTN" + Guid.NewGuid().ToString(),
                Requests = new List<ButtonViewRequest>()
            };
            // Collects one request per control whose definition asks for its generic to run on
            // display; null entries and entries without a definition are skipped.
            foreach (var control in CardPage.Controls)
            {
                if (control is not null)
                {
                    // The control id becomes the request's callback so UpdateWindowMessage can
                    // match each answer to its control.
                    if (control.Control is not null && control.Control.ExecGenericOnDisplay)
                    {
                        string Generic = control.Control.GenericEnter;
                        // Only the text after the first pipe is sent; for example "Prefix|Count"
                        // gives "Count", and a value with no pipe is sent unchanged.
                        if (Generic.IndexOf(@"|", StringComparison.Ordinal) > -1)
                        {
                            Generic = Generic.Substring(Generic.IndexOf(@"|", StringComparison.Ordinal) + 1);
                        }
                        var request = new ButtonViewRequest()
                        {
                            CallBack = control.Control.Id.ToString(),
                            Generic = Generic
                        };
                        _bvReq.Requests.Add(request);
                    }
                }
            }

            // Muss nur einmal registriert werden das Client jedes mal wieder aufruft
            if (!_clientRegistered)
            {
                _clientRegistered = true;
                // Registration finishes before the time check below, so on the first pass
                // UpdateViewButtons already sees _clientRegistered as true and sends the request.
                await SeltavanClient.RegisterCallBackMethod(_bvReq.CallBack, UpdateWindowMessage);
            }

        }
        // Example: the first pass compares against DateTime.MinValue and sends; a render three
        // minutes later does not; a render six minutes after the last send sends again.
        var diff = DateTime.Now - _lastRender;
        if (diff.TotalMinutes > 5)
        {
            _lastRender = DateTime.Now;
            // Renders alone drive this interval; without a further render no new request is sent.
            UpdateViewButtons();
        }
        await base.OnAfterRenderAsync(firstRender);
    }

    /// <summary>
    /// Sends the serialized request list only when at least one request exists and the callback has
    /// been registered, so the client has somewhere to send its answer.
    /// </summary>
    private async Task UpdateViewButtons()
    {
        if (_bvReq is not null && _bvReq.Requests is not null && _bvReq.Requests.Count > 0 && _clientRegistered)
        {
            // Uses the same TypeConverter as the answer is read with, so both directions share one
            // JSON shape.
            var jsonOptions = new System.Text.Json.JsonSerializerOptions()
            {
                WriteIndented = false,
                Converters = { new TypeConverter() }
            };
            var json = System.Text.Json.JsonSerializer.Serialize(_bvReq, jsonOptions);
            // Sends the JSON under the "UpdateButtonViewCounts" message name; the answer comes
            // back through UpdateWindowMessage.
            await PririDex.Common.HelpFunctions.SendMessageToClient(SeltavanClient, "UpdateButtonViewCounts", json, false);
        }
    }

    /// <summary>
    /// Handles the client's answer: every returned request is matched by callback id to a control
    /// and its count is copied into that control's ViewCount.
    /// </summary>
    private async Task<string> UpdateWindowMessage(string sender, string showMessageBoxMessage)
    {
        var jsonOptions = new System.Text.Json.JsonSerializerOptions()
        {
            WriteIndented = true,
            Converters = { new TypeConverter() }
        };
        // The answer is read as the same ButtonViewRequests type that was sent; an empty list or a
        // null result changes nothing.
        var resp = System.Text.Json.JsonSerializer.Deserialize<ButtonViewRequests>(showMessageBoxMessage, jsonOptions);
        if (resp is not null && resp.Requests is not null && resp.Requests.Count > 0 && CardPage is not null)
        {
            for (int i = 0; i < resp.Requests.Count; i++)
            {
                foreach (var control in CardPage.Controls)
                {
                    if (control is not null)
                    {
                        if (control.Control is not null && control.Control.ExecGenericOnDisplay)
                        {
                            // The id comparison is done with the same ToString form used when the
                            // request was built.
                            if (resp.Requests[i].CallBack == control.Control.Id.ToString())
                            {
                                // A null count leaves the control's previous ViewCount in place.
                                if (resp.Requests[i].Count is null)
                                {
                                    break;
                                }
                                // After the first matching control the inner loop stops, so one
                                // answer updates at most one control.
                                control.ViewCount = (int)resp.Requests[i].Count;
                                break;
                            }
                        }
                    }
                }
            }
            // One redraw follows after all counts are written, scheduled through InvokeAsync
            // because the callback may run outside the renderer's context.
            await InvokeAsync(StateHasChanged);
        }
        // The same fixed string is returned whether or not any count was applied.
        return "RESULT";
    }

    /// <summary>
    /// Fills in a missing class id before handing the drop on; an id already set by the dropping
    /// control is kept.
    /// </summary>
    private async Task ColumnDroppedAsync(ColumnDroppedEventArgs args)
    {
        if (args.ClassId is null)
        {
            // The card's Class.Id is preferred and the card's ClassId is the fallback; if neither
            // exists the id stays null.
            args.ClassId = CardPage?.ProfileCard?.Class?.Id ?? CardPage?.ProfileCard?.ClassId;
        }
        if (ColumnDropped.HasDelegate)
        {
            await ColumnDropped.InvokeAsync(args);
        }
    }

    /// <summary>
    /// Passes the double click to the card's data model with a null argument; nothing happens
    /// without a model, card or data model.
    /// </summary>
    private async Task DoubleClick(MouseEventArgs obj)
    {
        if (CardPage is not null && CardPage.ProfileCard is not null && CardPage.ProfileCard.ObjDataModel is not null)
        {
            await CardPage.ProfileCard.ObjDataModel.OnDoubleClick(null);
        }

    }
    /// <summary>
    /// Forwards a click from any button on the page to the parent's ButtonClicked callback, if one
    /// is set.
    /// </summary>
    private async Task SmButtonClicked(MouseEventArgs obj)
    {
        if (ButtonClicked.HasDelegate)
        {
            await ButtonClicked.InvokeAsync(obj);
        }
    }

    /// <summary>
    /// Undoes what initialization and rendering set up: the options handler, the model subscription
    /// and the client callback.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Removed first so that closing the options window can no longer schedule a redraw on this
        // instance.
        OptionsWindowHandling.OnChange -= OptionsWindowOnChange;
        if (_cardPage is not null)
        {
            _cardPage.PropertyChanged -= ControlOnPropertyChanged;
            _cardPage = null;
        }
        CardPage = null;
        ProfileCardControl = null;
        TabRef = null;
        // Set before the awaited removal below, so renders, parameter updates and handlers that
        // arrive meanwhile already see the component as disposed.
        _disposed = true;

        // The flag is cleared before awaiting the removal, so the callback is unregistered at most
        // once.
        if (_clientRegistered)
        {
            _clientRegistered = false;
            if (_bvReq?.CallBack != null)
            {
                await SeltavanClient.UnRegisterCallBackMethod(_bvReq.CallBack);
            }
        }
    }

    /// <summary>
    /// The model that currently holds this component's PropertyChanged handler, kept apart from
    /// CardPage so the handler can be removed from the right model.
    /// </summary>
    private ProfileCardPageModel _cardPage;
    /// <summary>
    /// True once the view-count callback has been registered with the client, and false again after
    /// DisposeAsync removes it.
    /// </summary>
    private bool _clientRegistered;
    /// <summary>
    /// The view-count request built on the first render with a model; its CallBack name is the key
    /// the client answers to.
    /// </summary>
    private ButtonViewRequests _bvReq;
    /// <summary>
    /// Set by DisposeAsync; checked by rendering, parameter updates, after-render work and the
    /// options handler.
    /// </summary>
    private bool _disposed;
    private bool _disposing;
    #endregion
}
