/*
 * Collects metadata values for one or more dropped documents by resolving the drop target on the
 * server, creating a profile card model for the returned template object and showing it in a modal
 * window. In that window the user edits the shared values (entry "*") and, optionally, per-file
 * overrides. CollectAsync drives the whole flow: it cancels any earlier collection, resolves the
 * target, and then DisplayProfileCardAsync opens the window and awaits a TaskCompletionSource that
 * the OK, cancel and close handlers resolve. Display state lives in fields shared by the awaiting
 * call and the UI handlers, so a newer CollectAsync call first ends the older display as
 * Superseded. Every call finishes in CollectAsync's finally block, which cancels the template,
 * detaches the card and disposes the model, in that order.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PririDex.Common.BaCop;
using PririDex.Common.Dialog;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.ProfileCard;
using PririDex.SharedComponents.ProfileCard.Model;
using System.Text.Json;
using System.Web;
using Telerik.Blazor.Components;
using Exception = System.Exception;

namespace PririDex.SharedComponents.Controls
{
    public class DropDocumentsWindow : SeltavanBaseWindow
    {
        /// <summary>
        /// Grace period that WaitForDisplayReadyAsync gives the ready signal once the adoption
        /// token has been cancelled; when it runs out, the wait is logged and treated as completed.
        /// </summary>
        private static readonly TimeSpan _displayAdoptionShutdownTimeout = TimeSpan.FromSeconds(30);
        private PririDex.SharedComponents.ProfileCard.ProfileCard _profileCard;
        /// <summary>
        /// Source of the collection now running. CollectAsync cancels it when a new collection
        /// starts, and clears it only while it still holds its own source.
        /// </summary>
        private CancellationTokenSource _collectionCancellation;
        /// <summary>
        /// The model whose data the selector, OK handler and edit prompt read and write.
        /// </summary>
        private ProfileCardModel _displayedProfileCardModel;
        /// <summary>
        /// Marks which collection owns the display; DetachProfileCardAsync resets the window only
        /// when called with this same model.
        /// </summary>
        private ProfileCardModel _headlessProfileCardModel;
        private int _displayClassId;
        private string _displayTemplateObjectKey;
        /// <summary>
        /// Resolved once by the first of accept, cancel, close, supersede or detach; TrySetResult
        /// makes every later completion a no-op.
        /// </summary>
        private TaskCompletionSource<(DropCollectOutcome Outcome, Dictionary<string, Dictionary<string, object>> FileValues)> _displayCompletion;
        /// <summary>
        /// Awaited by DisplayProfileCardAsync before it decides on the edit prompt; the shown code
        /// sets it to true on supersede and detach.
        /// </summary>
        private TaskCompletionSource<bool> _displayReady;
        /// <summary>
        /// Files of the current collection, copied with ToArray in CollectAsync, so the selector
        /// does not follow later changes to the caller's list.
        /// </summary>
        private IReadOnlyList<(string Key, string FileName)> _files = Array.Empty<(string, string)>();
        /// <summary>
        /// Edited values per entry: "*" holds the shared values, and each file key holds that
        /// file's full value set, created from "*" the first time that file is selected.
        /// </summary>
        private Dictionary<string, Dictionary<string, object>> _entryValues = new();
        /// <summary>
        /// "*" means the shared "alle Dokumente" entry is shown in the card.
        /// </summary>
        private string _selectedEntryKey = "*";
        /// <summary>
        /// True while a display is pending; CompletePendingDisplayForSupersede uses it to decide
        /// whether an older display must be ended.
        /// </summary>
        private bool _renderProfileCard;
        private CancellationToken _displayCancellationToken;
        /// <summary>
        /// Linked source for the current display; cancelling it stops the wait for the ready signal
        /// without cancelling the collection itself.
        /// </summary>
        private CancellationTokenSource _displayAdoptionCancellation;
        /// <summary>
        /// Compares models by reference, so two models with equal content are still tracked
        /// separately.
        /// </summary>
        private readonly Dictionary<ProfileCardModel, Task> _headlessTemplateCancellationTasks = new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// Maps a collection's model to a model rendered in its place; keyed by reference like the
        /// dictionary above.
        /// </summary>
        private readonly Dictionary<ProfileCardModel, ProfileCardModel> _renderedProfileCardModels = new(ReferenceEqualityComparer.Instance);

        [Inject] private PririDex.Common.Icons.IImageCacheService ImageCacheService { get; set; }
        [Inject] private IHelperService HelperService { get; set; }
        [Inject] private ICameraService CameraService { get; set; }
        [Inject] private PririDex.SharedComponents.Loading.SplashScreenHandler Splash { get; set; }
        [Inject] private MemoryLogger Logger { get; set; }
        [Inject] private PririDex.Common.DisplaySettings.ThemeFactory ThemesFactory { get; set; }
        [Inject] private PririDex.SharedComponents.Application.MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; }
        [Inject] private OptionsWindowHandler OptionsWindowHandling { get; set; }
        [Inject] private PririDex.SharedComponents.Services.ClipboardService ClipboardService { get; set; }
        [Inject] private PririDex.Common.Objects.Seltavan.BasicObjectManager Bom { get; set; }
        [Inject] private PririDex.Common.Infrastructure.ISeltavanClientClient SeltavanClient { get; set; }
        [Inject] private IJSRuntime Js { get; set; }

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // The styles give the window content a bounded flex column, so the card fills the
            // space beside the selector or above the action buttons.
            __builder.AddMarkupContent(0, "<style>\r\n    /* The ProfileCard uses percentage heights, so every dialog host in its chain must provide a bounded flex viewport. */\r\n    .drop-documents-window .k-window-content {\r\n        display: flex;\r\n        flex-direction: column;\r\n        overflow: hidden;\r\n    }\r\n\r\n    .drop-documents-window-content {\r\n        display: flex;\r\n        flex: 1 1 auto;\r\n        flex-direction: column;\r\n        min-height: 0;\r\n    }\r\n\r\n    .drop-documents-window-selector-layout {\r\n        display: flex;\r\n        flex: 1 1 auto;\r\n        gap: 12px;\r\n        min-height: 0;\r\n    }\r\n\r\n    .drop-documents-window-selector {\r\n        display: grid;\r\n        flex: 0 0 240px;\r\n        grid-template-rows: auto minmax(0, 1fr);\r\n        min-height: 0;\r\n        border: 1px solid var(--kendo-color-border-alt, #d9d9d9);\r\n        border-radius: 4px;\r\n    }\r\n\r\n    .drop-documents-window-selector-header {\r\n        padding: 10px 12px;\r\n        font-weight: 600;\r\n        border-bottom: 1px solid var(--kendo-color-border-alt, #d9d9d9);\r\n    }\r\n\r\n    .drop-documents-window-file-list {\r\n        display: grid;\r\n        align-content: start;\r\n        overflow-y: auto;\r\n    }\r\n\r\n    .drop-documents-window-file-entry {\r\n        width: 100%;\r\n        padding: 10px 12px;\r\n        color: inherit;\r\n        text-align: left;\r\n        background: transparent;\r\n        border: 0;\r\n        border-bottom: 1px solid var(--kendo-color-border-alt, #d9d9d9);\r\n    }\r\n\r\n    .drop-documents-window-file-entry:hover {\r\n        background: var(--kendo-color-base-hover, #f3f3f3);\r\n    }\r\n\r\n    .drop-documents-window-file-entry-selected {\r\n        color: var(--kendo-color-on-primary, #ffffff);\r\n        font-weight: 600;\r\n        background: var(--kendo-color-primary, #1976d2);\r\n    }\r\n\r\n    .drop-documents-window-file-entry-selected:hover {\r\n        background: var(--kendo-color-primary-hover, #1565c0);\r\n    }\r\n\r\n    .drop-documents-window-content > .sm-profilecard,\r\n    .drop-documents-window-selector-layout > .sm-profilecard {\r\n        flex: 1 1 auto;\r\n        min-height: 0;\r\n    }\r\n\r\n    .drop-documents-window-actions {\r\n        display: flex;\r\n        flex: 0 0 auto;\r\n        align-items: center;\r\n        justify-content: flex-end;\r\n        gap: 10px;\r\n        padding-top: 8px;\r\n    }\r\n</style>\r\n\r\n");
            // Full-size modal window. PersistContent false removes the content while the window is
            // hidden, and VisibleChanged routes closing through OnWindowVisibleChanged.
            __builder.OpenComponent<TelerikWindow>(1);
            __builder.AddComponentParameter(2, "Class", "drop-documents-window");
            __builder.AddComponentParameter(3, "Width", "100%");
            __builder.AddComponentParameter(4, "Height", "100%");
            __builder.AddComponentParameter(5, "Visible", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(this.IsVisible));
            __builder.AddComponentParameter(6, "VisibleChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<bool>>(EventCallback.Factory.Create<bool>(this, new Func<bool, Task>(OnWindowVisibleChanged))));
            __builder.AddComponentParameter(7, "Modal", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            __builder.AddComponentParameter(8, "PersistContent", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(false));
            __builder.AddAttribute(9, "WindowContent", (RenderFragment)((__builder2) =>
            {
                // The content, and with it the ProfileCard, exists only while the window is
                // visible; handlers check _profileCard for null before using it.
                if (IsVisible)
                {
                    __builder2.OpenElement(10, "div");
                    __builder2.AddAttribute(11, "class", "drop-documents-window-content");
                    // The document selector appears only for two or more files. With zero or one
                    // file the card is rendered alone and edits only the shared "*" entry.
                    if (_files.Count > 1)
                    {
                        __builder2.OpenElement(12, "div");
                        __builder2.AddAttribute(13, "class", "drop-documents-window-selector-layout");
                        __builder2.OpenElement(14, "aside");
                        __builder2.AddAttribute(15, "class", "drop-documents-window-selector");
                        __builder2.AddAttribute(16, "aria-label", "Dokumentauswahl");
                        __builder2.AddMarkupContent(17, "<div class=\"drop-documents-window-selector-header\">Dokumente</div>\r\n                            ");
                        __builder2.OpenElement(18, "div");
                        __builder2.AddAttribute(19, "class", "drop-documents-window-file-list");
                        __builder2.OpenElement(20, "button");
                        __builder2.AddAttribute(21, "type", "button");
                        // This first button selects the shared entry "*"; its selected style and
                        // aria-pressed follow _selectedEntryKey.
                        __builder2.AddAttribute(22, "class", "drop-documents-window-file-entry " + (_selectedEntryKey == "*" ? "drop-documents-window-file-entry-selected" : string.Empty));
                        __builder2.AddAttribute(23, "aria-pressed", _selectedEntryKey == "*" ? "true" : "false");
                        __builder2.AddAttribute<MouseEventArgs>(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(() =>
                        {
                            return SwitchEntryAsync("*");
                        })));
                        __builder2.AddContent(25, "alle Dokumente");
                        __builder2.CloseElement();
                        for (int i = 0; i < _files.Count; i++)
                        {
                            // Copied into a local so each button's click lambda switches to its
                            // own file key.
                            var file = _files[i];
                            __builder2.OpenElement(26, "button");
                            __builder2.AddAttribute(27, "type", "button");
                            __builder2.AddAttribute(28, "class", "drop-documents-window-file-entry " + (file.Key == _selectedEntryKey ? "drop-documents-window-file-entry-selected" : string.Empty));
                            __builder2.AddAttribute(29, "aria-pressed", file.Key == _selectedEntryKey ? "true" : "false");
                            __builder2.AddAttribute<MouseEventArgs>(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(() =>
                            {
                                return SwitchEntryAsync(file.Key);
                            })));
                            // Buttons are keyed by list index, so the renderer matches them by
                            // position across re-renders.
                            __builder2.SetKey(i);
                            __builder2.AddContent(31, file.FileName);
                            __builder2.CloseElement();
                        }
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(32, "\r\n\r\n                        ");
                        __builder2.OpenComponent<global::PririDex.SharedComponents.ProfileCard.ProfileCard>(33);
                        // Both layouts capture the card into _profileCard, which SwitchEntryAsync
                        // and the OK handler use to refresh it after changing model data.
                        __builder2.AddComponentReferenceCapture(34, __value =>
                        {
                            _profileCard = (PririDex.SharedComponents.ProfileCard.ProfileCard)__value;
                        });
                        __builder2.CloseComponent();
                        __builder2.CloseElement();
                    }
                    else
                    {
                        __builder2.OpenComponent<global::PririDex.SharedComponents.ProfileCard.ProfileCard>(35);
                        __builder2.AddComponentReferenceCapture(36, __value =>
                        {
                            _profileCard = (PririDex.SharedComponents.ProfileCard.ProfileCard)__value;
                        });
                        __builder2.CloseComponent();
                    }
                    __builder2.CloseElement();
                    __builder2.OpenElement(37, "div");
                    __builder2.AddAttribute(38, "class", "drop-documents-window-actions");
                    // OK validates and commits every entry; the "Abbrechen" button below completes
                    // with Cancel.
                    __builder2.OpenComponent<global::PririDex.SharedComponents.Controls.CoButton>(39);
                    __builder2.AddComponentParameter(40, "Caption", "Ok");
                    __builder2.AddComponentParameter(41, "ImageFile", "check.ico");
                    __builder2.AddComponentParameter(42, "Width", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(150));
                    __builder2.AddComponentParameter(43, "Height", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(32));
                    __builder2.AddComponentParameter(44, "ButtonIconPosition", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<PririDex.SharedComponents.ProfileCard.Settings.IconPosition>(PririDex.SharedComponents.ProfileCard.Settings.IconPosition.Left));
                    __builder2.AddComponentParameter(45, "ButtonTextPosition", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<PririDex.SharedComponents.ProfileCard.Settings.TextPosition>(PririDex.SharedComponents.ProfileCard.Settings.TextPosition.Center));
                    __builder2.AddComponentParameter(46, "OnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<MouseEventArgs>>(EventCallback.Factory.Create<MouseEventArgs>(this, new Func<MouseEventArgs, Task>(OnAcceptClickHandler))));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(47, "\r\n                ");
                    __builder2.OpenComponent<global::PririDex.SharedComponents.Controls.CoButton>(48);
                    __builder2.AddComponentParameter(49, "Caption", "Abbrechen");
                    __builder2.AddComponentParameter(50, "ImageFile", "forbidden.ico");
                    __builder2.AddComponentParameter(51, "Width", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(150));
                    __builder2.AddComponentParameter(52, "Height", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(32));
                    __builder2.AddComponentParameter(53, "ButtonIconPosition", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<PririDex.SharedComponents.ProfileCard.Settings.IconPosition>(PririDex.SharedComponents.ProfileCard.Settings.IconPosition.Left));
                    __builder2.AddComponentParameter(54, "ButtonTextPosition", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<PririDex.SharedComponents.ProfileCard.Settings.TextPosition>(PririDex.SharedComponents.ProfileCard.Settings.TextPosition.Center));
                    __builder2.AddComponentParameter(55, "OnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<MouseEventArgs>>(EventCallback.Factory.Create<MouseEventArgs>(this, new Func<MouseEventArgs, Task>(OnCancelClickHandler))));
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                }
            }));
            __builder.CloseComponent();
        }

        /// <summary>
        /// Returns Proceed with values per entry key, Cancel when the user aborts, and Superseded
        /// when a newer call cancels this one. It returns SilentFallback when the response is blank
        /// or not valid JSON, when the message lacks a class or key, when the class has no card or
        /// model data, or when any other exception occurs.
        /// </summary>
        public async Task<(DropCollectOutcome Outcome, Dictionary<string, Dictionary<string, object>> FileValues)> CollectAsync(string targetObjectKey, IReadOnlyList<(string Key, string FileName)> files)
        {
            // The previous collection is cancelled first, so its pending awaits throw and its
            // display ends as Superseded before this call takes over the shared fields.
            _collectionCancellation?.Cancel();
            CompletePendingDisplayForSupersede();
            var cancellationSource = new CancellationTokenSource();
            var cancellationToken = cancellationSource.Token;
            _collectionCancellation = cancellationSource;
            _files = files.ToArray();
            ProfileCardModel profileCardModel = null;
            string templateObjectKey = null;
            int? logClassId = null;
            // Default result; every branch below replaces it.
            var result = (Outcome: DropCollectOutcome.SilentFallback, FileValues: (Dictionary<string, Dictionary<string, object>>)null);

            try
            {
                try
                {
                    // Asks the server through BacopHelper to resolve the drop target; a blank
                    // response means there is no card to show.
                    var response = await BacopHelper.SendMessage(
                        StateProvider, SeltavanClient, "ResolveDragDropTarget", targetObjectKey, string.Empty, true);
                    // Checked after each await: a newer CollectAsync may have cancelled this
                    // source meanwhile, and the throw is turned into Superseded below.
                    cancellationToken.ThrowIfCancellationRequested();

                    if (!string.IsNullOrWhiteSpace(response))
                    {
                        AddObjectWindowMessage message;
                        try
                        {
                            message = JsonSerializer.Deserialize<AddObjectWindowMessage>(response);
                        }
                        catch (JsonException)
                        {
                            // Returning here still runs the finally block below.
                            return (DropCollectOutcome.SilentFallback, null);
                        }

                        // Needs a positive class id and a non-blank template key; for example,
                        // ClassId 0 or an empty ObjectNewKey falls through to SilentFallback.
                        if (message?.ClassId is int classId && classId > 0 && !string.IsNullOrWhiteSpace(message.ObjectNewKey))
                        {
                            // Set here so that failures from this point on are logged and captured
                            // with the class id.
                            logClassId = classId;
                            templateObjectKey = message.ObjectNewKey;
                            var classManager = StateProvider.GetClassManager();
                            var profileCard = await PririDex.SharedComponents.ProfileCard.ProfileCard
                                .GetProfileCard(StateProvider, classId);
                            cancellationToken.ThrowIfCancellationRequested();

                            if (classManager is not null && profileCard is not null)
                            {
                                profileCardModel = new ProfileCardModel(
                                    StateProvider, classManager, profileCard,
                                    SeltavanClient, Bom, classId);
                                // Creates the template object from the key; the finally block
                                // later cancels it through templateObjectKey.
                                await profileCardModel.CreateObjectAsync(templateObjectKey);
                                cancellationToken.ThrowIfCancellationRequested();

                                if (profileCardModel.ObjDataModel != null)
                                {
                                    // Waits until the window is resolved or this collection is
                                    // cancelled.
                                    result = await DisplayProfileCardAsync(profileCardModel, classId, templateObjectKey, cancellationToken);
                                }
                                else
                                {
                                    result = (DropCollectOutcome.SilentFallback, (Dictionary<string, Dictionary<string, object>>)null);
                                }
                            }
                            else
                            {
                                result = (DropCollectOutcome.SilentFallback, (Dictionary<string, Dictionary<string, object>>)null);
                            }
                        }
                        else
                        {
                            result = (DropCollectOutcome.SilentFallback, (Dictionary<string, Dictionary<string, object>>)null);
                        }
                    }
                    else
                    {
                        result = (DropCollectOutcome.SilentFallback, (Dictionary<string, Dictionary<string, object>>)null);
                    }
                }
                catch (OperationCanceledException) when (cancellationSource.IsCancellationRequested)
                {
                    // The filter maps only cancellation of this call's own source to Superseded;
                    // any other OperationCanceledException reaches the general handler and becomes
                    // a logged SilentFallback.
                    result = (DropCollectOutcome.Superseded, (Dictionary<string, Dictionary<string, object>>)null);
                }
                catch (Exception exception)
                {
                    Log4NetLogger.Debug(typeof(DropDocumentsWindow), "CollectAsync failed", exception);
                    ProfileCardTelemetry.Capture(exception, "DropDocumentsWindow.CollectAsync", logClassId);
                    result = (DropCollectOutcome.SilentFallback, (Dictionary<string, Dictionary<string, object>>)null);
                }

                return result;
            }
            finally
            {
                // Cleanup order: pick the model whose update mode to cancel, await any pending
                // headless template cancellation, cancel the template, detach the card, then
                // dispose the model. Each step logs and swallows its own failure, so a cleanup
                // error can't replace the result returned above.
                ProfileCardModel adoptedModel = null;
                if (profileCardModel is not null)
                {
                    // If another model was recorded as rendered in place of this one, that adopted
                    // model is the one cancelled.
                    _renderedProfileCardModels.Remove(profileCardModel, out adoptedModel);
                }
                var modelToCleanUp = profileCardModel;
                if (adoptedModel is not null)
                {
                    modelToCleanUp = adoptedModel;
                }
                else if (ReferenceEquals(_headlessProfileCardModel, profileCardModel))
                {
                    // While this collection still owns the display, the displayed model is
                    // cancelled, falling back to this model.
                    modelToCleanUp = _displayedProfileCardModel ?? profileCardModel;
                }
                // A headless template cancellation stored for this model is removed and awaited
                // before the template is cancelled here; its failure is only logged.
                if (profileCardModel is not null && _headlessTemplateCancellationTasks.Remove(profileCardModel, out var templateCancellation))
                {
                    try
                    {
                        await templateCancellation;
                    }
                    catch (Exception exception)
                    {
                        LogCleanupFailure(exception, "DropDocumentsWindow.HeadlessTemplateCancellation", logClassId);
                    }
                }

                try
                {
                    // CancelTemplateAsync also cancels the server-side template by key, even if
                    // cancelling the model throws.
                    await CancelTemplateAsync(modelToCleanUp, templateObjectKey);
                }
                catch (Exception exception)
                {
                    LogCleanupFailure(exception, "DropDocumentsWindow.CancelTemplateAsync", logClassId);
                }
                finally
                {
                    try
                    {
                        // Runs in a finally so the window state is reset even when template
                        // cancellation fails.
                        await DetachProfileCardAsync(profileCardModel);
                    }
                    catch (Exception exception)
                    {
                        LogCleanupFailure(exception, "DropDocumentsWindow.DetachProfileCardAsync", logClassId);
                    }
                    finally
                    {
                        try
                        {
                            // Disposal comes last, after the model is no longer displayed.
                            profileCardModel?.Dispose();
                        }
                        catch (Exception exception)
                        {
                            LogCleanupFailure(exception, "DropDocumentsWindow.Dispose", logClassId);
                        }
                    }
                }

                // A newer call may already have stored its own source here; clearing only this
                // call's source keeps the newer collection cancellable.
                if (ReferenceEquals(_collectionCancellation, cancellationSource))
                {
                    _collectionCancellation = null;
                }
                cancellationSource.Dispose();
            }
        }

        /// <summary>
        /// Shows a Yes/No question asking whether to edit the document data before saving, and
        /// returns the answer. The callback completes a TaskCompletionSource created with
        /// RunContinuationsAsynchronously, so the awaiting code does not run inline inside the
        /// message box callback. WaitAsync ends the wait with OperationCanceledException if the
        /// collection is cancelled before the user answers.
        /// </summary>
        private async Task<DialogResult> ShowEditPromptAsync(SmMessageBox messageBox, CancellationToken cancellationToken)
        {
            var completion = new TaskCompletionSource<DialogResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            await messageBox.ShowMessageBoxAsync(
                "Möchten Sie die Dokument-Daten vor dem Speichern bearbeiten?",
                MessageType.Question,
                MessageBoxButtons.YesNo,
                null,
                result =>
                {
                    completion.TrySetResult(result);
                    return Task.CompletedTask;
                });

            return await completion.Task.WaitAsync(cancellationToken);
        }

        /// <summary>
        /// Returns a new dictionary without null values and without strings that are empty or
        /// whitespace; all other values stay. For example, {A: null, B: " ", C: 0, D: "x"} gives
        /// {C: 0, D: "x"}. The input is not changed.
        /// </summary>
        private static Dictionary<string, object> FilterEmptyValues(Dictionary<string, object> values)
        {
            return values
                .Where(value => value.Value is not null &&
                    (value.Value is not string text || !string.IsNullOrWhiteSpace(text)))
                .ToDictionary(value => value.Key, value => value.Value);
        }

        /// <summary>
        /// Shows the window for the created model and waits for its outcome. It seeds entry "*"
        /// with the model's current data and stores the display state in fields for the UI
        /// handlers. It then renders and waits for the ready signal on a token linked to the
        /// collection token, so accept, cancel or close can end that wait early. The value returned
        /// comes from the completion source that the handlers resolve.
        /// </summary>
        private async Task<(DropCollectOutcome Outcome, Dictionary<string, Dictionary<string, object>> FileValues)> DisplayProfileCardAsync(
            ProfileCardModel profileCardModel, int classId, string templateObjectKey, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (profileCardModel.ObjDataModel is null)
            {
                // Without model data there is nothing to edit, so the result is Cancel.
                return (DropCollectOutcome.Cancel, null);
            }

            // Linked so that either the collection's cancellation or CancelDisplayAdoption stops
            // the ready wait; using disposes it when the method returns.
            using var displayAdoptionCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            _entryValues = new Dictionary<string, Dictionary<string, object>>
            {
                ["*"] = profileCardModel.ObjDataModel.GetAllData(),
            };
            _selectedEntryKey = "*";
            _displayedProfileCardModel = profileCardModel;
            _headlessProfileCardModel = profileCardModel;
            _displayClassId = classId;
            _displayTemplateObjectKey = templateObjectKey;
            _displayAdoptionCancellation = displayAdoptionCancellation;
            _displayCancellationToken = displayAdoptionCancellation.Token;
            var displayCompletion = new TaskCompletionSource<(DropCollectOutcome Outcome, Dictionary<string, Dictionary<string, object>> FileValues)>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            var displayReady = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _displayCompletion = displayCompletion;
            _displayReady = displayReady;
            _renderProfileCard = true;
            // All fields are set before the window becomes visible, because rendering and the
            // handlers read them.
            IsVisible = true;

            // InvokeAsync runs StateHasChanged on the component's dispatcher, whatever context
            // this continuation resumed on.
            await InvokeAsync(StateHasChanged);

            try
            {
                var firstRenderCompleted = await WaitForDisplayReadyAsync(
                    displayReady.Task,
                    displayAdoptionCancellation.Token,
                    classId);
                // A user action has already cancelled adoption, so the prompt is skipped and the
                // outcome that action set is returned.
                if (displayAdoptionCancellation.IsCancellationRequested)
                {
                    return await displayCompletion.Task.WaitAsync(cancellationToken);
                }

                // The edit prompt appears only when the ready signal yields false and a
                // SmMessageBox handler exists. Answering No commits the shared values as they
                // stand, taking the displayed model's data before the initial "*" snapshot, with
                // empty values filtered out. Any other answer leaves the window open for editing.
                if (!firstRenderCompleted && StateProvider.GetMessageBoxHandler() is SmMessageBox messageBox &&
                    await ShowEditPromptAsync(messageBox, cancellationToken) == DialogResult.No)
                {
                    var sharedValues = FilterEmptyValues(_displayedProfileCardModel?.ObjDataModel?.GetAllData()
                        ?? _entryValues["*"]);
                    await CompleteDisplayAsync(DropCollectOutcome.Proceed,
                        new Dictionary<string, Dictionary<string, object>> { ["*"] = sharedValues });
                }

                // Waiting on the collection token lets a newer collection end this wait with
                // OperationCanceledException, which CollectAsync reports as Superseded.
                return await displayCompletion.Task.WaitAsync(cancellationToken);
            }
            finally
            {
                // Cleared only while the field still holds this display's source, since a newer
                // display may have stored its own.
                if (ReferenceEquals(_displayAdoptionCancellation, displayAdoptionCancellation))
                {
                    _displayAdoptionCancellation = null;
                }
            }
        }

        /// <summary>
        /// Waits for the ready signal and returns its value. If the adoption token is cancelled
        /// first, it keeps waiting without the token for up to the 30-second shutdown timeout. On
        /// timeout it logs the failure and returns true, so the caller treats the display as ready
        /// and skips the prompt.
        /// </summary>
        private static async Task<bool> WaitForDisplayReadyAsync(
            Task<bool> displayReadyTask,
            CancellationToken displayAdoptionCancellationToken,
            int classId)
        {
            try
            {
                return await displayReadyTask.WaitAsync(displayAdoptionCancellationToken);
            }
            catch (OperationCanceledException) when (displayAdoptionCancellationToken.IsCancellationRequested)
            {
                try
                {
                    return await displayReadyTask.WaitAsync(_displayAdoptionShutdownTimeout);
                }
                catch (TimeoutException exception)
                {
                    LogCleanupFailure(exception, "DropDocumentsWindow.DisplayAdoptionShutdown", classId);
                    return true;
                }
            }
        }

        /// <summary>
        /// Switches the card to another entry. It ignores a repeat of the current key and calls
        /// without model data, and saves the current entry first, propagating shared changes when
        /// leaving "*". A missing file entry is created as a copy of the shared values, so the
        /// first click on a file starts it from the current "*" values. The copy is shallow:
        /// reference-typed values are shared with "*".
        /// </summary>
        private async Task SwitchEntryAsync(string entryKey)
        {
            if (entryKey == _selectedEntryKey || (_displayedProfileCardModel?.ObjDataModel) == null)
            {
                return;
            }

            // Save the current entry before switching
            SaveCurrentEntry();

            if (!_entryValues.TryGetValue(entryKey, out var entryValues))
            {
                entryValues = new Dictionary<string, object>(_entryValues["*"]);
                _entryValues[entryKey] = entryValues;
            }

            _selectedEntryKey = entryKey;
            // Loads the entry into the model, then refreshes the card so it shows those values.
            _displayedProfileCardModel.ObjDataModel.SetData(entryValues);
            if (_profileCard is not null)
            {
                await _profileCard.UpdateProfileCardAsync();
            }
        }

        /// <summary>
        /// Stores the model's current data under the selected key. When the shared entry is
        /// selected, each file entry is first updated by PropagateSharedChanges against the old "*"
        /// values. This has to happen before "*" is overwritten, because the comparison needs the
        /// previous shared values.
        /// </summary>
        private void SaveCurrentEntry()
        {
            if (_displayedProfileCardModel?.ObjDataModel is not null)
            {
                var currentData = _displayedProfileCardModel.ObjDataModel.GetAllData();
                if (_selectedEntryKey == "*" && _entryValues.TryGetValue("*", out var previousSharedData))
                {
                    foreach (var entry in _entryValues)
                    {
                        if (entry.Key != "*")
                        {
                            PropagateSharedChanges(previousSharedData, currentData, entry.Value);
                        }
                    }
                }

                _entryValues[_selectedEntryKey] = currentData;
            }
        }

        /// <summary>
        /// Carries edits of the shared values into one file's values while keeping that file's own
        /// overrides. Example: previous {A: 1, B: 2, D: 3}, current {A: 5, B: 2, C: 7} and file {A:
        /// 1, B: 9, D: 3} give {A: 5, B: 9, C: 7}. A followed the shared value, B keeps its
        /// override, C is new to both, and D was dropped from shared while the file still held the
        /// old value. Comparison uses object.Equals, so boxed values match only by both type and
        /// value.
        /// </summary>
        internal static void PropagateSharedChanges(
            IReadOnlyDictionary<string, object> previousSharedValues,
            IReadOnlyDictionary<string, object> currentSharedValues,
            Dictionary<string, object> fileValues)
        {
            foreach (var sharedValue in currentSharedValues)
            {
                // In the condition below, && binds tighter than ||. A key that was shared before
                // but is absent from the file stays absent, and a key new to shared that the file
                // already has keeps the file's value.
                var hadPreviousValue = previousSharedValues.TryGetValue(sharedValue.Key, out var previousValue);
                var hasFileValue = fileValues.TryGetValue(sharedValue.Key, out var fileValue);
                // No saved file edit - or the previous shared value was still in effect - tracks shared input.
                if (hadPreviousValue && hasFileValue && Equals(fileValue, previousValue) ||
                    !hadPreviousValue && !hasFileValue)
                {
                    fileValues[sharedValue.Key] = sharedValue.Value;
                }
            }

            // Removes keys dropped from the shared values, but only where the file still matched
            // the old shared value; a file override of such a key is kept.
            foreach (var previousSharedValue in previousSharedValues)
            {
                if (!currentSharedValues.ContainsKey(previousSharedValue.Key) &&
                    fileValues.TryGetValue(previousSharedValue.Key, out var fileValue) &&
                    Equals(fileValue, previousSharedValue.Value))
                {
                    fileValues.Remove(previousSharedValue.Key);
                }
            }
        }

        /// <summary>
        /// Ends update mode on the model, then in a finally asks the server to cancel the template
        /// key. The server request is therefore sent even if the model cancel throws, and that
        /// exception still propagates afterwards. A null model or a blank key skips its step.
        /// </summary>
        private async Task CancelTemplateAsync(ProfileCardModel profileCardModel, string templateObjectKey)
        {
            try
            {
                if (profileCardModel is not null)
                {
                    await profileCardModel.CancelUpdateModeAsync(false);
                }
            }
            finally
            {
                if (!string.IsNullOrWhiteSpace(templateObjectKey))
                {
                    await CancelRegisteredTemplateAsync(templateObjectKey);
                }
            }
        }

        /// <summary>
        /// Sends CancelUpdateModeBasicObject with a JSON UpdateModeRequest for the key, with Update
        /// set to false.
        /// </summary>
        private async Task CancelRegisteredTemplateAsync(string templateObjectKey)
        {
            var request = new UpdateModeRequest { ObjectKey = templateObjectKey, Update = false };
            var messageData = JsonSerializer.Serialize(request);
            await BacopHelper.SendMessage(
                StateProvider, SeltavanClient, "CancelUpdateModeBasicObject",
                messageData, string.Empty, true);
        }

        /// <summary>
        /// Writes the failure to the debug log and to profile card telemetry under the operation
        /// name and class id; callers use it to swallow cleanup errors.
        /// </summary>
        private static void LogCleanupFailure(Exception exception, string operation, int? classId)
        {
            Log4NetLogger.Debug(typeof(DropDocumentsWindow), operation + " failed", exception);
            PririDex.SharedComponents.ProfileCard.ProfileCardTelemetry.Capture(exception, operation, classId);
        }

        /// <summary>
        /// Commits all entries after validation. Adoption is cancelled first, so
        /// DisplayProfileCardAsync stops waiting for the ready signal and skips the edit prompt.
        /// Without model data the display completes as Cancel.
        /// </summary>
        private async Task OnAcceptClickHandler(MouseEventArgs e)
        {
            CancelDisplayAdoption();
            if (_displayedProfileCardModel?.ObjDataModel is null)
            {
                await CompleteDisplayAsync(DropCollectOutcome.Cancel, null);
                return;
            }

            // Saves the visible entry so its latest edits, and any shared propagation, are
            // included.
            SaveCurrentEntry();
            // Order is "*" first, then files in _files order; files that were never selected have
            // no entry and are not validated separately.
            var entryKeys = new List<string> { "*" };
            foreach (var file in _files)
            {
                if (_entryValues.ContainsKey(file.Key))
                {
                    entryKeys.Add(file.Key);
                }
            }

            // Project and bind each entry in file order, reporting the first missing-field entry.
            foreach (var entryKey in entryKeys)
            {
                _displayedProfileCardModel.ObjDataModel.SetData(_entryValues[entryKey]);
                // A true result stops the commit: the failing entry is selected and shown, a
                // warning appears, and the window stays open with no completion set.
                if (await _displayedProfileCardModel.ObjDataModel.CheckRequiredFields())
                {
                    _selectedEntryKey = entryKey;
                    if (_profileCard is not null)
                    {
                        await _profileCard.UpdateProfileCardAsync();
                    }
                    if (StateProvider.GetMessageBoxHandler() is SmMessageBox messageBox)
                    {
                        await messageBox.ShowMessageBoxAsync(
                            53,
                            MessageType.Warning, MessageBoxButtons.Ok);
                    }
                    return;
                }
            }

            // Every stored entry is committed with its empty values filtered out, keyed by "*" and
            // by the file keys that were opened.
            var committedValues = _entryValues.ToDictionary(
                entry => entry.Key, entry => FilterEmptyValues(entry.Value));
            await CompleteDisplayAsync(DropCollectOutcome.Proceed, committedValues);
        }

        /// <summary>
        /// Ends adoption and completes with Cancel and no values.
        /// </summary>
        private Task OnCancelClickHandler(MouseEventArgs e)
        {
            CancelDisplayAdoption();
            return CompleteDisplayAsync(DropCollectOutcome.Cancel, null);
        }

        /// <summary>
        /// Receives the window's visibility. Hiding it is handled like Cancel; showing it only
        /// updates IsVisible.
        /// </summary>
        private Task OnWindowVisibleChanged(bool isVisible)
        {
            IsVisible = isVisible;
            if (isVisible)
            {
                return Task.CompletedTask;
            }

            CancelDisplayAdoption();
            return CompleteDisplayAsync(DropCollectOutcome.Cancel, null);
        }

        /// <summary>
        /// Cancels the current display's linked source, if there is one; the collection token
        /// itself is left alone.
        /// </summary>
        private void CancelDisplayAdoption()
        {
            _displayAdoptionCancellation?.Cancel();
        }

        /// <summary>
        /// Ends a display still pending when a new collection starts: it releases the ready wait
        /// and completes the older call as Superseded. Does nothing when no display is pending.
        /// </summary>
        private void CompletePendingDisplayForSupersede()
        {
            if (!_renderProfileCard)
            {
                return;
            }

            _renderProfileCard = false;
            _displayReady?.TrySetResult(true);
            _displayCompletion?.TrySetResult((DropCollectOutcome.Superseded, null));
        }

        /// <summary>
        /// TrySetResult keeps only the first outcome, so later calls, or calls with no pending
        /// display, have no effect. It returns a completed task so event handlers can return it
        /// directly.
        /// </summary>
        private Task CompleteDisplayAsync(DropCollectOutcome outcome, Dictionary<string, Dictionary<string, object>> fileValues)
        {
            _displayCompletion?.TrySetResult((outcome, fileValues));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Resets display state only for the model that owns the display, so an older collection's
        /// cleanup does not tear down a newer display. It releases any waiters with Cancel, clears
        /// the entries and selection, unbinds the card, hides the window and re-renders.
        /// </summary>
        private async Task DetachProfileCardAsync(ProfileCardModel profileCardModel)
        {
            if (!ReferenceEquals(_headlessProfileCardModel, profileCardModel))
            {
                return;
            }

            _displayReady?.TrySetResult(true);
            _displayCompletion?.TrySetResult((DropCollectOutcome.Cancel, null));
            _renderProfileCard = false;
            _displayedProfileCardModel = null;
            _headlessProfileCardModel = null;
            _displayClassId = 0;
            _displayTemplateObjectKey = null;
            _displayCancellationToken = default;
            _displayReady = null;
            _displayCompletion = null;
            _entryValues.Clear();
            _selectedEntryKey = "*";
            if (_profileCard is not null)
            {
                _profileCard.SetProfileCardModel(null);
            }
            IsVisible = false;
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Result kinds of CollectAsync; SilentFallback is 0, the enum's default value.
        /// </summary>
        public enum DropCollectOutcome
        {
            SilentFallback = 0,
            Proceed = 1,
            Cancel = 2,
            Superseded = 3,
        }
    }
}
