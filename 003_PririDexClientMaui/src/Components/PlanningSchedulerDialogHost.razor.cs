/*
 * Shows a modal Telerik window with a message text loaded from the server and buttons picked from
 * the request's button set, then hands the clicked result back to whoever awaits ShowAsync.
 * ShowAsync creates a pending TaskCompletionSource, loads and fills in the text, then makes the
 * window visible. A button click (CompleteAsync) or closing the window (OnVisibleChangedAsync)
 * resolves that source and clears it, so each dialog yields one result. A new ShowAsync call while
 * one is still pending ends the earlier one with Cancel.
 */
using PririDex.Common.Dialog;
using PririDex.Common.Identity;
using PririDex.Common.Icons;
using PririDex.Common.Requests;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Scheduler;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Net.Http.Json;
using Telerik.Blazor.Components;

namespace PririDex.ClientMaui.Components;

/// <summary>
/// Renders the Planungsansicht message dialog as an in-app Telerik window.
/// </summary>
public class PlanningSchedulerDialogHost : ComponentBase
{
    private string _message = string.Empty;
    private SchedulerDialogRequest? _request;
    /// <summary>
    /// Result of the dialog currently awaited by ShowAsync; null when no caller is waiting.
    /// </summary>
    private TaskCompletionSource<DialogResult>? _completion;
    private bool _visible;

    [Inject] private IImageCacheService ImageCacheService { get; set; } = null!;
    [Inject] private ICameraService CameraService { get; set; } = null!;
    [Parameter, EditorRequired] public IAccountManagement AccountContext { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TelerikWindow>(0);
        builder.AddComponentParameter(1, "Visible", _visible);
        builder.AddComponentParameter(2, "VisibleChanged", EventCallback.Factory.Create<bool>(this, OnVisibleChangedAsync));
        builder.AddComponentParameter(3, "Modal", true);
        builder.AddComponentParameter(4, "Width", "480px");
        builder.AddComponentParameter(5, "WindowTitle", (RenderFragment)(title => title.AddContent(0, "Planungsansicht")));
        builder.AddComponentParameter(6, "WindowContent", (RenderFragment)BuildWindowContent);
        builder.CloseComponent();
    }

    private void BuildWindowContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "padding: 16px;");
        builder.OpenElement(2, "p");
        builder.AddContent(3, _message);
        builder.CloseElement();
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "style", "display: flex; gap: 8px; justify-content: flex-end; margin-top: 20px;");

        // With no request yet, buttons is null, none of the patterns below match, and the window
        // shows no buttons.
        var buttons = _request?.Buttons;
        // Buttons render in a fixed order: YesNoCancel gives Ja, Nein, Abbrechen; OKCancel gives
        // OK, Abbrechen; OK alone gives only OK.
        if (buttons is MessageBoxButtons.YesNoCancel or MessageBoxButtons.YesNo)
        {
            AddButton(builder, 6, "Ja", DialogResult.Yes, primary: true);
            AddButton(builder, 7, "Nein", DialogResult.No, primary: false);
        }

        if (buttons is MessageBoxButtons.OK or MessageBoxButtons.OKCancel)
        {
            AddButton(builder, 8, "OK", DialogResult.OK, primary: true);
        }

        if (buttons is MessageBoxButtons.OKCancel or MessageBoxButtons.YesNoCancel)
        {
            AddButton(builder, 9, "Abbrechen", DialogResult.Cancel, primary: false);
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private void AddButton(RenderTreeBuilder builder, int sequence, string text, DialogResult result, bool primary)
    {
        // The region gives each button its own sequence space, so the inner numbers 0 to 3 can
        // repeat across buttons while the outer number (6 to 9) stays fixed per button kind for
        // stable diffing.
        builder.OpenRegion(sequence);
        builder.OpenComponent<TelerikButton>(0);
        if (primary)
        {
            builder.AddComponentParameter(1, "ThemeColor", "primary");
        }
        // The lambda captures this button's result, so each button completes the dialog with its
        // own value.
        builder.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CompleteAsync(result)));
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    public async Task<DialogResult> ShowAsync(SchedulerDialogRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A dialog still pending from an earlier call is ended with Cancel before the new one
        // takes over.
        _completion?.TrySetResult(DialogResult.Cancel);
        // RunContinuationsAsynchronously keeps the awaiting caller from resuming inline inside the
        // click or close handler that sets the result.
        var completion = new TaskCompletionSource<DialogResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        _completion = completion;
        _request = request;
        // When loading fails or returns null, the numeric message id is shown as the text instead.
        var message = await LoadMessageAsync(request) ?? request.MessageId.ToString();
        // While the text was loading, the window may have been closed or a newer ShowAsync may
        // have cancelled this one; the dialog is then not shown and that result is returned.
        if (completion.Task.IsCompleted)
        {
            return await completion.Task;
        }
        _message = message;
        _visible = true;
        // InvokeAsync is used because ShowAsync may be called outside the renderer's
        // synchronization context.
        await InvokeAsync(StateHasChanged);
        return await completion.Task;
    }

    private async Task<string?> LoadMessageAsync(SchedulerDialogRequest request)
    {
        string url = $"{AccountContext.GetHttpClient().BaseAddress}Datamodel/GetMessageText" +
            $"?msgId={request.MessageId}&msgType={(int)request.MessageType}&langId=-1" +
            $"&token={Uri.EscapeDataString(AccountContext.GetTokenId())}";

        try
        {
            var response = await AccountContext.GetHttpClient()
                .GetFromJsonAsync<GetMessageTextResponse>(url);
            var text = response?.MessageText;
            // Placeholders %1, %2 and so on are filled from Parameters in order, e.g. "Termin %1
            // um %2" with ["A", "10:00"] becomes "Termin A um 10:00".
            if (!string.IsNullOrWhiteSpace(text) && request.Parameters is not null)
            {
                for (int i = 0; i < request.Parameters.Count; i++)
                {
                    text = text.Replace($"%{i + 1}", request.Parameters[i]);
                }
            }
            return text;
        }
        catch
        {
            // Any failure, whether network, HTTP status or JSON, yields null so ShowAsync falls
            // back to the message id.
            return null;
        }
    }

    private Task CompleteAsync(DialogResult result)
    {
        _visible = false;
        _completion?.TrySetResult(result);
        // Clearing the source means a close event that follows the click cannot complete the
        // dialog a second time.
        _completion = null;
        return InvokeAsync(StateHasChanged);
    }

    private Task OnVisibleChangedAsync(bool visible)
    {
        _visible = visible;
        if (!visible)
        {
            // Closing the window without a button counts as Cancel for the waiting caller.
            _completion?.TrySetResult(DialogResult.Cancel);
            _completion = null;
        }
        return InvokeAsync(StateHasChanged);
    }
}
