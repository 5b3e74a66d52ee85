/*
 * Builds a modal feedback window by hand in BuildRenderTree and sends its input to Sentry as a
 * SentryFeedback. ShowAsync must run before each opening: it resets every field, takes an optional
 * screenshot and empties the file picker. OnSelectHandler checks each picked image against the
 * count, size and extension limits and keeps the ones that pass in memory. RemoveScreenshot and
 * RemoveAttachment trim that state. OnSendClick validates name, message and optional e-mail. It
 * then attaches the screenshot and images, captures the feedback, hides the window and passes a
 * German result text to StateProvider.NotifyAsync.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Telerik.SvgIcons;
using PririDex.Common.Models.Identity;
using Sentry;
using PririDex.SharedComponents.DisplaySettings;
using System.Net.Mail;

namespace PririDex.SharedComponents.Controls.Feedback;

/// <summary>
/// Dialog, in dem der Benutzer Feedback absendet.
///
/// Das Feedback wird als <see cref="SentryFeedback"/> übertragen. Name und E-Mail-Adresse
/// landen dabei als dedizierte Felder in Sentrys Feedback-Widget, ebenso der Screenshot
/// (Titelleisten-Button) beziehungsweise die zusätzlich angehängten Bilder als
/// Event-Attachments. So erscheint jedes Feedback in Sentry unter Feedback mit allem nötigen
/// zusätzlichen Kontext.
/// </summary>
public class FeedbackDialog : SeltavanBaseWindow
{
    #region Fields
    /// <summary>
    /// Raw screenshot bytes sent as "screenshot.png"; set together with _screenshotDataUrl in
    /// ShowAsync and RemoveScreenshot, so both are null or both are set.
    /// </summary>
    private byte[]? _screenshot;
    /// <summary>
    /// Preview source derived from _screenshot; the screenshot block is rendered only while this is
    /// non-null.
    /// </summary>
    private string? _screenshotDataUrl;
    private string _name = string.Empty;
    private string _email = string.Empty;
    private string _message = string.Empty;
    /// <summary>
    /// Validation or send error shown above the buttons; kept apart from _attachmentError so
    /// picking files does not clear a send error, and the other way round.
    /// </summary>
    private string _errorMessage = string.Empty;
    private string _attachmentError = string.Empty;

    /// <summary>
    /// Accepted extra images with their bytes in memory; cleared on every ShowAsync and limited to
    /// MaxExtraAttachments entries by OnSelectHandler.
    /// </summary>
    private readonly List<FeedbackAttachment> _attachments = new();

    /// <summary>
    /// Captured during rendering, so it is still null until the window content has been rendered
    /// once; ClearFileSelect skips it in that case.
    /// </summary>
    private TelerikFileSelect? _fileSelect;
    /// <summary>
    /// Entries are lower case with a leading dot, the form OnSelectHandler normalizes picked
    /// extensions to before comparing.
    /// </summary>
    private static readonly List<string> AllowedExtensions = new() { ".png", ".jpg", ".jpeg" };
    /// <summary>
    /// 5 * 1024 * 1024 = 5,242,880 bytes, enforced both by the picker parameter and again in
    /// OnSelectHandler.
    /// </summary>
    private const int MaxFileSize = 5 * 1024 * 1024; // 5 MB
    /// <summary>
    /// Counts only picked images; the screenshot is not included in this limit.
    /// </summary>
    private const int MaxExtraAttachments = 3;
    #endregion

    #region Services

    [Inject]
    private PririDex.Common.Icons.IImageCacheService ImageCacheService { get; set; } = default!;

    [Inject]
    private PririDex.Infrastructure.Service.IHelperService HelperService { get; set; } = default!;

    [Inject]
    private PririDex.Infrastructure.Service.ICameraService CameraService { get; set; } = default!;

    [Inject]
    private PririDex.SharedComponents.Loading.SplashScreenHandler Splash { get; set; } = default!;

    [Inject]
    private PririDex.Common.Logging.MemoryLogger Logger { get; set; } = default!;

    [Inject]
    private PririDex.Common.DisplaySettings.ThemeFactory ThemesFactory { get; set; } = default!;

    [Inject]
    private PririDex.SharedComponents.Application.MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; } = default!;

    [Inject]
    private PririDex.SharedComponents.DisplaySettings.OptionsWindowHandler OptionsWindowHandling { get; set; } = default!;

    [Inject]
    private PririDex.SharedComponents.Services.ClipboardService ClipboardService { get; set; } = default!;

    [Inject]
    private PririDex.Common.Objects.Seltavan.BasicObjectManager Bom { get; set; } = default!;

    [Inject]
    private PririDex.Common.Infrastructure.ISeltavanClientClient SeltavanClient { get; set; } = default!;

    [Inject]
    private IJSRuntime Js { get; set; } = default!;

    #endregion Services

    #region Rendering

    /// <summary>
    /// The window is driven by IsVisible; handlers are created with this component as receiver, so
    /// Blazor re-renders it after each one without an explicit StateHasChanged.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TelerikWindow>(0);
        builder.AddComponentParameter(1, "Modal", true);
        builder.AddComponentParameter(2, "PersistContent", false);
        builder.AddComponentParameter(3, "Width", "480px");
        builder.AddComponentParameter(4, "Visible", IsVisible);
        // Writes the window's own visibility changes back into IsVisible so the next render does
        // not reopen it.
        builder.AddComponentParameter(5, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => IsVisible = value));
        builder.AddAttribute(6, "WindowTitle", (RenderFragment)(title =>
        {
            title.AddMarkupContent(7, "Feedback senden");
        }));
        builder.AddAttribute(8, "WindowActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<WindowAction>(9);
            actions.AddComponentParameter(10, "Title", "Schließen");
            actions.AddComponentParameter(11, "Icon", (object)SvgIcon.X);
            actions.AddComponentParameter(12, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancelClick));
            actions.CloseComponent();
        }));
        // Content is built by a separate method so the conditional screenshot, attachment and
        // error blocks can be rendered from current field values on each render.
        builder.AddAttribute(13, "WindowContent", (RenderFragment)BuildWindowContent);
        builder.CloseComponent();
    }

    private void BuildWindowContent(RenderTreeBuilder content)
    {
        content.OpenElement(14, "div");
        content.AddAttribute(15, "style", "padding:16px;");

        content.OpenElement(16, "div");
        content.AddAttribute(17, "style", "margin-bottom:12px;");
        content.AddMarkupContent(18, "<label style=\"display:block; margin-bottom:4px; font-weight:600;\">Name *</label>");
        content.OpenComponent<TelerikTextBox>(19);
        content.AddComponentParameter(20, "Id", "feedback-name");
        content.AddComponentParameter(21, "Width", "100%");
        content.AddComponentParameter(22, "Value", _name);
        // Each keystroke commit writes straight into the field that OnSendClick later validates;
        // no form model is involved.
        content.AddComponentParameter(23, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _name = value));
        // Supplies the expression that @bind-Value would otherwise generate, identifying the bound
        // field to the Telerik input.
        content.AddComponentParameter(24, "ValueExpression", (Expression<Func<string>>)(() => _name));
        content.CloseComponent();
        content.CloseElement();

        content.OpenElement(26, "div");
        content.AddAttribute(27, "style", "margin-bottom:12px;");
        content.AddMarkupContent(28, "<label style=\"display:block; margin-bottom:4px; font-weight:600;\">E-Mail</label>");
        content.OpenComponent<TelerikTextBox>(29);
        content.AddComponentParameter(30, "Id", "feedback-email");
        content.AddComponentParameter(31, "Width", "100%");
        content.AddComponentParameter(32, "Value", _email);
        content.AddComponentParameter(33, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _email = value));
        content.AddComponentParameter(34, "ValueExpression", (Expression<Func<string>>)(() => _email));
        content.CloseComponent();
        content.CloseElement();

        content.OpenElement(36, "div");
        content.AddAttribute(37, "style", "margin-bottom:12px;");
        content.AddMarkupContent(38, "<label style=\"display:block; margin-bottom:4px; font-weight:600;\">Nachricht *</label>");
        content.OpenComponent<TelerikTextArea>(39);
        content.AddComponentParameter(40, "Id", "feedback-message");
        content.AddComponentParameter(41, "Width", "100%");
        content.AddComponentParameter(42, "Rows", (int?)5);
        content.AddComponentParameter(43, "ResizeMode", (TextAreaResizeMode?)TextAreaResizeMode.None);
        content.AddComponentParameter(44, "Value", _message);
        content.AddComponentParameter(45, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _message = value));
        content.AddComponentParameter(46, "ValueExpression", (Expression<Func<string>>)(() => _message));
        content.CloseComponent();
        content.CloseElement();

        // Only shown when ShowAsync received a screenshot and it has not been removed since.
        if (_screenshotDataUrl is not null)
        {
            content.OpenElement(47, "div");
            content.AddAttribute(48, "id", "feedback-screenshot");
            content.AddAttribute(49, "style", "margin-bottom:12px;");
            content.AddMarkupContent(50, "<label style=\"display:block; margin-bottom:4px; font-weight:600;\">Screenshot</label>");
            content.OpenElement(51, "img");
            content.AddAttribute(52, "src", _screenshotDataUrl);
            content.AddAttribute(53, "alt", "Automatisch erstellter Screenshot");
            content.AddAttribute(54, "style", "display:block; max-width:100%; max-height:140px; margin-bottom:6px; border:1px solid var(--kendo-color-border-alt);");
            content.CloseElement();
            content.OpenComponent<TelerikButton>(56);
            content.AddComponentParameter(57, "Id", "feedback-remove-screenshot");
            content.AddComponentParameter(58, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RemoveScreenshot));
            content.AddAttribute(59, "ChildContent", (RenderFragment)(button =>
            {
                button.AddMarkupContent(60, "Screenshot entfernen");
            }));
            content.CloseComponent();
            content.CloseElement();
        }

        content.OpenElement(61, "div");
        content.AddAttribute(62, "style", "margin-bottom:12px;");
        content.AddMarkupContent(63, "<label style=\"display:block; margin-bottom:4px; font-weight:600;\">Weitere Bilder (maximal 3, je 5 MB)</label>");
        content.OpenComponent<TelerikFileSelect>(64);
        content.AddComponentParameter(65, "Id", "feedback-files");
        content.AddComponentParameter(66, "AllowedExtensions", AllowedExtensions);
        content.AddComponentParameter(67, "MaxFileSize", (long?)MaxFileSize);
        content.AddComponentParameter(68, "Multiple", true);
        content.AddComponentParameter(69, "OnSelect", EventCallback.Factory.Create<FileSelectEventArgs>(this, OnSelectHandler));
        // Stored so ClearFileSelect can reset the picker's file list after selections and on
        // reopening.
        content.AddComponentReferenceCapture(70, value => _fileSelect = (TelerikFileSelect)value);
        content.CloseComponent();

        // One row per accepted image, listed in the order they were added.
        foreach (var attachment in _attachments)
        {
            content.OpenElement(71, "div");
            content.AddAttribute(72, "style", "display:flex; align-items:center; justify-content:space-between; gap:8px; margin-top:6px;");
            // Keys rows by Id so that removing a middle entry lets Blazor drop exactly that row
            // instead of re-matching rows by position.
            content.SetKey(attachment.Id);
            content.OpenElement(73, "span");
            content.AddAttribute(74, "style", "overflow:hidden; text-overflow:ellipsis; white-space:nowrap;");
            content.AddContent(75, attachment.FileName);
            content.CloseElement();
            content.OpenComponent<TelerikButton>(77);
            // The lambda captures this iteration's attachment, so each button removes only its own
            // entry.
            content.AddComponentParameter(78, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveAttachment(attachment.Id)));
            content.AddAttribute(79, "ChildContent", (RenderFragment)(button =>
            {
                button.AddContent(80, "Entfernen");
            }));
            content.CloseComponent();
            content.CloseElement();
        }

        content.CloseElement();

        // Picker problems are shown separately and stay until the next selection or a removal.
        if (!string.IsNullOrEmpty(_attachmentError))
        {
            content.OpenElement(81, "div");
            content.AddAttribute(82, "id", "feedback-attachment-error");
            content.AddAttribute(83, "style", "color:#d32f2f; margin-bottom:12px; font-size:0.9em;");
            content.AddContent(84, _attachmentError);
            content.CloseElement();
        }

        if (!string.IsNullOrEmpty(_errorMessage))
        {
            content.OpenElement(85, "div");
            content.AddAttribute(86, "id", "feedback-error");
            content.AddAttribute(87, "style", "color:#d32f2f; margin-bottom:12px; font-size:0.9em;");
            content.AddContent(88, _errorMessage);
            content.CloseElement();
        }

        content.OpenElement(89, "div");
        content.AddAttribute(90, "style", "display:flex; justify-content:flex-end; gap:8px;");
        content.OpenComponent<TelerikButton>(91);
        content.AddComponentParameter(92, "Id", "feedback-send");
        content.AddComponentParameter(93, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnSendClick));
        content.AddComponentParameter(94, "ThemeColor", "primary");
        content.AddAttribute(95, "ChildContent", (RenderFragment)(button =>
        {
            button.AddMarkupContent(96, "Senden");
        }));
        content.CloseComponent();
        content.OpenComponent<TelerikButton>(98);
        content.AddComponentParameter(99, "Id", "feedback-cancel");
        content.AddComponentParameter(100, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancelClick));
        content.AddAttribute(101, "ChildContent", (RenderFragment)(button =>
        {
            button.AddContent(102, "Abbrechen");
        }));
        content.CloseComponent();
        content.CloseElement();

        content.CloseElement();
    }

    #endregion Rendering

    #region Public Methods

    /// <summary>
    /// Resets everything left from the previous opening, so a dialog closed by Cancel or by sending
    /// starts empty. Only the screenshot comes from args.
    /// </summary>
    public Task ShowAsync(FeedbackWindowArgs args)
    {
        _name = string.Empty;
        _email = string.Empty;
        _message = string.Empty;
        _errorMessage = string.Empty;
        _attachmentError = string.Empty;
        _screenshot = args.Screenshot;
        // The bytes are always labelled PNG for the preview, matching the image/png type used when
        // sending.
        _screenshotDataUrl = _screenshot is null ? null : "data:image/png;base64," + Convert.ToBase64String(_screenshot);
        _attachments.Clear();
        // Empties the picker so files picked during an earlier opening are not reported again.
        ClearFileSelect();
        IsVisible = true;
        return Task.CompletedTask;
    }

    #endregion Public Methods

    #region Private Methods

    /// <summary>
    /// Clearing both fields hides the preview and makes OnSendClick skip the screenshot attachment.
    /// </summary>
    private Task RemoveScreenshot()
    {
        _screenshot = null;
        _screenshotDataUrl = null;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Each call starts with a fresh error and checks the picked files in order, count first, then
    /// size, then extension. Only the last failure message survives. At the limit the loop stops,
    /// so later files are neither checked nor reported. Example: with 2 images kept and 3 picked,
    /// the first valid one is added (count 3), the second hits the limit and the third is never
    /// looked at.
    /// </summary>
    private async Task OnSelectHandler(FileSelectEventArgs args)
    {
        _attachmentError = string.Empty;

        foreach (var file in args.Files)
        {
            if (_attachments.Count >= MaxExtraAttachments)
            {
                _attachmentError = "Es können höchstens drei zusätzliche Bilder angehängt werden.";
                break;
            }

            if (file.Size > MaxFileSize)
            {
                _attachmentError = "Eine Datei ist größer als 5 MB.";
                continue;
            }

            // Normalizes so "PNG", ".Png" and ".png" all become ".png" before the lookup.
            var extension = file.Extension.StartsWith('.') ? file.Extension.ToLowerInvariant() : "." + file.Extension.ToLowerInvariant();
            if (!AllowedExtensions.Contains(extension))
            {
                _attachmentError = "Es sind nur PNG- und JPEG-Dateien erlaubt.";
                continue;
            }

            // The whole file is buffered because the attachment keeps a byte array; the size check
            // above bounds it at 5 MB.
            await using var stream = new MemoryStream();
            await file.Stream.CopyToAsync(stream);

            // A new Guid identifies the entry, so two files with the same name can still be
            // removed one at a time.
            _attachments.Add(new FeedbackAttachment(
                Guid.NewGuid(),
                file.Name,
                extension is ".jpg" or ".jpeg" ? "image/jpeg" : "image/png",
                stream.ToArray()));
        }

        // Clears the picker's list after handling, so the next selection reports only newly picked
        // files.
        ClearFileSelect();
    }

    private void RemoveAttachment(Guid id)
    {
        // Removes by Id; an unknown Id leaves the list unchanged.
        _attachments.RemoveAll(attachment => attachment.Id == id);
        // A removal frees a slot, so an earlier limit or type message no longer applies.
        _attachmentError = string.Empty;
    }

    // Setzt die interne Auswahlliste des TelerikFileSelect zurück, so dass bereits übernommene Dateien
    // bei der nächsten Auswahl nicht erneut erfasst werden.
    private void ClearFileSelect()
    {
        if (_fileSelect is not null)
        {
            _fileSelect.Files = new List<FileSelectFileInfo>();
        }
    }

    /// <summary>
    /// Checks run in order name, message, e-mail; the first failure sets _errorMessage and returns
    /// with the dialog still open and nothing sent.
    /// </summary>
    private async Task OnSendClick()
    {
        if (string.IsNullOrWhiteSpace(_name))
        {
            _errorMessage = "Bitte geben Sie Ihren Namen ein.";
            return;
        }

        if (string.IsNullOrWhiteSpace(_message))
        {
            _errorMessage = "Bitte geben Sie eine Nachricht ein.";
            return;
        }

        // Die E-Mail-Adresse wird angegeben, wenn man eine Antwort erhalten möchte. Sie ist daher optional, muss
        // dann aber gültig sein, damit keine unbrauchbare Adresse übertragen wird.
        const string emailInvalidMessage = "Bitte geben Sie eine gültige E-Mail-Adresse ein.";
        // A blank address is allowed. A non-blank one must parse as a MailAddress and its host
        // must contain a dot, so an address whose host has no dot is refused.
        if (!string.IsNullOrWhiteSpace(_email)
            && (!MailAddress.TryCreate(_email.Trim(), out var address) || !address.Host.Contains('.')))
        {
            _errorMessage = emailInvalidMessage;
            return;
        }

        // Clears an earlier validation message before the send attempt.
        _errorMessage = string.Empty;

        string resultMessage;
        try
        {
            // Trimmed like name and message; a blank field becomes null so no contact address is
            // sent.
            var email = string.IsNullOrWhiteSpace(_email) ? null : _email.Trim();
            var feedback = new SentryFeedback(
                message: _message.Trim(),
                contactEmail: email,
                name: _name.Trim());

            // The screenshot and every extra image travel as event attachments in the hint, each
            // with its own content type.
            var hint = new SentryHint();
            if (_screenshot is not null)
            {
                hint.AddAttachment(_screenshot, "screenshot.png", AttachmentType.Default, "image/png");
            }

            foreach (var attachment in _attachments)
            {
                hint.AddAttachment(attachment.Content, attachment.FileName, AttachmentType.Default, attachment.ContentType);
            }

            // The scope callback tags only this capture with its source; the outcome comes back
            // through result.
            SentrySdk.CaptureFeedback(
                feedback,
                out var result,
                scope => scope.SetTag("feedback.source", "titlebar"),
                hint);

            // Success and a disabled hub get their own texts; every other result gets the generic
            // retry text.
            resultMessage = result switch
            {
                CaptureFeedbackResult.Success => "Vielen Dank für Ihr Feedback!",
                CaptureFeedbackResult.DisabledHub => "Feedback wurde nicht übertragen (Sentry ist in dieser Version deaktiviert).",
                _ => "Feedback konnte nicht übertragen werden. Bitte versuchen Sie es später erneut.",
            };
        }
        catch
        {
            resultMessage = "Feedback konnte nicht übertragen werden. Bitte versuchen Sie es später erneut.";
        }

        // Reached after every send attempt that passed validation, so the window closes on failure
        // too and the outcome is reported only through the message.
        IsVisible = false;
        await StateProvider.NotifyAsync(StateProvider, resultMessage);
    }

    /// <summary>
    /// Closes without clearing input; ShowAsync resets the fields on the next opening.
    /// </summary>
    private Task OnCancelClick()
    {
        IsVisible = false;
        return Task.CompletedTask;
    }

    #endregion Private Methods

    /// <summary>
    /// Id gives each entry its identity for removal and row keys; ContentType is "image/jpeg" or
    /// "image/png", chosen from the extension.
    /// </summary>
    private sealed record FeedbackAttachment(Guid Id, string FileName, string ContentType, byte[] Content);
}
