/*
 * Runs the Options dialog as a series of numbered operations. Each user action takes a fresh
 * number from `_operation`, and after every await the code calls `IsCurrent`, so a close or a
 * newer action makes older continuations give up quietly. `Open` captures a serialized snapshot, a
 * clone of the effective model and the theme at open; cancel and level switches use these to put
 * the live model back. Company mode copies the loaded company options into the same live model and
 * keeps a clone to detect edits. Company OK and reset save through the account, save the
 * device-local flags, reload the effective options, restore the theme and close.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using PririDex.Common.Dialog;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Identity;
using PririDex.Common.Models.DisplaySettings;

namespace PririDex.SharedComponents.DisplaySettings;

/// <summary>
/// Holds the dialog state from `Open` until the dialog closes, and performs every side effect
/// through the supplied account and view callbacks.
/// </summary>
public sealed class OptionsDialogController
{
    /// <summary>
    /// Messages passed to `ShowMessage`. The two ReloadFailed variants are shown when the company
    /// save or reset succeeded but the reload afterwards did not.
    /// </summary>
    public const string CompanyLoadFailedMessage =
        "Die Unternehmenseinstellungen konnten nicht geladen werden.";
    public const string CompanySaveFailedMessage =
        "Die Unternehmenseinstellungen konnten nicht gespeichert werden.";
    public const string CompanyResetFailedMessage =
        "Die Unternehmenseinstellungen konnten nicht zurückgesetzt werden.";
    public const string CompanySaveReloadFailedMessage =
        "Die Unternehmenseinstellungen wurden gespeichert, " +
        "die Anzeige konnte nicht aktualisiert werden. Bitte neu anmelden.";
    public const string CompanyResetReloadFailedMessage =
        "Die Unternehmenseinstellungen wurden zurückgesetzt, " +
        "die Anzeige konnte nicht aktualisiert werden. Bitte neu anmelden.";
    public const string PersonalSaveFailedMessage =
        "Die Einstellungen konnten nicht gespeichert werden.";

    private readonly IAccountManagement _account;
    private readonly OptionsDialogCallbacks _view;
    private readonly ILogger _logger;

    /// <summary>
    /// Serialized copy of the effective model at open. It is restored on cancel and whenever the
    /// dialog goes back to the personal level, and it is null when no options existed at open.
    /// </summary>
    private OptionsSnapshot? _optionsSnapshot;
    /// <summary>
    /// Clone used as the personal-level baseline for the discard prompt.
    /// </summary>
    private OptionModel? _effectiveBaseline;
    /// <summary>
    /// Clone of the live model taken right after company values were copied in. It is the baseline
    /// for the company discard prompt and the company OK plan, and it stays null until a company
    /// load succeeds.
    /// </summary>
    private OptionModel? _companySnapshot;
    /// <summary>
    /// Started at open and awaited only when a theme has to be restored; cleared on close.
    /// </summary>
    private Task<string?>? _themeAtOpenTask;
    /// <summary>
    /// When true, a failed company load at open closes the dialog instead of leaving it on the
    /// personal level.
    /// </summary>
    private bool _companyOnly;
    private bool _centrallyManaged;
    /// <summary>
    /// Operation counter. Every entry point and every close increments it, so a continuation
    /// holding an older value is stale.
    /// </summary>
    private int _operation;

    public OptionsDialogController(
        IAccountManagement account,
        OptionsDialogCallbacks view,
        ILogger logger)
    {
        _account = account;
        _view = view;
        _logger = logger;
    }

    // True while the dialog window is showing.
    public bool IsOpen { get; private set; }

    // True while an operation is in flight; further presses are dropped.
    public bool Busy { get; private set; }

    // True while the dialog is still loading the level it opens in.
    public bool Opening { get; private set; }

    // True while the dialog is editing the company settings rather than
    // the user's own.
    public bool CompanyMode { get; private set; }

    // True when the bottom bar's company/user switch is shown.
    public bool ShowSwitch { get; private set; }

    // Incremented whenever the live model is replaced by a loaded or
    // restored level.
    public int Generation { get; private set; }

    public void Open()
    {
        var effective = _account.GetOptions();
        var centrallyManaged = OptionsDialogFlow.IsCentrallyManaged(_account.GetDatabaseParameter());

        // Refuses when the options are centrally managed and the model does not open in company
        // mode; the refusal runs unawaited and logs its own failures.
        if (!OptionsDialogFlow.MayOpen(effective, centrallyManaged))
        {
            _ = RefuseOpenAsync();
            return;
        }

        _centrallyManaged = centrallyManaged;
        // A null snapshot makes cancel and `RestoreEffectiveModel` do nothing to the live model.
        _optionsSnapshot = effective is null ? null : OptionsSnapshot.Capture(effective);

        _effectiveBaseline = effective is null
            ? null
            : OptionsRequestScope.Clone(effective);

        _companySnapshot = null;
        // The theme capture starts before `Show`, so it can complete while the user works in the
        // dialog.
        _themeAtOpenTask = _view.CaptureThemeAtOpen(effective?.Theme);
        ShowSwitch = OptionsDialogFlow.IsSwitchVisible(effective, centrallyManaged);
        // Example: `CompanyOnly` true, or a central FALSE, gives true, and a failed initial
        // company load then closes the dialog.
        _companyOnly = effective?.CompanyOnly == true || centrallyManaged;
        CompanyMode = false;

        IsOpen = true;

        // For a company open, `Busy` and `Opening` are set before `Show`, so OK, Reset and switch
        // presses are dropped until the load finishes.
        var operation = ++_operation;
        var opensInCompanyMode = OptionsDialogFlow.OpensInCompanyMode(effective);
        Opening = opensInCompanyMode;
        Busy = opensInCompanyMode;

        _view.Show();

        if (opensInCompanyMode)
        {
            // `SuperviseAsync` clears `Busy` and `Opening` afterwards, unless a newer operation
            // has taken the counter.
            _ = SuperviseAsync(operation, OpenCompanyAsync);
        }
    }

    // The single switch entry. Only a selection of the level that is not
    // already active starts a switch.
    public Task SelectLevelAsync(bool toCompany, bool selected)
    {
        // Example: `toCompany` true while `CompanyMode` is already true returns at once, and so
        // does any deselection event.
        if (!selected || toCompany == CompanyMode)
        {
            return Task.CompletedTask;
        }

        return RunBusyAsync(operation => SwitchLevelAsync(operation, toCompany));
    }

    // OK. A press while another operation is still in flight is dropped
    // silently.
    public Task AcceptAsync() => RunBusyAsync(
        CompanyMode
            ? AcceptCompanyAsync
            : AcceptPersonalAsync);

    /// <summary>
    /// The handler is chosen by `CompanyMode` at the moment of the press.
    /// </summary>
    public Task ResetAsync() => RunBusyAsync(
        CompanyMode
            ? ResetCompanyAsync
            : ResetPersonalAsync);

    /// <summary>
    /// Not guarded by `Busy`. Taking a new operation number makes any in-flight operation stale, so
    /// cancel wins over it.
    /// </summary>
    public async Task CancelAsync()
    {
        if (!IsOpen)
        {
            return;
        }

        var operation = ++_operation;

        try
        {
            var currentOptions = _account.GetOptions();
            var snapshot = _optionsSnapshot;

            if (snapshot is not null && currentOptions is not null)
            {
                var themeBeforeRestore = currentOptions.Theme;
                var themeAtOpen = _themeAtOpenTask is null
                    ? null
                    : await _themeAtOpenTask;

                // A close or another action during the theme await overtakes this cancel, which
                // then leaves the model alone.
                if (!IsCurrent(operation))
                {
                    return;
                }

                // Unlike `RestoreEffectiveModel`, this overwrites the device-local flags too.
                snapshot.Restore(currentOptions);

                // A non-blank theme captured at open takes precedence over the theme in the
                // snapshot.
                if (!string.IsNullOrWhiteSpace(themeAtOpen))
                {
                    currentOptions.Theme = themeAtOpen;
                }

                // Example: the live model showed "Dark" and the restore yields "Light", so
                // `RestoreTheme("Light")` runs. If both are the same, the view is not touched.
                if (!string.Equals(themeBeforeRestore, currentOptions.Theme, StringComparison.Ordinal))
                {
                    await _view.RestoreTheme(currentOptions.Theme);
                }
            }
        }
        finally
        {
            // The dialog closes even if the restore throws. The exception still reaches the
            // caller, because `CancelAsync` does not run through `SuperviseAsync`.
            await CloseDialogAsync(operation);
        }
    }

    /// <summary>
    /// Awaits the body, logs any exception instead of rethrowing it, and always signals a state
    /// change, even for a stale operation.
    /// </summary>
    private async Task SuperviseAsync(int operation, Func<int, Task> body)
    {
        try
        {
            await body(operation);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An Optionen dialog operation failed.");
        }
        finally
        {
            // Newer operations own Busy and Opening.
            if (operation == _operation)
            {
                Busy = false;
                Opening = false;
            }

            await _view.StateChangedAsync();
        }
    }

    // Every reentrant entry point sets the same guard synchronously.
    private Task RunBusyAsync(Func<int, Task> body)
    {
        // Drops the press when the dialog is closed or another operation runs.
        if (!IsOpen || Busy)
        {
            return Task.CompletedTask;
        }

        // `Busy` is set and the view notified before the first await, so a second press in the
        // same turn already sees `Busy`.
        var operation = ++_operation;
        Busy = true;
        _view.StateChanged();

        return SuperviseAsync(operation, body);
    }

    private async Task RefuseOpenAsync()
    {
        try
        {
            // The view is closed first, then the centrally-managed info is shown.
            await _view.Close();
            await _view.ShowInfo(OptionsDialogFlow.CentrallyManagedMessage);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "The centrally managed Optionen message failed.");
        }
    }

    /// <summary>
    /// False after any close, because `CloseDialogAsync` both clears `IsOpen` and advances the
    /// counter.
    /// </summary>
    private bool IsCurrent(int operation)
    {
        return IsOpen && operation == _operation;
    }

    private async Task OpenCompanyAsync(int operation)
    {
        // Loaded and Stale both end silently; only Failed reaches the message.
        if (await LoadCompanyLevelAsync(operation) != LevelLoad.Failed)
        {
            return;
        }

        Opening = false;
        await _view.ShowMessage(CompanyLoadFailedMessage);

        // Dialogs that may also edit personal settings stay open on the personal level after the
        // failure.
        if (IsCurrent(operation) && _companyOnly)
        {
            await CloseDialogAsync(operation);
        }
    }

    private async Task<LevelLoad> LoadCompanyLevelAsync(int operation)
    {
        // The dialog can be closed or overtaken during this await; the check below handles that.
        var company = await _account.LoadCompanyOptions();

        if (!IsCurrent(operation))
        {
            return LevelLoad.Stale;
        }

        var personal = _account.GetOptions();

        // Failed covers a missing company result as well as a missing live model.
        if (company is null || personal is null)
        {
            return LevelLoad.Failed;
        }

        // The company values go into the live model itself, so the dialog edits the same object in
        // both levels.
        OptionsRequestScope.CopyInto(company, personal);

        // The clone is taken after the copy, so it matches the live model at this point and later
        // differences are exactly the user's company edits.
        _companySnapshot = OptionsRequestScope.Clone(personal);
        CompanyMode = true;
        Opening = false;
        Generation++;

        return LevelLoad.Loaded;
    }

    // If the live model differs from the level snapshot, a Yes/No prompt
    // appears, and any answer but Yes leaves the level unchanged.
    private async Task SwitchLevelAsync(int operation, bool toCompany)
    {
        var live = _account.GetOptions();
        // The baseline matches the level being left: the company clone in company mode, the
        // open-time clone otherwise.
        var snapshot = CompanyMode ? _companySnapshot : _effectiveBaseline;

        // Without a live model or a baseline, the switch proceeds without asking.
        if (live is not null && snapshot is not null
            && OptionsDialogFlow.NeedsDiscardPrompt(snapshot, live))
        {
            var answer = await _view.Ask(
                OptionsDialogFlow.DiscardPrompt,
                MessageBoxButtons.YesNo);

            if (!IsCurrent(operation) || answer != DialogResult.Yes)
            {
                return;
            }
        }

        // Runs in both directions, so a company load also starts from the open-time state rather
        // than from discarded edits.
        RestoreEffectiveModel();

        if (!toCompany)
        {
            CompanyMode = false;
            var themeToRestore = await GetThemeToRestoreAsync();

            // The await above is where Close can overtake this branch.
            if (IsCurrent(operation))
            {
                await _view.RestoreTheme(themeToRestore);
            }

            return;
        }

        // A Stale result ends silently.
        var result = await LoadCompanyLevelAsync(operation);

        if (result == LevelLoad.Failed)
        {
            // `CompanyMode` was false before this switch and stays false, so the dialog remains on
            // the personal level.
            await _view.ShowMessage(CompanyLoadFailedMessage);
        }
    }

    // Puts the model captured at open back onto the live model.
    private void RestoreEffectiveModel()
    {
        var live = _account.GetOptions();

        // Does nothing when no model existed at open or the dialog has closed.
        if (live is null || _optionsSnapshot is null)
        {
            return;
        }

        // The device-local flags are kept across the restore.
        var debugMode = live.DebugMode;
        var showProfileCard = live.ShowProfileCard;

        _optionsSnapshot.Restore(live);

        live.DebugMode = debugMode;
        live.ShowProfileCard = showProfileCard;

        // Bumped even when nothing actually changed.
        Generation++;
    }

    /// <summary>
    /// Returns the theme captured at open when it is non-blank, otherwise the live model's current
    /// theme, which may be null.
    /// </summary>
    private async Task<string?> GetThemeToRestoreAsync()
    {
        var captured = _themeAtOpenTask is null
            ? null
            : await _themeAtOpenTask;

        return string.IsNullOrWhiteSpace(captured)
            ? _account.GetOptions()?.Theme
            : captured;
    }

    private async Task CloseDialogAsync(int operation)
    {
        // Only the current operation may close, so a second close or a stale close does nothing.
        if (!IsCurrent(operation))
        {
            return;
        }

        // Advancing the counter here makes every continuation still pending stale before the view
        // is closed.
        _operation++;
        IsOpen = false;
        Busy = false;
        Opening = false;
        CompanyMode = false;

        await _view.Close();
        // Snapshots are dropped only after the view has closed.
        ClearSnapshot();
        await _view.StateChangedAsync();
    }

    private void ClearSnapshot()
    {
        _optionsSnapshot = null;
        _effectiveBaseline = null;
        _companySnapshot = null;
        _themeAtOpenTask = null;
    }

    private async Task ResetPersonalAsync(int operation)
    {
        var model = _account.GetOptions();
        var themeBeforeReset = model?.Theme;

        if (model is not null)
        {
            // The flag is set on the live model before `SaveOptions`; if the save fails, it is put
            // back to null.
            model.SetDefaults = true;
        }

        var saved = await _account.SaveOptions();

        if (!IsCurrent(operation))
        {
            return;
        }

        if (!saved)
        {
            if (model is not null)
            {
                model.SetDefaults = null;
            }

            await _view.ShowMessage(PersonalSaveFailedMessage);
            return;
        }

        // The server resolved the defaults, including the server-side
        // theme default. Restore the displayed theme from that response.
        var themeAfterReset = ThemeNames.Normalize(_account.GetOptions()?.Theme);

        // Compares normalized names, so a reset that leaves the theme effectively the same does
        // not touch the view.
        if (!string.Equals(
            ThemeNames.Normalize(themeBeforeReset),
            themeAfterReset,
            StringComparison.Ordinal))
        {
            await _view.RestoreTheme(themeAfterReset);
        }

        await CloseDialogAsync(operation);
    }

    private async Task ResetCompanyAsync(int operation)
    {
        // The prompt comes first. The model is read after it, so the save uses the live state at
        // the time of the answer.
        var answer = await _view.Ask(
            OptionsDialogFlow.CompanyResetPrompt,
            MessageBoxButtons.YesNoWarning);

        var model = _account.GetOptions();

        if (!IsCurrent(operation) || answer != DialogResult.Yes || model is null)
        {
            return;
        }

        // A reset sends empty changed and replace key lists with `reset` true.
        var saved = await _account.SaveCompanyOptions(
            model,
            Array.Empty<string>(),
            Array.Empty<string>(),
            reset: true);

        if (!IsCurrent(operation))
        {
            return;
        }

        if (!saved)
        {
            await _view.ShowMessage(CompanyResetFailedMessage);
            return;
        }

        await FinishCompanySaveAsync(operation, CompanyResetReloadFailedMessage);
    }

    private async Task AcceptPersonalAsync(int operation)
    {
        var saved = await _account.SaveOptions();

        if (!IsCurrent(operation))
        {
            return;
        }

        if (!saved)
        {
            await _view.ShowMessage(PersonalSaveFailedMessage);
            return;
        }

        await CloseDialogAsync(operation);
    }

    private async Task AcceptCompanyAsync(int operation)
    {
        // Without a live model or a company clone, OK does nothing and the dialog stays open.
        var live = _account.GetOptions();

        if (live is null || _companySnapshot is null)
        {
            return;
        }

        var plan = OptionsDialogFlow.PlanCompanyOk(_companySnapshot, live);

        // With no company changes, only the device-local flags are saved. The open-time model is
        // put back, since company values were copied into it, and then the theme is restored and
        // the dialog closes.
        if (!plan.NeedsPrompt)
        {
            await _account.SaveDeviceLocalOptions(live.DebugMode, live.ShowProfileCard);

            if (IsCurrent(operation))
            {
                RestoreEffectiveModel();
                var themeToRestore = await GetThemeToRestoreAsync();

                if (IsCurrent(operation))
                {
                    await _view.RestoreTheme(themeToRestore);
                    await CloseDialogAsync(operation);
                }
            }

            return;
        }

        // Under a central FALSE, no question is asked and the answer is taken as Yes, so changed
        // values also replace personal settings.
        var answer = _centrallyManaged
            ? DialogResult.Yes
            : await _view.Ask(
                OptionsDialogFlow.ReplacePersonalPrompt,
                MessageBoxButtons.YesNoCancel);

        // Cancel or a closed prompt leaves the dialog open without saving.
        if (!IsCurrent(operation) || answer is not (DialogResult.Yes or DialogResult.No))
        {
            return;
        }

        // Example: the changed keys are ["Theme"]. With Yes, the replace keys are ["Theme"]; with
        // No, they are empty.
        var saved = await _account.SaveCompanyOptions(
            live,
            plan.ChangedKeys,
            plan.GetReplaceKeys(answer == DialogResult.Yes),
            reset: false);

        if (!IsCurrent(operation))
        {
            return;
        }

        if (!saved)
        {
            await _view.ShowMessage(CompanySaveFailedMessage);
            return;
        }

        await FinishCompanySaveAsync(operation, CompanySaveReloadFailedMessage);
    }

    // The workstation's device-local flags are saved before the post-save
    // reload replaces the model.
    private async Task FinishCompanySaveAsync(int operation, string reloadFailedMessage)
    {
        var live = _account.GetOptions();

        if (live is not null)
        {
            await _account.SaveDeviceLocalOptions(live.DebugMode, live.ShowProfileCard);
        }

        // The predicate lets the reload check whether this operation is still current.
        var reloaded = await _account.ReloadEffectiveOptions(
            () => IsCurrent(operation));

        if (!IsCurrent(operation))
        {
            return;
        }

        // On a failed reload, the open-time model is put back and the message tells the user to
        // sign in again.
        if (!reloaded)
        {
            RestoreEffectiveModel();
            await _view.ShowMessage(reloadFailedMessage);
        }

        if (!IsCurrent(operation))
        {
            return;
        }

        // After a successful reload, the reloaded model's normalized theme is used; otherwise the
        // theme captured at open is used.
        var themeToRestore = reloaded
            ? ThemeNames.Normalize(_account.GetOptions()?.Theme)
            : await GetThemeToRestoreAsync();

        if (!IsCurrent(operation))
        {
            return;
        }

        await _view.RestoreTheme(themeToRestore);
        await CloseDialogAsync(operation);
    }

    /// <summary>
    /// Stale means the dialog closed, or a newer operation started, during the load.
    /// </summary>
    private enum LevelLoad
    {
        Loaded,
        Failed,
        Stale
    }
}
