/*
 * Holds the view-model state of one profile card. It builds a page model for each tab page of a
 * card definition and tracks which object, and optional linked object, the card shows. It also
 * moves the card into and out of update mode. DisplayObjectDataAsync loads data: it fetches JSON
 * over HTTP, or reads local storage when offline, and hands the single data row to the
 * ObjectDataModel. StoreObjectDataAsync and CancelUpdateModeAsync run under a SaveScope, so only
 * one save or cancel runs at a time. A linked ProfileCardModel, when set, is put into update mode,
 * stored, cancelled and reloaded together with this card. Commands from the account management are
 * filtered by callback id and object key, and a semaphore runs generic scripts one at a time.
 */
using BlazorBarcodeScanner.ZXing.JS;
using CommunityToolkit.Mvvm.ComponentModel;
using PririDex.Common;
using PririDex.Common.BaCop;
using PririDex.Common.Dialog;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Models.Identity;
using PririDex.Common.Objects;
using PririDex.Common.Objects.ProfileCard;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Query;
using Sentry;
using System.Collections.ObjectModel;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Web;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Controls;
using PririDex.Common.Objects.Delegates;

namespace PririDex.SharedComponents.ProfileCard.Model;

public partial class ProfileCardModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Identifies this card instance. stateManagement_OnExecuteCommand drops any command whose
    /// CallBackId is non-empty and different. The same id is passed to script execution and to the
    /// notify-cache lock and unlock.
    /// </summary>
    [ObservableProperty]
    private string _callBackId = Guid.NewGuid().ToString();

    [ObservableProperty]
    private ObjectDataModel _objDataModel;

    [ObservableProperty]
    private IAccountManagement _stateManagement;

    [ObservableProperty]
    private ClassManager _classManager;

    [ObservableProperty]
    private PririDex.Common.Objects.ProfileCard.ProfileCard _profileCard;

    [ObservableProperty]
    private ObservableCollection<ProfileCardPageModel> _cardPages = new();

    [ObservableProperty]
    private Class _class;

    [ObservableProperty]
    private bool _isInUpdateMode;

    /// <summary>
    /// The class of the shown object. DisplayObjectDataAsync sets it before requesting data, and
    /// the store and cancel paths reload with it.
    /// </summary>
    [ObservableProperty]
    private int _classId;

    /// <summary>
    /// The id of the shown object. It is 0 while CreateObjectAsync is building a new object, and
    /// RefreshObjectDataAsync skips any value of 0 or below.
    /// </summary>
    [ObservableProperty]
    private int _objectId;

    /// <summary>
    /// Keeps the object that was shown before CreateObjectAsync reset ObjectId to 0, so a cancel
    /// can return to it. DisplayObjectDataAsync resets it to 0 whenever another object is loaded.
    /// </summary>
    private int _objectIdBeforeCreate;

    /// <summary>
    /// LinkedClassId and LinkedObjectId are passed on every reload. Only values above 0 for both
    /// select the linked-data endpoint.
    /// </summary>
    [ObservableProperty]
    private int _linkedClassId;

    [ObservableProperty]
    private int _linkedObjectId;

    [ObservableProperty]
    private bool _isRequired;

    [ObservableProperty]
    private User _userContext;

    [ObservableProperty]
    private int _activeTabPage;

    [ObservableProperty]
    private ProfileCardPageModel _shownPage;

    /// <summary>
    /// Incremented each time any page's HasVisibleControls changes. Observers can watch this one
    /// counter instead of subscribing to every page.
    /// </summary>
    [ObservableProperty]
    private int _visibleTabsVersion;

    [ObservableProperty]
    private FullTextQuery _fullTextQuery;

    /// <summary>
    /// Lets only one "Generik:" script of this card run at a time. Further generic scripts wait in
    /// ExecuteGuardedScriptAsync.
    /// </summary>
    private readonly SemaphoreSlim _genericGate = new(1, 1);

    /// <summary>
    /// Optional callback. When it returns true, generic scripts are dropped instead of waiting.
    /// </summary>
    public Func<bool> IsSelectionWindowOpen { get; set; }

    /// <summary>
    /// Activity signal for scripts run by this profile card.
    /// </summary>
    public ViewScriptActivity ScriptActivity { get; set; }

    /// <summary>
    /// Re-raises the page-level activity signal as a view-level signal.
    /// </summary>
    internal void NotifyPageScriptActivityChanged()
    {
        // PageScriptActivity has no setter and is computed on each read. This explicit
        // notification is the only way bound views learn that it changed.
        OnPropertyChanged(nameof(PageScriptActivity));
    }

    /// <summary>
    /// True while a script of any page is running.
    /// </summary>
    public bool PageScriptActivity
    {
        // Checks every page on each read. With no pages the result is false.
        get { return CardPages.Any(p => p.ScriptActivity.IsRunning); }
    }

    /// <summary>
    /// The card of a linked object, if any. Entering update mode, store, cancel and reload are
    /// forwarded to it.
    /// </summary>
    [ObservableProperty]
    private ProfileCardModel _linkProfileCardModel;

    /// <summary>
    /// A card with this flag set and no LinkProfileCardModel is treated by DisplayObjectDataAsync
    /// as the link-side card. Such a card requests the combined linked data and clears itself when
    /// no link is given.
    /// </summary>
    [ObservableProperty]
    private bool _linkProfileCardSet;

    /// <summary>
    /// Set after the notify cache is locked and cleared after it is unlocked.
    /// ReleaseUnmanagedResources reads it to unlock a card that is disposed while still locked.
    /// </summary>
    private bool _isLocked;

    private string _id = string.Empty;

    /// <summary>
    /// Passed to the ObjectDataModel and to BacopHelper, which registers a task for each load.
    /// </summary>
    private ISeltavanClientClient _seltavanClient;

    /// <summary>
    /// Connects the ObjectDataModel back to this card and subscribes to the account management's
    /// command event. It then builds the page models and records card-size telemetry. If page
    /// construction throws, the telemetry span is finished with the exception and the exception is
    /// rethrown.
    /// </summary>
    public ProfileCardModel(IAccountManagement stateManagement,
                            ClassManager classManager,
                            PririDex.Common.Objects.ProfileCard.ProfileCard profileCard, ISeltavanClientClient seltavanClient, BasicObjectManager bom, int classId)
    {
        _id = Guid.NewGuid().ToString();
        _seltavanClient = seltavanClient;
        _objDataModel = new ObjectDataModel(classManager, seltavanClient, bom, stateManagement);
        // Subscribing on the field directly skips the OnPropertyChanged hook. That hook handles
        // only later replacements of ObjDataModel.
        _objDataModel.DoubleClicked += DoubleClicked_Event;
        _objDataModel.ScreenName = profileCard.ScreenName;
        _objDataModel.PcModel = this;
        _stateManagement = stateManagement;
        _classManager = classManager;
        _profileCard = profileCard;

        _classId = classId;
        // _class and _userContext are read once here and not refreshed later.
        _class = _classManager.GetClass(classId);
        _userContext = stateManagement.GetUser();

        // Removed again in ReleaseUnmanagedResources. Until Dispose runs, the account management's
        // event keeps a reference to this card.
        _stateManagement.OnExecuteCommand += stateManagement_OnExecuteCommand;

        ISpan build = ProfileCardTelemetry.StartChild("profilecard.build_model", $"class {classId}");
        try
        {
            for (int i = 0; i < _profileCard.TabPages.Count; i++)
            {
                // Pages are created in tab order, so CardPages[i] belongs to TabPages[i], and each
                // page gets a back reference to this card.
                ProfileCardPageModel pageModel = new ProfileCardPageModel(this, _profileCard.TabPages[i]);
                // Page property changes are summed up into VisibleTabsVersion and IsRequired in
                // PageOnPropertyChanged.
                pageModel.PropertyChanged += PageOnPropertyChanged;

                _cardPages.Add(pageModel);
            }

            // Card size telemetry: how big is this card (totals after construction).
            int controlCount = 0;
            int valueControlCount = 0;
            // Totals are taken after all pages exist. Example: two pages with 5 and 3 controls and
            // 2 and 1 value controls give control_count 8 and value_control_count 3.
            for (int i = 0; i < _cardPages.Count; i++)
            {
                controlCount += _cardPages[i].Controls.Count;
                valueControlCount += _cardPages[i].ValueControls.Count;
            }
            ProfileCardTelemetry.Measure(build, "tab_count", _cardPages.Count, ProfileCardTelemetry.CountUnit);
            ProfileCardTelemetry.Measure(build, "control_count", controlCount, ProfileCardTelemetry.CountUnit);
            ProfileCardTelemetry.Measure(build, "value_control_count", valueControlCount, ProfileCardTelemetry.CountUnit);
            ProfileCardTelemetry.Tag(build, "pc.screen", _profileCard.ScreenName);
            ProfileCardTelemetry.SetCardContext(classId, _profileCard.ScreenName, _cardPages.Count,
                controlCount, valueControlCount);
            // A null screen name is logged as an empty string, so the dictionary never holds null.
            ProfileCardTelemetry.Breadcrumb($"ProfileCard model built: class={classId}, tabs={_cardPages.Count}, controls={controlCount}",
                "profilecard.build", new Dictionary<string, string>
                {
                    ["classId"] = classId.ToString(),
                    ["screen"] = _profileCard.ScreenName ?? string.Empty,
                    ["tabs"] = _cardPages.Count.ToString(),
                    ["controls"] = controlCount.ToString()
                });
            // The values are copied into locals, so the log callback captures fixed values
            // whenever it runs.
            int builtClassId = classId;
            int builtTabs = _cardPages.Count;
            int builtControls = controlCount;
            int builtValueControls = valueControlCount;
            string builtScreen = _profileCard.ScreenName ?? string.Empty;
            ProfileCardTelemetry.LogInfo("profilecard.built", log =>
            {
                log.SetAttribute("class_id", builtClassId);
                log.SetAttribute("screen", builtScreen);
                log.SetAttribute("tab_count", builtTabs);
                log.SetAttribute("control_count", builtControls);
                log.SetAttribute("value_control_count", builtValueControls);
            });
            ProfileCardTelemetry.Finish(build);
        }
        catch (Exception ex)
        {
            // The span is finished with the exception before rethrowing, so a failed build is
            // still recorded.
            ProfileCardTelemetry.Finish(build, ex);
            throw;
        }
    }

    /// <summary>
    /// Card-level IsRequired becomes true when any page is required. Example: pages [false, true,
    /// false] stop the scan at the second page and set it true. With no pages it becomes false.
    /// Other property names are ignored.
    /// </summary>
    private void PageOnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ProfileCardPageModel.HasVisibleControls))
            VisibleTabsVersion++;
        else if (e.PropertyName == nameof(ProfileCardPageModel.IsRequired))
        {
            bool hasRequired = false;

            if (CardPages != null)
            {
                for (int i = 0; i < CardPages.Count; i++)
                {
                    if (CardPages[i].IsRequired)
                    {
                        hasRequired = true;
                        break;
                    }
                }
            }

            IsRequired = hasRequired;
        }
    }

    /// <summary>
    /// Before ObjDataModel is replaced, the old model's DoubleClicked handler is removed and its
    /// back reference cleared. The old model then no longer raises events into this card.
    /// </summary>
    protected override void OnPropertyChanging(System.ComponentModel.PropertyChangingEventArgs e)
    {
        if (e.PropertyName == nameof(ObjDataModel) && ObjDataModel != null)
        {
            ObjDataModel.DoubleClicked -= DoubleClicked_Event;
            ObjDataModel.PcModel = null;
        }
        base.OnPropertyChanging(e);
    }
    /// <summary>
    /// After a replacement the new model is attached in the same way, and a null value stays
    /// detached. With OnPropertyChanging, this keeps a single data model subscribed at any time.
    /// </summary>
    protected override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ObjDataModel) && ObjDataModel != null)
        {
            ObjDataModel.PcModel = this;
            ObjDataModel.DoubleClicked += DoubleClicked_Event;
        }
        base.OnPropertyChanged(e);
    }

    public event AsyncEventHandler<ControlValueModel> DoubleClicked;

    /// <summary>
    /// Passes the data model's double click on to this card's subscribers with the original sender.
    /// When no one has subscribed, nothing happens.
    /// </summary>
    private async Task DoubleClicked_Event(object sender, ControlValueModel e)
    {
        if (DoubleClicked != null)
            await DoubleClicked(sender, e);
    }

    public event EventHandler EnteredUpdateMode;

    /// <summary>
    /// Components that hold edits outside the ObjectDataModel. They are flushed before a store and
    /// discarded on cancel.
    /// </summary>
    private readonly List<IProfileCardSaveParticipant> _saveParticipants = [];

    /// <summary>
    /// A second registration of the same participant is ignored, so each participant is flushed
    /// once per save.
    /// </summary>
    public void RegisterSaveParticipant(IProfileCardSaveParticipant participant)
    {
        ArgumentNullException.ThrowIfNull(participant);
        if (!_saveParticipants.Contains(participant))
            _saveParticipants.Add(participant);
    }

    public void UnregisterSaveParticipant(IProfileCardSaveParticipant participant)
    {
        ArgumentNullException.ThrowIfNull(participant);
        _saveParticipants.Remove(participant);
    }

    /// <summary>
    /// Works on a copy of the list, so participants may register or unregister during a flush. The
    /// result is false if any participant with pending changes fails its flush or throws. The
    /// remaining participants are still flushed, and exceptions go to telemetry instead of the
    /// caller.
    /// </summary>
    private async Task<bool> FlushSaveParticipantsAsync()
    {
        bool result = true;
        foreach (var participant in _saveParticipants.ToArray())
        {
            try
            {
                if (participant.HasPendingChanges && !await participant.FlushAsync())
                    result = false;
            }
            catch (Exception ex)
            {
                result = false;
                ProfileCardTelemetry.Capture(ex, "ProfileCardModel.FlushSaveParticipant", ClassId, ObjectId);
            }
        }

        return result;
    }

    /// <summary>
    /// Every participant is asked to discard, even one without pending changes. A participant that
    /// throws is logged and skipped.
    /// </summary>
    private async Task DiscardSaveParticipantsAsync()
    {
        foreach (var participant in _saveParticipants.ToArray())
        {
            try
            {
                await participant.DiscardAsync();
            }
            catch (Exception ex)
            {
                ProfileCardTelemetry.Capture(ex, "ProfileCardModel.DiscardSaveParticipant", ClassId, ObjectId);
            }
        }
    }

    public BasicObject GetBasicObject()
    {
        return ObjDataModel?.GetBasicObject();
    }

    /// <summary>
    /// ProfileCardTabIndexMapper turns the one-based number into a page index. When the mapper
    /// returns no target, the active tab stays unchanged and the result is false.
    /// </summary>
    public bool SwitchToTabPage(int oneBasedPageNumber)
    {
        int? targetIndex = ProfileCardTabIndexMapper.MapSwitchTabTarget(CardPages, oneBasedPageNumber);
        if (targetIndex == null)
            return false;

        ActiveTabPage = targetIndex.Value;
        return true;
    }

    public async Task CreateObjectAsync()
    {
        await CreateObjectAsync(string.Empty);
    }

    public async Task CreateObjectAsync(string key)
    {
        // Does nothing while a save or cancel holds the card, or when the card is already in
        // update mode.
        if (IsSaving)
            return;

        if (!IsInUpdateMode)
        {
            // ObjectId 0 marks the new object. The old id is kept so CancelUpdateModeAsync can
            // show it again.
            _objectIdBeforeCreate = ObjectId;
            ObjectId = 0;
            IsInUpdateMode = true;
            try
            {
                // Every control on every page is switched to update mode before the data model
                // creates the object for the given key.
                for (int i = 0; i < CardPages.Count; i++)
                {
                    for (int j = 0; j < CardPages[i].Controls.Count; j++)
                    {
                        ProfileCardControlModel control = CardPages[i].Controls[j];
                        control.IsInUpdateMode = true;

                    }
                }
            }
            catch (Exception)
            {
                throw;
            }

            await ObjDataModel?.CreateObjectAsync(ClassId,key);

            // Raised only after the data model has finished creating the object.
            EnteredUpdateMode?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Returns false while a save runs or when the card is already in update mode. All controls are
    /// switched first. If the data model refuses update mode, the switch is rolled back and the
    /// STD.SHOWOBJECTLOCK command is executed. On success the notify cache is locked under
    /// CallBackId, and a linked card that shows an object enters update mode too.
    /// </summary>
    public async Task<bool> SetUpdateModeAsync(List<BasicObject> lstSelectedItems = null, string jobName = null)
    {
        if (IsSaving)
            return false;

        if (!IsInUpdateMode)
        {

            IsInUpdateMode = true;
            try
            {
                for (int i = 0; i < CardPages.Count; i++)
                {
                    for (int j = 0; j < CardPages[i].Controls.Count; j++)
                    {
                        ProfileCardControlModel control = CardPages[i].Controls[j];
                        control.IsInUpdateMode = true;

                    }
                }
            }
            catch (Exception)
            {
                throw;
            }

            if (ObjDataModel != null)
            {
                bool result = await ObjDataModel.SetObjectInUpdateModeAsync(lstSelectedItems, jobName);
                if (result == false)
                {

                    // Undoes the control state set above. As a non-link cancel it also unlocks the
                    // cache and reloads the shown object.
                    await CancelUpdateModeAsync();
                    await StateManagement.ExecuteCommandAsync(new ExecuteScriptArgs
                                                            {
                                                                Command = "execcommand:STD.SHOWOBJECTLOCK"
                                                            } );

                    return result;
                }
            }

            // The cache is locked only after the data model accepted update mode. The store and
            // cancel paths unlock it again, and ReleaseUnmanagedResources does so on dispose.
            await LockCacheAsync(CallBackId);

            // The linked card follows only when its data model points at an actual object, with
            // both ids above 0.
            if (LinkProfileCardModel?.ObjDataModel is { ClassId: > 0, ObjectId: > 0 })
            {
                BasicObject bo = LinkProfileCardModel.ObjDataModel.GetBasicObject();
                if (bo != null && LinkProfileCardModel != null)
                    await LinkProfileCardModel.SetUpdateModeAsync([bo]);
            }

            EnteredUpdateMode?.Invoke(this, EventArgs.Empty);
            return true;
        }

        return false;
    }

    /// <summary>
    /// When StateManagement is null, nothing is locked and _isLocked keeps its value.
    /// </summary>
    private async Task LockCacheAsync(string id)
    {

        if (StateManagement != null)
        {
            await StateManagement.LockNotifyCacheAsync(id);
            _isLocked = true;
        }
    }

    private async Task UnLockCacheAsync(string id)
    {
        if (StateManagement != null)
        {
            await StateManagement.UnLockNotifyCacheAsync(id);
            _isLocked = false;
        }
    }

    /// <summary>
    /// Every card receives this event. A non-empty CallBackId sends the command to one card, while
    /// an empty one is considered by all cards. "Generik:" commands with OPENVIEW are ignored here
    /// and SWITCHTAB switches the tab. Other commands run only when the sender is a BasicObject
    /// with the same key as this card's object.
    /// </summary>
    private async Task stateManagement_OnExecuteCommand(object sender, ExecuteScriptArgs args)
    {
        if (!string.IsNullOrEmpty(args.CallBackId))
        {
            if (args.CallBackId != CallBackId)
                return;
        }

        // Parsing example: "Generik:x|SwitchTab|3" loses its eight prefix characters and is split
        // into ["x","SwitchTab","3"]. commands[1] matches SWITCHTAB, and tab 3 goes to
        // SwitchToTabPage. Checks ignore case. With fewer than three parts the command falls
        // through to the script path.
        if (!string.IsNullOrEmpty(args.Command) && args.Command.ToUpper().StartsWith("GENERIK:"))
        {
            string[] commands = args.Command.Substring(8).Split("|".ToCharArray());
            if (commands.Length > 2)
            {
                if (commands[1]?.Trim().ToUpper() == "OPENVIEW")
                {
                    return;
                }
            }
            if (commands.Length > 2)
            {
                if (commands[1]?.Trim().ToUpper() == "SWITCHTAB")
                {
                    // A tab number that is not numeric is ignored, but the command is still
                    // consumed here.
                    if (int.TryParse(commands[2], out int tab))
                    {
                        SwitchToTabPage(tab);
                    }
                    return;
                }
            }
        }

        // Comparing keys keeps a card from running a script raised by a different object.
        if (ObjDataModel is not null)
        {
            PririDex.Common.Objects.Seltavan.BasicObject basicObject = ObjDataModel.GetBasicObject();
            if (basicObject is not null &&
                sender is PririDex.Common.Objects.Seltavan.BasicObject &&
                ((PririDex.Common.Objects.Seltavan.BasicObject)sender).GetKey() == basicObject.GetKey())
            {
                await ExecuteGuardedScriptAsync(args);
            }
        }
    }

    /// <summary>
    /// Non-generic scripts run right away and may overlap. Generic scripts are dropped while a
    /// selection window is open and otherwise run one at a time through _genericGate. A using
    /// statement with a null resource is allowed, so a card without ScriptActivity or a command
    /// without a page origin still runs.
    /// </summary>
    private async Task ExecuteGuardedScriptAsync(ExecuteScriptArgs args)
    {
        if (ObjDataModel is null)
            return;

        bool isGenericScript = !string.IsNullOrEmpty(args.Command)
                               && args.Command.StartsWith("Generik:", StringComparison.OrdinalIgnoreCase);

        ProfileCardPageModel page = args.Origin as ProfileCardPageModel;
        if (!isGenericScript)
        {
            using (ScriptActivity?.Begin(args.Command))
            using (page?.ScriptActivity.Begin(args.Command))
            {
                await ObjDataModel.ExecuteScript(args, CallBackId);
            }
            return;
        }

        if (IsSelectionWindowOpen?.Invoke() == true)
            return;

        using (ScriptActivity?.Begin(args.Command))
        using (page?.ScriptActivity.Begin(args.Command))
        {
            // The activity signals start before the wait, so a generic script that is waiting
            // already counts as running.
            await _genericGate.WaitAsync();
            try
            {
                await ObjDataModel.ExecuteScript(args, CallBackId);
            }
            finally
            {
                // Released in finally, so a script that throws does not block later generic
                // scripts.
                _genericGate.Release();
            }
        }
    }

    public Task FileDroppedAsync(string jobId, BasicObject basicObject, string source, string fileData = null, string fileValues = null)
    {
        return ExecuteFileDropAsync(CallBackId, jobId, basicObject, source, fileData, fileValues);
    }

    /// <summary>
    /// Builds the script arguments: JOBID and SOURCE always, FILEDATA and FILEVALUES only when they
    /// are not null. Then it runs the file-drop command on the given object. The method is static
    /// and takes the callback id as a parameter, so it needs no card instance.
    /// </summary>
    public static async Task ExecuteFileDropAsync(string callBackId, string jobId, BasicObject basicObject,
                                                  string source, string fileData = null, string fileValues = null)
    {
        Dictionary<string, string> dict = new Dictionary<string, string>();
        dict.Add("JOBID", jobId);
        dict.Add("SOURCE", source);
        if (fileData != null)
            dict.Add("FILEDATA", fileData);
        if (fileValues != null)
            dict.Add("FILEVALUES", fileValues);

        // This global flag is true only while the script runs. The finally block resets it even
        // when the script throws.
        ConfigurationHelper.IsDroppingFiles = true;

        try
        {
            await basicObject.ExecuteScript(new ExecuteScriptArgs
                                            {
                                                Command = "DRAGDOPFILES"
                                            }, callBackId, dict);
        }
        finally
        {
            ConfigurationHelper.IsDroppingFiles = false;
        }
    }

    /// <summary>
    /// Also true during a cancel, because CancelUpdateModeAsync claims the same scope.
    /// </summary>
    public bool IsSaving => _activeSaveScope != null;

    /// <summary>
    /// The single in-progress save or cancel of this card (null when none).
    /// One card saves its object at a time.
    /// </summary>
    private ProfileCardModel.SaveScope _activeSaveScope;

    /// <summary>
    /// Tries to claim the card for a save. Null when a save is already in
    /// progress.
    /// </summary>
    public ProfileCardModel.SaveScope TryBeginSave()
    {
        // Returns null and changes nothing when a scope is already active. Otherwise it stores the
        // new scope and raises a change of IsSaving.
        if (_activeSaveScope != null)
            return null;

        _activeSaveScope = new ProfileCardModel.SaveScope(this);
        OnPropertyChanged(nameof(IsSaving));
        return _activeSaveScope;
    }

    /// <summary>
    /// Only ends the save if the given scope is still the active one. A scope that is no longer
    /// active cannot end a newer save this way.
    /// </summary>
    private void EndSave(ProfileCardModel.SaveScope scope)
    {
        if (ReferenceEquals(_activeSaveScope, scope))
        {
            _activeSaveScope = null;
            OnPropertyChanged(nameof(IsSaving));
        }
    }

    /// <summary>
    /// Claim on the card's single in-progress save. It records the edit
    /// counters of the main and the linked data model when the save starts,
    /// so edits arriving during the save can be detected. Dispose releases
    /// the claim.
    /// </summary>
    public sealed class SaveScope : IDisposable
    {
        /// <summary>
        /// Cleared on Dispose, so a second Dispose does nothing and IsActiveFor returns false
        /// afterwards.
        /// </summary>
        private ProfileCardModel _owner;
        private readonly ObjectDataModel _mainData;
        private readonly long _mainEditCount;
        private readonly ObjectDataModel _linkData;
        private readonly long _linkEditCount;

        internal SaveScope(ProfileCardModel owner)
        {
            _owner = owner;
            _mainData = owner.ObjDataModel;
            // Snapshot of the edit counters, with a missing data model counting as 0. Example:
            // main EditCount is 4 at the start and 5 later, so HasLateEdit is true.
            _mainEditCount = _mainData?.EditCount ?? 0;
            _linkData = owner.LinkProfileCardModel?.ObjDataModel;
            _linkEditCount = _linkData?.EditCount ?? 0;
        }

        /// <summary>True when a value changed after this scope started.</summary>
        internal bool HasLateEdit => (_mainData?.EditCount ?? 0) > _mainEditCount
                                     || (_linkData?.EditCount ?? 0) > _linkEditCount;

        /// <summary>
        /// Both checks are needed: this card must have created the scope, and it must still be the
        /// card's current scope.
        /// </summary>
        internal bool IsActiveFor(ProfileCardModel model)
        {
            return ReferenceEquals(_owner, model)
                   && ReferenceEquals(model._activeSaveScope, this);
        }

        public void Dispose()
        {
            ProfileCardModel owner = _owner;
            _owner = null;
            owner?.EndSave(this);
        }
    }

    /// <summary>
    /// Stores controls values and properties into the database.
    /// </summary>
    /// <returns></returns>
    public async Task<bool> StoreObjectDataAsync(bool isLink = false)
    {
        // Takes its own scope and returns false without storing when another save or cancel holds
        // the card. The finally block disposes the scope even when the store throws. The linked
        // card is stored through this overload with isLink true, which claims a scope on that
        // card.
        ProfileCardModel.SaveScope scope = TryBeginSave();
        try
        {
            if (scope == null)
                return false;

            return await StoreObjectDataCoreAsync(isLink, scope);
        }
        finally
        {
            scope?.Dispose();
        }
    }

    /// <summary>
    /// Stores under a save scope that the caller already holds. The caller
    /// owns the scope's disposal.
    /// </summary>
    public Task<bool> StoreObjectDataAsync(ProfileCardModel.SaveScope scope)
    {
        // Rejects a scope from another card and a scope that was already disposed. This overload
        // always stores as the main card, not as a link.
        if (!scope.IsActiveFor(this))
            throw new InvalidOperationException("The save scope does not belong to this card or has ended.");

        return StoreObjectDataCoreAsync(false, scope);
    }

    /// <summary>
    /// Steps in order: flush participants, store the linked card, store this card's changed data,
    /// then leave update mode and reload. A failing step returns false and leaves the card in
    /// update mode so the user can save again. Except for the early return when not in update mode,
    /// the finally block ends the store on the data model and unlocks the notify cache on every
    /// path.
    /// </summary>
    private async Task<bool> StoreObjectDataCoreAsync(bool isLink, ProfileCardModel.SaveScope scope)
    {
        bool saved = false;
        if (!IsInUpdateMode)
            return saved;

        ISpan storeTx = ProfileCardTelemetry.StartOperation("profilecard.store", "ui.action",
                          $"class {ClassId} obj {ObjectId}");
        ProfileCardTelemetry.Tag(storeTx, "pc.class_id", ClassId.ToString());
        ProfileCardTelemetry.Tag(storeTx, "pc.is_link", isLink.ToString());
        var saveWatch = System.Diagnostics.Stopwatch.StartNew();
        int changedFields = 0;
        // Paired with EndStore in the finally block below.
        ObjDataModel?.BeginStore();
        try
        {
            // Read before the flush, so the check at the end depends on whether participants had
            // work when the save started.
            bool hasParticipantChanges = _saveParticipants.Any(participant => participant.HasPendingChanges);
            if (hasParticipantChanges && !await FlushSaveParticipantsAsync())
                return false;

            // The linked card is stored first, and only when it is in update mode and shows an
            // object. If it fails, this save stops before this card's values are sent.
            if (LinkProfileCardModel is { IsInUpdateMode: true } &&
                LinkProfileCardModel.ObjDataModel is { ClassId: > 0, ObjectId: > 0 } &&
                !await LinkProfileCardModel.StoreObjectDataAsync(true))
            {
                return false;
            }

            if (ObjDataModel != null)
            {
                var o = ObjDataModel.GetChangedData();
                // Counts the values of the changed data. Null data gives 0.
                changedFields = o?.Values?.Count() ?? 0;
                ProfileCardTelemetry.Measure(storeTx, "changed_fields", changedFields, ProfileCardTelemetry.CountUnit);
                StoreOutcome storeOutcome = await StoreChangedDataAsync(o);
                // ValuesNotDelivered returns here. Failed goes on to the !saved check below.
                if (storeOutcome == StoreOutcome.ValuesNotDelivered)
                    return false;

                saved = storeOutcome == StoreOutcome.Stored;
            }

            if (!saved)
            {
                // Example: participants flushed but 0 model values changed, so the save counts as
                // done and update mode ends. Example: 3 values changed and the store failed, so
                // the method returns false and the card stays in update mode.
                if (changedFields == 0 && hasParticipantChanges)
                {
                    // A successful participant flush without model value
                    // changes still completes the save.
                    saved = true;
                }
                else
                {
                    ProfileCardTelemetry.Breadcrumb(
                        $"Store returned false (no changes or rejected): class={ClassId}, obj={ObjectId}",
                        "profilecard.save", null, BreadcrumbLevel.Warning);
                    return saved;
                }
            }

            // Leaves update mode in order: the card, every control, then the data model.
            IsInUpdateMode = false;
            for (int i = 0; i < CardPages.Count; i++)
            {
                for (int j = 0; j < CardPages[i].Controls.Count; j++)
                {
                    ProfileCardControlModel control = CardPages[i].Controls[j];
                    control.IsInUpdateMode = false;
                }
            }
            if(ObjDataModel != null)
            {
                ObjDataModel.SetUpdateMode(false);
            }
            // Only the main card reloads. Its DisplayObjectDataAsync forwards to
            // LinkProfileCardModel, so the linked card is reloaded from there. IsInUpdateMode is
            // already false at this point, so the reload does not try to store again.
            if (!isLink)
            {
                await DisplayObjectDataAsync(ClassId, ObjectId, LinkedClassId, LinkedObjectId,
                                             CancellationToken.None);

                // Warn when a value was edited while the save was running.
                if (scope.HasLateEdit &&
                    StateManagement.GetMessageBoxHandler() is SmMessageBox messageBox)
                {
                    // The warning is shown only when the message handler is an SmMessageBox. With
                    // any other handler the late edit is not reported.
                    await messageBox.ShowMessageBoxAsync(
                        "Eine Eingabe während des Speicherns wurde nicht übernommen.",
                        PririDex.Common.Dialog.MessageType.DMS_ERROR);
                }
            }
        }
        catch (Exception ex)
        {
            // Logged and rethrown. The finally block below still runs.
            ProfileCardTelemetry.Capture(ex, "StoreObjectDataAsync", ClassId, ObjectId);
            throw;
        }
        finally
        {
            ObjDataModel?.EndStore();

            // Reached on every path after the update-mode check, whether the save succeeded or
            // not.
            await UnLockCacheAsync(CallBackId);

            ProfileCardTelemetry.Tag(storeTx, "pc.store_result", saved.ToString());
            // The span is Ok only for a completed save. A rejected save is marked UnknownError
            // even though no exception occurred.
            ProfileCardTelemetry.Finish(storeTx, saved
                ? SpanStatus.Ok
                : SpanStatus.UnknownError);
            saveWatch.Stop();
            // Copied into locals for the log callback.
            bool savedOk = saved;
            long savedClassId = ClassId;
            long savedObjectId = ObjectId;
            long saveMs = saveWatch.ElapsedMilliseconds;
            int savedFields = changedFields;
            ProfileCardTelemetry.LogInfo("profilecard.saved", log =>
            {
                log.SetAttribute("class_id", savedClassId);
                log.SetAttribute("object_id", savedObjectId);
                log.SetAttribute("changed_fields", savedFields);
                log.SetAttribute("duration_ms", saveMs);
                log.SetAttribute("succeeded", savedOk);
                log.SetAttribute("is_link", isLink);
            });
        }

        return saved;
    }

    /// <summary>
    /// Leaves update mode and discards pending changes.
    /// </summary>
    /// <returns></returns>
    public async Task CancelUpdateModeAsync(bool isLink = false)
    {
        // Claim the card for the final update-mode transition. Claiming before
        // the early IsInUpdateMode return also prevents a late save/cancel flush
        // from continuing once the card is back in read-only mode.
        using ProfileCardModel.SaveScope scope = TryBeginSave();
        // Returns at once while a save holds the card. The using declaration releases the scope at
        // the end of the method, after the reload.
        if (scope == null)
            return;

        if (IsInUpdateMode)
        {
            try
            {

                // Update mode is cleared before participants discard and the data model cancels.
                IsInUpdateMode = false;
                for (int i = 0; i < CardPages.Count; i++)
                {
                    for (int j = 0; j < CardPages[i].Controls.Count; j++)
                    {
                        ProfileCardControlModel control = CardPages[i].Controls[j];
                        control.IsInUpdateMode = false;
                    }
                }

                await DiscardSaveParticipantsAsync();

                if (ObjDataModel != null)
                    await ObjDataModel.CancelUpdateModeAsync();
            }
            finally
            {
                // Runs even when a discard or the data model's cancel throws.
                await UnLockCacheAsync(CallBackId);
            }

            // The linked card is cancelled after this card's unlock. With isLink true it skips its
            // own reload and claims a scope on its own card.
            if (LinkProfileCardModel?.ObjDataModel is { ClassId: > 0, ObjectId: > 0 } &&
                LinkProfileCardModel != null)
            {
                await LinkProfileCardModel.CancelUpdateModeAsync(true);
            }

            // restore the object shown before a create and reload it
            if (!isLink)
            {
                // Example: the card shows object 42, and CreateObjectAsync sets ObjectId to 0 and
                // keeps 42. Cancel restores 42 and reloads it. When 0 was kept, ObjectId stays as
                // it is.
                if (_objectIdBeforeCreate > 0)
                    ObjectId = _objectIdBeforeCreate;
                _objectIdBeforeCreate = 0;
                await DisplayObjectDataAsync(ClassId, ObjectId, LinkedClassId, LinkedObjectId,
                                             CancellationToken.None);
            }
        }
    }

    // Result of StoreChangedDataAsync. ValuesNotDelivered keeps the edit
    // session alive; Failed is a rejection; Stored means the object is saved.
    private enum StoreOutcome { Stored, Failed, ValuesNotDelivered }

    /// <summary>
    /// Lets the data model store first; its result string picks the outcome. "ValuesNotDelivered"
    /// and "CancelCreate" end the method. Any other non-blank result is Stored unless
    /// LegacyHandleObjectResponse finds an error. A blank result, or "No Seltavan Client" after a
    /// message, continues to posting the object as JSON to the HandleObject endpoint.
    /// </summary>
    private async Task<StoreOutcome> StoreChangedDataAsync(HandleObject storeObject)
    {
        if (ObjDataModel == null)
            return StoreOutcome.Failed;

        string storeResult = await ObjDataModel.StoreObjectAsync(storeObject);

        if (storeResult == "ValuesNotDelivered")
        {
            // Keep the edit session open so the user can save again.
            if (StateManagement.GetMessageBoxHandler() is SmMessageBox messageBox)
            {
                await messageBox.ShowMessageBoxAsync(
                    "Die Eingaben konnten nicht an den Server übertragen werden. Bitte erneut speichern.",
                    PririDex.Common.Dialog.MessageType.DMS_ERROR);
            }
            // This outcome keeps update mode open, while Failed and Stored go through the caller's
            // normal handling.
            return StoreOutcome.ValuesNotDelivered;
        }

        if (storeResult == "No Seltavan Client")
        {
            // Continue as a regular save; the user is told to restart.
            storeResult = string.Empty;

            if (StateManagement.GetMessageBoxHandler() is SmMessageBox messageBox)
            {
                await messageBox.ShowMessageBoxAsync(
                    "Der Client hat die Verbindung zur Datenbank verloren. Bitte starten Sie neu.",
                    PririDex.Common.Dialog.MessageType.DMS_ERROR);
            }
        }
        else if (storeResult == "CancelCreate")
        {
            return StoreOutcome.Failed;
        }
        else if (!string.IsNullOrWhiteSpace(storeResult))
            return LegacyHandleObjectResponse.ContainsError(storeResult) ? StoreOutcome.Failed : StoreOutcome.Stored;

        // A null object cannot be posted, so it counts as a failure.
        if (storeObject == null)
            return StoreOutcome.Failed;

        // camelCase names and indented output for the posted body.
        var opts = new JsonSerializerOptions
                   {
                       PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                       WriteIndented = true
                   };

        string uri = StateManagement.GetHttpClient().BaseAddress?.ToString() + "HandleObject/";

        // Stamp the user's token so the server can validate the save.
        storeObject.Token = StateManagement.GetTokenId();
        // Serialized after the token is set, so the posted body carries it.
        StringContent content = new StringContent(JsonSerializer.Serialize(storeObject, opts), Encoding.UTF8, "application/json");

        var resString = await StateManagement.GetHttpClient().PostAsync(uri, content);
        // A non-success status fails. A success body is still checked with
        // LegacyHandleObjectResponse.ContainsError.
        if (!resString.IsSuccessStatusCode)
            return StoreOutcome.Failed;

        return LegacyHandleObjectResponse.ContainsError(await resString.Content.ReadAsStringAsync(CancellationToken.None))
            ? StoreOutcome.Failed : StoreOutcome.Stored;
    }

    /// <summary>
    /// Fetches the raw JSON for several objects of one class in one request and changes no card.
    /// Returns null for an empty id list, when IsOnline is false, on any request exception, on a
    /// non-success status, or for a blank body.
    /// </summary>
    public static async Task<string?> DisplayObjectDataAsync(IAccountManagement stateManagement, int classId, List<int> objectIds,
                                                          CancellationToken cancelToken, string? screenName = null)
    {
        string? result = null;

        if (objectIds.Count == 0)
            return result;

        string uri = stateManagement.GetHttpClient().BaseAddress?.ToString() + "HandleObject/GetObjectsDataForPc/";
        uri += classId + "?";
        // A null screenName gives an empty cardName value.
        uri += "cardName=" + WebUtility.UrlEncode(screenName);
        uri += "&token=" + HttpUtility.UrlEncode(stateManagement.GetTokenId());

        string sObjIds = string.Empty;
        // Joins the ids with commas and cuts the last comma. Example: [3, 7, 12] becomes "3,7,12",
        // which is then URL encoded.
        foreach (int i in objectIds)
        {
            sObjIds += i + ",";
        }
        if (sObjIds.EndsWith(","))
            sObjIds = sObjIds.Substring(0, sObjIds.Length - 1);

        uri += "&ids=" + HttpUtility.UrlEncode(sObjIds);


        HttpResponseMessage httpResponse = null;
        try
        {
            // The request is skipped only when IsOnline is false. The response then stays null and
            // the method returns null.
            if(stateManagement.IsOnline != false)
                httpResponse = await stateManagement.GetHttpClient().GetAsync(uri, cancelToken);
        }
        catch
        {
            httpResponse = null;
        }
        if (httpResponse is { IsSuccessStatusCode: true })
        {
            string jsonData = await httpResponse.Content.ReadAsStringAsync(cancelToken);
            if (!string.IsNullOrWhiteSpace(jsonData))
            {
                result = jsonData;
            }
        }
        return result;
    }

    /// <summary>
    /// Works like the list overload but for one object. When both linked ids are above 0, the URL
    /// is replaced by the linked endpoint that carries all four ids. It does not fall back to local
    /// storage.
    /// </summary>
    public static async Task<string?> DisplayObjectDataAsync(IAccountManagement stateManagement, int classId, int objectId,
                                                          int linkedClassId, int linkedObjectId,
                                                          CancellationToken cancelToken, string screenName = null)
    {
        string? result = null;

        string uri = stateManagement.GetHttpClient().BaseAddress?.ToString() + "HandleObject/GetObjectDataForPc/";
        uri += classId + "/";
        uri += objectId + "?";
        uri += "cardName=" + WebUtility.UrlEncode(screenName);
        uri += "&token=" + HttpUtility.UrlEncode(stateManagement.GetTokenId());

        if (linkedClassId > 0 && linkedObjectId > 0)
        {
            uri = stateManagement.GetHttpClient().BaseAddress?.ToString() + "HandleObject/GetObjectDataForPcLnk/";
            uri += classId + "/";
            uri += objectId + "/";
            uri += linkedClassId + "/";
            uri += linkedObjectId + "?";
            uri += "cardName=" + WebUtility.UrlEncode(screenName);
            uri += "&token=" + HttpUtility.UrlEncode(stateManagement.GetTokenId());
        }

        HttpResponseMessage httpResponse = null;
        try
        {
            if(stateManagement.IsOnline != false)
                httpResponse = await stateManagement.GetHttpClient().GetAsync(uri, cancelToken);
        }
        catch
        {
            httpResponse = null;
        }
        if (httpResponse is { IsSuccessStatusCode: true })
        {
            string jsonData = await httpResponse.Content.ReadAsStringAsync(cancelToken);
            if (!string.IsNullOrWhiteSpace(jsonData))
            {
                result = jsonData;
            }
        }
        return result;
    }

    public async Task RefreshObjectDataAsync(CancellationToken cancelToken)
    {
        // Never overwrite values that are being edited.
        if (IsInUpdateMode || (LinkProfileCardModel?.IsInUpdateMode ?? false))
            return;

        // An object that is not created yet, with ObjectId 0, and a card with no class are never
        // refreshed.
        if (ClassId <= 0 || ObjectId <= 0)
            return;

        await DisplayObjectDataAsync(ClassId, ObjectId, LinkedClassId, LinkedObjectId, cancelToken);
    }

    /// <summary>
    /// Loads the data of the given object into the card. A card still in
    /// update mode is stored first.
    /// </summary>
    public async Task DisplayObjectDataAsync(int classId, int objectId, int linkedClassId, int linkedObjectId,
                                             CancellationToken cancelToken = default, string screenName = null)
    {
        // A card without pages or without a data model shows nothing.
        if (CardPages.Count == 0)
            return;

        if (ObjDataModel == null)
            return;

        // Asking again for the object being edited does nothing, so unsaved edits stay.
        if (IsInUpdateMode && classId == ClassId && ObjectId == objectId)
        {
            return;
        }

        // Switching to another object while editing stores first. A failed store, or one blocked
        // by a running save, keeps the card on its current object.
        if (IsInUpdateMode)
        {
            if (!await StoreObjectDataAsync())
                return;
        }

        if (string.IsNullOrEmpty(screenName))
            screenName = this.ProfileCard.ScreenName;

        // The new ids are set before the request, so even a failed load leaves the card pointing
        // at the requested object. A pending create no longer applies, so its kept id is dropped.
        ClassId = classId;
        ObjectId = objectId;
        _objectIdBeforeCreate = 0;
        LinkedClassId = linkedClassId;
        LinkedObjectId = linkedObjectId;
        ObjDataModel.ScreenName = screenName;

        string uri = StateManagement.GetHttpClient().BaseAddress?.ToString() + "HandleObject/GetObjectDataForPc/";
        uri += classId + "/";
        uri += objectId + "?";
        uri += "cardName=" + WebUtility.UrlEncode(screenName);
        uri += "&token=" + HttpUtility.UrlEncode(StateManagement.GetTokenId());

        // Only a link-side card with both linked ids above 0 uses the linked endpoint, and its
        // task is registered with the linked ids. A card that has a LinkProfileCardModel requests
        // only its own object and passes the ids to the linked card afterwards.
        BaCopTask bacopTask;
        if (LinkProfileCardModel == null &&
            LinkProfileCardSet &&
            linkedClassId > 0 &&
            linkedObjectId > 0)
        {
            uri = StateManagement.GetHttpClient().BaseAddress?.ToString() + "HandleObject/GetObjectDataForPcLnk/";
            uri += classId + "/";
            uri += objectId + "/";
            uri += linkedClassId + "/";
            uri += linkedObjectId + "?";
            uri += "cardName=" + WebUtility.UrlEncode(screenName);
            uri += "&token=" + HttpUtility.UrlEncode(StateManagement.GetTokenId());

            bacopTask = BacopHelper.AddTask(StateManagement, _seltavanClient, $"{linkedClassId},{linkedObjectId}",
                                            "0a5b1e3327a54b769821c7582ef87ecd|GetObjectDataForPcLnk", true);
        }
        else
            bacopTask = BacopHelper.AddTask(StateManagement, _seltavanClient, $"{classId},{objectId}",
                                            "42b5644212b1496a9a28ed4831d27dce|GetObjectDataForPc", true);

        // Show the waiting indicator during the request unless it is already shown.
        bool disableWaitingIndicator = false;
        // Only the call that turned the indicator on turns it off. A load started while the
        // indicator is already shown does not hide it early.
        if (!StateManagement.ShowWaitingIndicator)
        {
            StateManagement.ShowWaitingIndicator = true;
            disableWaitingIndicator = true;
        }

        ISpan loadTx = ProfileCardTelemetry.StartOperation("profilecard.display", "ui.load",
                           $"class {classId} obj {objectId}");
        ProfileCardTelemetry.Tag(loadTx, "pc.class_id", classId.ToString());
        ProfileCardTelemetry.Tag(loadTx, "pc.screen", screenName);
        ProfileCardTelemetry.Tag(loadTx, "pc.online", StateManagement.IsOnline.ToString());
        var loadWatch = System.Diagnostics.Stopwatch.StartNew();
        int payloadBytes = 0;
        try
        {
            HttpResponseMessage httpResponse = null;
            ISpan httpSpan = ProfileCardTelemetry.StartChild("http.client", "GET object data");
            try
            {
                if(StateManagement.IsOnline != false)
                    httpResponse = await StateManagement.GetHttpClient().GetAsync(uri, cancelToken);
                ProfileCardTelemetry.Tag(httpSpan, "http.status_code",
                    httpResponse != null ? ((int)httpResponse.StatusCode).ToString() : "offline");
                // The span counts as an error only when online and the response is missing or
                // unsuccessful. Offline, a null response is expected.
                ProfileCardTelemetry.Finish(httpSpan, (httpResponse == null || !httpResponse.IsSuccessStatusCode) && StateManagement.IsOnline != false
                    ? SpanStatus.UnknownError : SpanStatus.Ok);
            }
            catch (Exception ex)
            {
                // A failed request is logged, not thrown. Loading continues as if no data arrived.
                httpResponse = null;
                ProfileCardTelemetry.Finish(httpSpan, ex);
                ProfileCardTelemetry.Breadcrumb($"Object data GET failed: class={classId}, obj={objectId}: {ex.Message}",
                    "profilecard.data", null, BreadcrumbLevel.Warning);
                int failedClassId = classId;
                int failedObjectId = objectId;
                string httpError = ex.Message;
                ProfileCardTelemetry.LogWarning("profilecard.data_load_failed", log =>
                {
                    log.SetAttribute("class_id", failedClassId);
                    log.SetAttribute("object_id", failedObjectId);
                    log.SetAttribute("error", httpError);
                });
            }
            finally
            {
                // Runs right after the request, before deserialization, and whether or not the
                // request succeeded.
                if (disableWaitingIndicator)
                    StateManagement.ShowWaitingIndicator = false;
                bacopTask?.Stop();
            }

            string jsonData = null;
            // Offline, cached JSON is read from local storage under a key built from both ids.
            // Example: class 5, object 9 gives "ProfileCardData$5,9". Online with a failed
            // request, jsonData stays null.
            if (httpResponse is { IsSuccessStatusCode: true })
                jsonData = await httpResponse.Content.ReadAsStringAsync(cancelToken);
            else if (StateManagement.IsOnline == false)
                jsonData = await StateManagement.GetLocalStorage().GetItemAsync<string>(
                    $"ProfileCardData${classId},{objectId}");
            // Size in UTF-8 bytes, or 0 when there is no data.
            payloadBytes = jsonData is null ? 0 : Encoding.UTF8.GetByteCount(jsonData);
            ProfileCardTelemetry.Measure(loadTx, "payload_bytes", payloadBytes, ProfileCardTelemetry.ByteUnit);

            if (!string.IsNullOrWhiteSpace(jsonData))
            {
                List<ObjectData> objectDataList;
                ISpan deserializeSpan = ProfileCardTelemetry.StartChild("profilecard.deserialize", "object data json");
                try
                {
                    // A deserialization error is recorded and handled as if no list had arrived.
                    objectDataList = Converter.DeserializeSingeObjectData(jsonData, null);
                    ProfileCardTelemetry.Finish(deserializeSpan);
                }
                catch (Exception ex)
                {
                    ProfileCardTelemetry.Finish(deserializeSpan, ex);
                    ProfileCardTelemetry.Capture(ex, "DisplayObjectDataAsync.Deserialize", classId, objectId);
                    objectDataList = null;
                }
                // Only a result with exactly one ObjectData entry is applied. Zero or several
                // entries leave the data model unchanged.
                if (objectDataList != null && objectDataList.Count == 1)
                {
                    bool isLinkPcModel = LinkProfileCardModel == null && LinkProfileCardSet;
                    bool hasLink = linkedClassId > 0 && linkedObjectId > 0;

                    // A link-side card without linked ids, or with an empty result, is cleared.
                    // Its object is unregistered, its ids are set to 0 and it gets empty data, so
                    // it stops showing an earlier linked object.
                    if (isLinkPcModel &&
                        (!hasLink ||
                         objectDataList[0].Data.Count == 0))
                    {
                        if (ObjDataModel != null)
                        {
                            ObjDataModel.UnRegisterBasicObject();
                            ObjDataModel.ClassId = 0;
                            ObjDataModel.ObjectId = 0;
                            ObjDataModel.SetData(new Dictionary<string, object>());
                        }
                    }
                    else
                    {
                        // An empty result gets a row holding only CLASS_ID and OBJECT_ID. These
                        // come from the ids set above, so the data model still knows which object
                        // is shown.
                        if (objectDataList[0].Data.Count == 0 && ObjDataModel != null)
                        {
                            var dict = new Dictionary<string, object>
                            {
                                { "CLASS_ID", ClassId },
                                { "OBJECT_ID", ObjectId }
                            };
                            objectDataList[0].Data.Add(dict);
                        }

                        // Without a LinkProfileCardModel and with linked ids, the data model's ids
                        // come from the row itself. Example: CLASS_ID "12" and OBJECT_ID "340" set
                        // ClassId 12 and ObjectId 340, which may differ from the requested ids. A
                        // row missing either key keeps the old ids but still gets its data set.
                        if (LinkProfileCardModel == null &&
                            linkedClassId > 0 && linkedObjectId > 0)
                        {
                            if (objectDataList[0].Data.Count > 0)
                            {
                                if (objectDataList[0].Data[0] is IDictionary<string, object> dict)
                                {
                                    if (dict.ContainsKey("CLASS_ID") && dict.ContainsKey("OBJECT_ID"))
                                    {
                                        if (dict.TryGetValue("OBJECT_ID", out object? objectObject) && dict.TryGetValue("CLASS_ID", out object? classObject))
                                        {
                                            if (ObjDataModel != null)
                                                ObjDataModel.ClassId = int.Parse(classObject.ToString() ?? "-1");
                                            if (ObjDataModel != null)
                                                ObjDataModel.ObjectId = int.Parse(objectObject.ToString() ?? "-1");
                                        }
                                    }
                                    if (ObjDataModel != null)
                                        ObjDataModel.SetData(objectDataList[0].Data[0]);
                                }
                            }
                        }
                        else
                        {
                            // In every other case the requested ids are used and the first row, if
                            // any, is applied.
                            if (ObjDataModel != null)
                                ObjDataModel.ClassId = classId;
                            if (ObjDataModel != null)
                                ObjDataModel.ObjectId = objectId;
                            if (objectDataList[0].Data.Count > 0 && ObjDataModel != null)
                            {
                                ObjDataModel.SetData(objectDataList[0].Data[0]);
                            }
                        }
                    }
                }

                // Runs for any non-blank JSON, even a result that was not applied. The linked card
                // gets the same four ids and the resolved screen name.
                if (LinkProfileCardModel is not null)
                {
                    await LinkProfileCardModel.DisplayObjectDataAsync(classId, objectId, linkedClassId, linkedObjectId,
                                                                      cancelToken, screenName);
                }
            }
            else if (screenName != "Standard")
            {
                // No data arrived under a named card. Only for the class named "Users", that
                // class's profile card is requested and the load is retried once as "Standard".
                // The retry cannot repeat, because this branch is skipped when the screen name is
                // "Standard".
                ClassManager classManager =
                    StateManagement.GetClassManager();
                if (classManager is not null)
                {
                    Class c = await classManager.GetClassAsync(classId);
                    if (c is not null)
                    {
                        if (c.Name == "Users")
                        {
                            await PririDex.SharedComponents.ProfileCard.ProfileCard.GetProfileCard(StateManagement.GetImageCacheService(),
                                                                                                     StateManagement,
                                                                                                     c.Id, false);
                            await DisplayObjectDataAsync(classId, objectId, linkedClassId, linkedObjectId,
                                                         cancelToken, "Standard");
                        }
                    }
                }
            }

            // Required fields are checked only on a card with a FullTextQuery.
            if (ObjDataModel != null && FullTextQuery != null)
                await ObjDataModel.CheckRequiredFields();

        }
        catch (Exception ex)
        {
            ProfileCardTelemetry.Finish(loadTx, ex);
            ProfileCardTelemetry.Capture(ex, "DisplayObjectDataAsync", classId, objectId);
            throw;
        }
        finally
        {
            // Telemetry and the log entry are written for every outcome, including exceptions and
            // returns inside the try block.
            ProfileCardTelemetry.Finish(loadTx);
            loadWatch.Stop();
            long durationMs = loadWatch.ElapsedMilliseconds;
            int loadedClassId = classId;
            int loadedObjectId = objectId;
            ProfileCardTelemetry.LogInfo("profilecard.data_loaded", log =>
            {
                log.SetAttribute("class_id", loadedClassId);
                log.SetAttribute("object_id", loadedObjectId);
                // The screen name filled in from the card definition before the try block, not
                // necessarily the argument.
                log.SetAttribute("screen", screenName ?? string.Empty);
                log.SetAttribute("duration_ms", durationMs);
                log.SetAttribute("payload_bytes", payloadBytes);
                log.SetAttribute("online", StateManagement.IsOnline != false);
            });
        }
    }

    /// <summary>
    /// Drops the linked card reference without disposing that card and unlocks the cache if it is
    /// still locked. It then unsubscribes from commands, disposes and removes every page, and
    /// finally detaches and disposes the data model.
    /// </summary>
    private void ReleaseUnmanagedResources()
    {
        LinkProfileCardModel = null;
        if (_isLocked)
        {
            UnLockCacheAsync(CallBackId);
        }
        StateManagement.OnExecuteCommand -= stateManagement_OnExecuteCommand;

        foreach (var page in CardPages)
        {
            // Unsubscribes before disposing, so a page raising a change during its own dispose no
            // longer reaches this card.
            page.PropertyChanged -= PageOnPropertyChanged;
            page.Dispose();
        }
        CardPages.Clear();


        if (ObjDataModel != null)
        {
            ObjDataModel.PcModel = null;
            ObjDataModel.UnRegisterBasicObject();
            ObjDataModel.Dispose();
            // Goes through the generated setter, so OnPropertyChanging runs and removes the
            // DoubleClicked handler from the old model.
            ObjDataModel = null;
        }
    }

    /// <summary>
    /// After this call the card has no pages and no data model, so loads and stores return early.
    /// </summary>
    public void Dispose()
    {
        ReleaseUnmanagedResources();
        GC.SuppressFinalize(this);
    }
}
