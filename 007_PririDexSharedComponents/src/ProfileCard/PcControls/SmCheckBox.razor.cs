/*
 * Renders a profile card field as a three-state check box with its caption, scoped CSS and an
 * optional hover target. Parameter sets and the UpdateUi event both run Update, which parses the
 * control's comma-separated font setting into the style fields and then requests a re-render. The
 * box's state is read and written through CheckBoxValue, which maps true, false and null onto
 * ControlValueInt or ControlValue.Value. Editing is enabled only in update mode. Outside it, the
 * disabled box is restyled and a HoverComponent is added, whose column drops are passed on to the
 * ColumnDropped callback.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

using PririDex.Common.DisplaySettings;
using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Models.DisplaySettings;
using PririDex.Common.Objects.ProfileCard;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.ProfileCard.Model;
using PririDex.SharedComponents.Services;

using System.Drawing;

namespace PririDex.SharedComponents.ProfileCard.PcControls;

public class SmCheckBox : SmBaseValueControl, IDisposable
{
    #region Properties

    /// <summary>
    /// Unique per instance, so the generated CSS rules, all prefixed with this class, affect only
    /// this control. The same value is the check box Id, so the label's for attribute ties the
    /// caption to the box. The N format gives 32 hex digits without hyphens.
    /// </summary>
    string StyleId { get; } = $"SmCheckBox-{Guid.NewGuid():N}";

    [Parameter]
    public int? TabIndex { get; set; } 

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
    /// These defaults stay in effect until Update parses a four-part font setting, and they keep
    /// the last parsed values when a later setting is malformed.
    /// </summary>
    string FontFamily { get; set; } = "'Tahoma'";

    string FontSize { get; set; } = "10pt";

    string Color { get; set; } = PcHelpFunctions.HexConverter(System.Drawing.Color.Black);

    string FontWeight { get; set; } = "normal";

    string FontStyle { get; set; } = "normal";

    string TextDecorationLine { get; set; } = "normal";

    #endregion

    #region Overrides

    /// <summary>
    /// Emits a style block scoped to StyleId, then the ErrorProvider wrapping the box and caption,
    /// then, outside update mode, a HoverComponent. The sequence numbers are fixed literals that
    /// let the renderer match frames between renders.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "style");
        __builder.AddMarkupContent(1, "\r\n\r\n    .");
        __builder.AddContent(2, StyleId);
        __builder.AddMarkupContent(3, " {\r\n        overflow: auto;\r\n        font-family: \'");
        __builder.AddContent(4, FontFamily);
        __builder.AddMarkupContent(5, "\', \'Times New Roman\';\r\n        font-size: ");
        __builder.AddContent(6, FontSize);
        __builder.AddMarkupContent(7, ";\r\n        color: ");
        __builder.AddContent(8, GetTextColor());
        __builder.AddMarkupContent(9, ";\r\n        font-weight: ");
        __builder.AddContent(10, FontWeight);
        __builder.AddMarkupContent(11, ";\r\n        font-style: ");
        __builder.AddContent(12, FontStyle);
        __builder.AddMarkupContent(13, ";\r\n        text-decoration-line: ");
        __builder.AddContent(14, TextDecorationLine);
        __builder.AddMarkupContent(15, ";\r\n    }\r\n\r\n    .");
        __builder.AddContent(16, StyleId);
        __builder.AddMarkupContent(17, " .k-checkbox-wrap {\r\n        display: inline-flex;\r\n        align-self: center;\r\n    }\r\n\r\n    .");
        __builder.AddContent(18, StyleId);
        __builder.AddMarkupContent(19, " label {\r\n        align-self: center;\r\n        background-color: ");
        __builder.AddContent(20, CheckBoxBackColor);
        __builder.AddMarkupContent(21, ";\r\n    }\r\n\r\n    /* Outside update mode the box is disabled. The native disabled look is grey for every state, so the Kendo box is drawn\r\n       instead: the fill of the neighbouring non-editable fields, and a check mark or dash (Kendo masks them in currentColor)\r\n       that is black on a light fill and white on a dark one. */\r\n    .");
        __builder.AddContent(22, StyleId);
        __builder.AddMarkupContent(23, " .k-checkbox:disabled {\r\n        appearance: none;\r\n        opacity: 1;\r\n        filter: none;\r\n        background-color: ");
        __builder.AddContent(24, ReadonlyFill);
        // The mark's lightness is (0.65 - l) * 99999 clamped to 0..1, which acts as a step. A fill
        // of lightness 0.30 gives about 35000, clamped to 1 (white); 0.90 gives a negative value,
        // clamped to 0 (black). Chroma and hue 0 keep it neutral.
        __builder.AddMarkupContent(25, ";\r\n        color: oklch(from ");
        __builder.AddContent(26, ReadonlyFill);
        __builder.AddMarkupContent(27, " clamp(0, (0.65 - l) * 99999, 1) 0 0);\r\n    }\r\n\r\n");
        __builder.CloseElement();
        __builder.AddMarkupContent(28, "\r\n\r\n");
        __builder.OpenComponent<PririDex.SharedComponents.Controls.ErrorProvider>(29);
        __builder.AddComponentParameter(30, "HasError", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(ShowRequiredError));
        __builder.AddComponentParameter(31, "ErrorMessage", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(RequiredErrorMessage));
        __builder.AddComponentParameter(32, "ControlStyle", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(ControlStyle));
        __builder.AddAttribute(33, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
            __builder2.OpenElement(34, "div");
            // ControlStyle comes after the flex rules, so the same property set in it overrides
            // them.
            __builder2.AddAttribute(35, "style", " display: flex; align-items: center;" + ControlStyle);
            __builder2.AddAttribute(36, "class", StyleId + " hoverable ");
            // Matches the ParentId handed to the HoverComponent below, linking the two by column
            // name.
            __builder2.AddAttribute(37, "data-parent-id", ControlModel.Control.ColumnName);
            __builder2.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(38, "ondblclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, new System.Func<System.Threading.Tasks.Task>(DoubleClick)));
            __builder2.OpenComponent<PririDex.SharedComponents.Controls.SmTelerikCheckBox<bool?>>(39);
            __builder2.AddComponentParameter(40, "TabIndex", TabIndex);
            __builder2.AddComponentParameter(41, "Id", StyleId);
            // A null value shows the dash state rather than unchecked.
            __builder2.AddComponentParameter(42, "Indeterminate", !CheckBoxValue.HasValue);
            __builder2.AddComponentParameter(43, "Enabled", IsInUpdateMode);
            __builder2.AddComponentParameter(44, "Value", CheckBoxValue);
            // Changes from the box go through the CheckBoxValue setter, which writes them into the
            // bound control value.
            __builder2.AddComponentParameter(45, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool?>((object)this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback<bool?>((object)this, (System.Action<bool?>)(__value => CheckBoxValue = __value), CheckBoxValue)));
            __builder2.AddComponentParameter(46, "ValueExpression", (System.Linq.Expressions.Expression<System.Func<bool?>>)(() => CheckBoxValue));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(47, "\r\n        ");
            __builder2.OpenElement(48, "label");
            __builder2.AddAttribute(49, "style", "margin-left: 5px;");
            __builder2.AddAttribute(50, "for", StyleId);
            __builder2.AddContent(51, ControlModel.Control.Caption);
            __builder2.CloseElement();
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
        // Only a field with a column that is not being edited gets a hover target; an empty column
        // name would leave nothing to match ParentId against.
        if (!string.IsNullOrEmpty(ControlModel.Control.ColumnName) && !IsInUpdateMode)
        {
            __builder.OpenComponent<PririDex.SharedComponents.Controls.HoverComponent>(52);
            __builder.AddComponentParameter(53, "ParentId", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(ControlModel.Control.ColumnName));
            __builder.AddComponentParameter(54, "Target1X", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(ControlModel.Control.Left));
            __builder.AddComponentParameter(55, "Target1Y", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(ControlModel.Control.Top));
            __builder.AddComponentParameter(56, "ColumnDropped", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<PririDex.SharedComponents.Controls.ColumnDroppedEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<PririDex.SharedComponents.Controls.ColumnDroppedEventArgs>((object)this, new System.Func<PririDex.SharedComponents.Controls.ColumnDroppedEventArgs, System.Threading.Tasks.Task>(ColumnDroppedAsync))));
            __builder.AddComponentParameter(57, "ControlModel", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<PririDex.SharedComponents.ProfileCard.Model.ProfileCardControlModel>(ControlModel));
            __builder.CloseComponent();
        }
    }

    /// <summary>
    /// Only a required field in update mode with options available gets the theme's required fill.
    /// Every other case, including a missing StateProvider or ThemeFactory, falls back to
    /// transparent. The returned value carries its own trailing semicolon.
    /// </summary>
    string CheckBoxBackColor
    {
        get
        {
            if (IsInUpdateMode)
            {
                if (GetControlRight() == PcRightType.ReadWriteRequired &&
                        StateProvider != null && ThemeFactory != null &&
                        StateProvider.GetOptions() is { } opts)
                {
                    return opts.GetProfileCardRequired(ThemeFactory) + ";";
                }
            }

            return "transparent;";
        }
    }

    string ReadonlyFill => GetNonEditBackgroundColor();

    /// <summary>
    /// Passes the parsed font colour and the label background to GetReadableTextColor; with no
    /// options, the parsed colour is used unchanged.
    /// </summary>
    string GetTextColor() => StateProvider.GetOptions()?.GetReadableTextColor(ThemesFactory, Color, CheckBoxBackColor) ?? Color;

    protected override Task OnInitializedSafeAsync()
    {
        // Subscribed once here and removed in Dispose, so the handler does not outlive the
        // component.
        UpdateUi += UpdateUiHandler;
        return Task.CompletedTask;
    }

    protected override Task OnParametersSetSafeAsync()
    {
        // Update reads ControlModel.Control, so it is skipped until a model with a control is
        // supplied.
        if (ControlModel is { Control: not null })
        {
            Update();
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// The event may be raised outside the renderer's context; InvokeAsync runs Update there, where
    /// StateHasChanged is allowed.
    /// </summary>
    async Task UpdateUiHandler(object? sender, PcControl e)
    {
        await InvokeAsync(Update);
    }

    /// <summary>
    /// Unsubscribes before disposing, so no later UpdateUi raise reaches this instance.
    /// </summary>
    void IDisposable.Dispose()
    {
        UpdateUi -= UpdateUiHandler;
        Dispose();
    }
    #endregion

    #region Private Methods

    private bool? _checkBoxValue;
    /// <summary>
    /// Reading: ControlValueInt 1 gives true, 0 gives false, and any other value, such as 2,
    /// returns the last value stored in _checkBoxValue. Writing: null clears ControlValue.Value,
    /// and true or false sets ControlValueInt to 1 or 0. Without a ControlValue, only the field
    /// changes.
    /// </summary>
    private bool? CheckBoxValue
    {
        //Performancefix mit ControlValueInt, in dem Fall statt ControlValue.StringValue lesen
        get => ControlValueInt == 1 ? true : ControlValueInt == 0 ? false : _checkBoxValue;

        set
        {
            _checkBoxValue = value;
            if (ControlValue != null)
            {
                if (!_checkBoxValue.HasValue)
                {
                    ControlValue.Value = null;
                }
                else if (_checkBoxValue == true)
                {
                    ControlValueInt = 1;
                }
                else if (_checkBoxValue == false)
                {
                    ControlValueInt = 0;
                }
            }
        }
    }

    /// <summary>
    /// Expects Font as family, size, Win32 colour, flags. For example, "Arial, 12, 255, TFFT" gives
    /// Arial, 12pt, the colour whose Win32 value is 255 (red, since the low byte is red), bold,
    /// normal style and underline. Any other part count leaves every style field as it was.
    /// </summary>
    private void Update()
    {
        string[] result = ControlModel.Control?.Font.Split(',');
        if (result != null && result.Length == 4)
        {
            FontFamily = result[0].Trim();  
            FontSize = result[1].Trim() + "pt";
            // The colour part goes to Convert.ToInt32 untrimmed; surrounding spaces are accepted,
            // but non-numeric text throws FormatException.
            Color = PcHelpFunctions.HexConverter(System.Drawing.ColorTranslator.FromWin32(Convert.ToInt32(result[2])));
            result[3] = result[3].Trim();
            // Flags shorter than four characters leave weight, style and decoration unchanged.
            // Only the letter F means off, so any other character turns a flag on.
            if (result[3].Length >= 4)
            {
                if (result[3][0] != 'F')
                {
                    FontWeight = "bold";
                }
                else
                {
                    FontWeight = "normal";
                }

                if (result[3][1] != 'F')
                {
                    FontStyle = "italic";
                }
                else
                {
                    FontStyle = "normal";
                }

                // Position 3 is underline and position 2 is strike-through; with both set, both
                // decorations apply.
                if (result[3][3] != 'F' && result[3][2] != 'F')
                {
                    TextDecorationLine = "underline line-through";
                }
                else if (result[3][3] != 'F')
                {
                    TextDecorationLine = "underline";
                }
                else if (result[3][2] != 'F')
                {
                    TextDecorationLine = "line-through";
                }
                else
                {
                    TextDecorationLine = "normal";
                }
            }
        }
        // Runs even when parsing was skipped, so every UpdateUi event re-renders the control.
        StateHasChanged();
    }

    #endregion

    #region Events

    private async Task ColumnDroppedAsync(ColumnDroppedEventArgs args)
    {
        // A drop is passed on only when a parent bound ColumnDropped; otherwise it is ignored.
        if (ColumnDropped.HasDelegate)
        {
            await ColumnDropped.InvokeAsync(args);
        }
    }

    private async Task DoubleClick()
    {
        // Without a ControlValue, the double click completes with no action.
        await (ControlValue?.OnDoubleClick() ?? Task.CompletedTask);
    }
    #endregion
}
