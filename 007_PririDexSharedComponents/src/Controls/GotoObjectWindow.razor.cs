/*
 * A modal "go to object" dialog. It takes a class id and an object id as text, checks both as
 * integers, confirms the class through the account's class manager, and fetches the object from
 * the basic object manager. It then asks that object to run a script with a serialized OpenSepView
 * payload naming its key, and hides itself. Everything goes through the SmModalWindow reference
 * captured during render, so ShowWindow does nothing until the component has rendered once.
 * Validation messages live in two fields that the dialog shows under the matching text box, and
 * each accept attempt clears them first.
 */
using Microsoft.AspNetCore.Components;
using PririDex.Common;
using PririDex.Common.Objects.Menu;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Core;
using System.Threading.Tasks;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.ProfileCard.Settings;
using PririDex.SharedComponents.ProfileCard;
using System;
using Microsoft.AspNetCore.Components.Web;
using System.Text.Json;
using Microsoft.JSInterop;
using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.DisplaySettings;
using PririDex.SharedComponents.Services;
using PririDex.Common.Generic;
using PririDex.Common.Logging;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Icons;
using PririDex.Common.Identity;
using PririDex.Common.Objects;
using Telerik.Blazor.Components;

namespace PririDex.SharedComponents.Controls;

public class GotoObjectWindow : SeltavanComponentBase
{
    #region Param

    #region Field

    /// <summary>
    /// Set by the component reference capture at the end of BuildRenderTree. It is null before the
    /// first render, which is why every method and both fragments check it before touching
    /// IsVisible.
    /// </summary>
    SmModalWindow _baseWindow;

    #endregion

    #region Inject

    [Inject] IAccountManagement StateProvider { get; set; }
    [Inject] IImageCacheService ImageCacheService { get; set; }
    [Inject] IHelperService HelperService { get; set; }
    [Inject] ICameraService CameraService { get; set; }

    [Inject] SplashScreenHandler Splash { get; set; }
    [Inject] MemoryLogger Logger { get; set; }

    [Inject] ThemeFactory ThemesFactory { get; set; }

    [Inject] MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; }
    [Inject] OptionsWindowHandler OptionsWindowHandling { get; set; }

    [Inject] ClipboardService ClipboardService { get; set; }

    [Inject] PririDex.Common.Objects.Seltavan.BasicObjectManager Bom { get; set; }

    [Inject] PririDex.Common.Infrastructure.ISeltavanClientClient SeltavanClient { get; set; }

    [Inject] private IJSRuntime Js { get; set; }

    /// <summary>
    /// Raw text of the two boxes, bound two-way. They stay strings so that non-numeric input can be
    /// kept and answered with a message instead of being rejected by the box.
    /// </summary>
    private string _classIdText = string.Empty;
    private string _objectIdText = string.Empty;

    /// <summary>
    /// Validation messages, where empty means no error. A message is rendered below its box only
    /// when non-empty, and ClearValidationErrors resets both.
    /// </summary>
    private string _classIdError = string.Empty;
    private string _objectIdError = string.Empty;

    #endregion

    #endregion

    #region Method

    #region override

    /// <summary>
    /// Wraps a closable SmModalWindow, 360 wide, in a span carrying the component Id. The content
    /// and button bar fragments emit markup only while the window is visible, so a hidden dialog
    /// renders an empty shell.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "span");
        __builder.AddAttribute(1, "id", Id);
        __builder.AddAttribute(2, "class", "Sm-GotoObjectWindow");
        __builder.OpenComponent<SmModalWindow>(3);
        __builder.AddComponentParameter(4, "WindowTitle", (object)"Gehe zu Objekt");
        __builder.AddComponentParameter(5, "AllowCloseWindow", true);
        __builder.AddComponentParameter(6, "Width", 360);
        __builder.AddAttribute(7, "WindowContent", (RenderFragment)((__builder2) =>
        {
            // On the first render the reference capture has not run yet, so _baseWindow can still
            // be null here and the content is skipped.
            if (_baseWindow is not null && _baseWindow.IsVisible)
            {
                __builder2.OpenElement(8, "div");
                __builder2.AddAttribute(9, "style", "padding: 12px 10px;");
                __builder2.OpenElement(10, "div");
                __builder2.AddAttribute(11, "style", "margin-bottom: 12px;");
                __builder2.AddMarkupContent(12, "<label for=\"goto-object-class-id\" style=\"display: block; margin-bottom: 4px;\">Klassen-Id</label>\r\n                        ");
                __builder2.OpenComponent<Telerik.Blazor.Components.TelerikTextBox>(13);
                __builder2.AddComponentParameter(14, "Id", "goto-object-class-id");
                __builder2.AddComponentParameter(15, "Width", "100%");
                __builder2.AddComponentParameter(16, "Value", _classIdText);
                // Every value the text box reports is written straight into _classIdText.
                // ValueExpression names that same field as the bound value.
                __builder2.AddComponentParameter(17, "ValueChanged", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _classIdText = __value, _classIdText)));
                __builder2.AddComponentParameter(18, "ValueExpression", (object)(global::System.Linq.Expressions.Expression<global::System.Func<global::System.String>>)(() => _classIdText));
                __builder2.CloseComponent();
                // Shown only after OnAcceptClickHandler has put a message into _classIdError.
                if (!string.IsNullOrEmpty(_classIdError))
                {
                    __builder2.OpenElement(19, "div");
                    __builder2.AddAttribute(20, "style", "color: #d32f2f; margin-top: 4px; font-size: 0.9em;");
                    __builder2.AddContent(21, _classIdError);
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
                __builder2.AddMarkupContent(22, "\r\n                    ");
                __builder2.OpenElement(23, "div");
                __builder2.AddMarkupContent(24, "<label for=\"goto-object-object-id\" style=\"display: block; margin-bottom: 4px;\">Objekt-Id</label>\r\n                        ");
                __builder2.OpenComponent<Telerik.Blazor.Components.TelerikTextBox>(25);
                __builder2.AddComponentParameter(26, "Id", "goto-object-object-id");
                __builder2.AddComponentParameter(27, "Width", "100%");
                __builder2.AddComponentParameter(28, "Value", _objectIdText);
                __builder2.AddComponentParameter(29, "ValueChanged", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _objectIdText = __value, _objectIdText)));
                __builder2.AddComponentParameter(30, "ValueExpression", (object)(global::System.Linq.Expressions.Expression<global::System.Func<global::System.String>>)(() => _objectIdText));
                __builder2.CloseComponent();
                if (!string.IsNullOrEmpty(_objectIdError))
                {
                    __builder2.OpenElement(31, "div");
                    __builder2.AddAttribute(32, "style", "color: #d32f2f; margin-top: 4px; font-size: 0.9em;");
                    __builder2.AddContent(33, _objectIdError);
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
        }));
        // Ok is wired to OnAcceptClickHandler and Abbrechen to OnCancelClickHandler. Like the
        // content, the bar is drawn only while the window is visible.
        __builder.AddAttribute(34, "ButtonBar", (RenderFragment)((__builder2) =>
        {
            if (_baseWindow != null && _baseWindow.IsVisible)
            {
                __builder2.OpenElement(35, "div");
                __builder2.AddAttribute(36, "style", "display: flex; width: 100%; height: 40px; align-items: center; justify-content: flex-end;");
                __builder2.OpenElement(37, "div");
                __builder2.AddAttribute(38, "style", "margin-right: 10px;");
                __builder2.OpenComponent<PririDex.SharedComponents.Controls.CoButton>(39);
                __builder2.AddComponentParameter(40, "Caption", "Ok");
                __builder2.AddComponentParameter(41, "ImageFile", "check.ico");
                __builder2.AddComponentParameter(42, "Width", 150);
                __builder2.AddComponentParameter(43, "Height", 32);
                __builder2.AddComponentParameter(44, "ButtonIconPosition", PririDex.SharedComponents.ProfileCard.Settings.IconPosition.Left);
                __builder2.AddComponentParameter(45, "ButtonTextPosition", PririDex.SharedComponents.ProfileCard.Settings.TextPosition.Center);
                __builder2.AddComponentParameter(46, "OnClick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OnAcceptClickHandler));
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(47, "\r\n                    ");
                __builder2.OpenElement(48, "div");
                __builder2.AddAttribute(49, "style", "margin-right: 10px;");
                __builder2.OpenComponent<PririDex.SharedComponents.Controls.CoButton>(50);
                __builder2.AddComponentParameter(51, "Caption", "Abbrechen");
                __builder2.AddComponentParameter(52, "ImageFile", "forbidden.ico");
                __builder2.AddComponentParameter(53, "Width", 150);
                __builder2.AddComponentParameter(54, "Height", 32);
                __builder2.AddComponentParameter(55, "ButtonIconPosition", PririDex.SharedComponents.ProfileCard.Settings.IconPosition.Left);
                __builder2.AddComponentParameter(56, "ButtonTextPosition", PririDex.SharedComponents.ProfileCard.Settings.TextPosition.Center);
                __builder2.AddComponentParameter(57, "OnClick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OnCancelClickHandler));
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
        }));
        // Stores the rendered SmModalWindow instance. Opening and closing the dialog means setting
        // IsVisible on this instance and re-rendering.
        __builder.AddComponentReferenceCapture(58, (__value) =>
        {
            _baseWindow = (global::PririDex.SharedComponents.Controls.SmModalWindow)__value;
        });
        __builder.CloseComponent();
        __builder.CloseElement();
    }

    #endregion

    /// <summary>
    /// Opens the dialog blank by clearing both inputs and both errors, then making the window
    /// visible. The re-render goes through InvokeAsync, so callers outside the renderer's context
    /// can use it. Before the first render it returns silently.
    /// </summary>
    public async Task ShowWindow()
    {
        if (_baseWindow is null)
        {
            return;
        }

        _classIdText = string.Empty;
        _objectIdText = string.Empty;

        ClearValidationErrors();

        _baseWindow.IsVisible = true;

        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Only hides the window, leaving the typed text in place. ShowWindow wipes it on the next
    /// open.
    /// </summary>
    private async Task OnCancelClickHandler(MouseEventArgs e)
    {
        if (_baseWindow is not null)
        {
            _baseWindow.IsVisible = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task OnAcceptClickHandler(MouseEventArgs e)
    {
        // Clears the old messages first, because the later check treats any non-empty message as a
        // failure of this attempt.
        ClearValidationErrors();

        // Both ids are parsed before returning, so both errors can show at once. For example, "42"
        // passes, while "4x" or an empty box sets the message.
        if (!int.TryParse(_classIdText, out int classId))
        {
            _classIdError = "Klassen-Id muss eine ganze Zahl sein.";
        }

        if (!int.TryParse(_objectIdText, out int objectId))
        {
            _objectIdError = "Objekt-Id muss eine ganze Zahl sein.";
        }

        // Any parse error stops here with a re-render, before any lookup is made.
        if (!string.IsNullOrEmpty(_classIdError) || !string.IsNullOrEmpty(_objectIdError))
        {
            await InvokeAsync(StateHasChanged);
            return;
        }

        // A missing class manager leaves cls null, and the user then sees the same "not found"
        // message as for an unknown class id.
        var clsManager = StateProvider.GetClassManager();
        var cls = clsManager is not null
            ? await clsManager.GetClassAsync(classId)
            : null;

        if (cls is null)
        {
            _classIdError = $"Klasse {classId} nicht gefunden.";
            await InvokeAsync(StateHasChanged);
            return;
        }

        // A synchronous lookup by the parsed pair. A null result is reported under the object id
        // box.
        var basicObject = Bom.GetBasicObject(classId, objectId);

        if (basicObject is null)
        {
            _objectIdError = "Objekt konnte nicht geöffnet werden.";
            await InvokeAsync(StateHasChanged);
            return;
        }

        // The payload names only this object's key, with TopDown set and TreeView off.
        OpenSepView openCurrentList = new OpenSepView()
        {
            Name = "OpenSepView",
            CurrentObjects = [basicObject.GetKey()],
            TopDown = true,
            TreeView = false
        };

        // The serializer options add TypeConverter, and the payload is serialized with them into
        // the string passed as Generic.
        JsonSerializerOptions? jsonSerializerOptions = new JsonSerializerOptions()
        {
            WriteIndented = true,
            Converters = { new PririDex.Common.Objects.Seltavan.TypeConverter() },
        };

        // The object itself is the Sender, and it also executes the script on the next line.
        ExecuteScriptArgs? args = new ExecuteScriptArgs()
        {
            Sender = basicObject,
            Generic = System.Text.Json.JsonSerializer.Serialize(openCurrentList, jsonSerializerOptions)
        };

        // The window is hidden only after the script completes. If ExecuteScript throws, the
        // exception leaves the handler and the dialog stays open.
        await basicObject.ExecuteScript(args, string.Empty);

        if (_baseWindow is not null)
        {
            _baseWindow.IsVisible = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Resets both messages, so a stale error cannot survive into the next render or the next
    /// accept check.
    /// </summary>
    private void ClearValidationErrors()
    {
        _classIdError = string.Empty;
        _objectIdError = string.Empty;
    }
    #endregion
}
