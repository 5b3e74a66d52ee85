using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Microsoft.JSInterop;
using PririDex.Common.DeepLinks;
using PririDex.Common.Generic;
using PririDex.Common.Infrastructure;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;
using PririDex.SharedComponents.Controls.TOTP;
using TypeConverter = PririDex.Common.Objects.Seltavan.TypeConverter;

namespace PririDex.ClientApp.Layout;

public partial class MainLayout : LayoutComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Opens the object named by a shared link. Links from another server are rejected with a
    /// dialog before any parsing, and links without a class and object id are ignored silently.
    /// </summary>
    private async Task OpenLinkAction(string? data)
    {
        if (string.IsNullOrWhiteSpace(data))
            return;

        if (!DeepLinkUriParser.HasMatchingOrigin(data, PririDex.Common.Models.Identity.ConfigurationHelper.ApiAddress))
        {
            await ShowDeepLinkErrorAsync("Dieser Link gehört zu einem anderen Server " +
                                         "und kann hier nicht geöffnet werden.");
            return;
        }

        if (!DeepLinkUriParser.TryExtractClassAndObjectId(data, out var classId, out var objectId))
            return;

        var o = Bom.GetBasicObject(classId, objectId);

        // Show an error dialog rather than opening an empty
        // window if the deep link references an object that
        // cannot be found.
        if (o == null)
        {
            await ShowDeepLinkErrorAsync("Objekt nicht gefunden.");
            return;
        }

        // The view is opened for exactly one object, given as "classId,objectId", and its view
        // type is taken from the user's settings.
        var openSep = new OpenSepView
        {
            Name = "OpenSepView",
            CurrentObjects = new List<string>
                { classId + "," + objectId },
            TopDown = false,
            TreeView = false,
            ViewTypeBySettings = true
        };

        // The view definition travels as indented JSON in the script arguments. The custom
        // converter is needed so that Seltavan object types serialize.
        var data1 = new ExecuteScriptArgs
        {
            Sender = o,
            Generic = JsonSerializer.Serialize(openSep, new JsonSerializerOptions
            {
                WriteIndented = true,
                Converters =
                {
                    new TypeConverter() // → Serializing SeltavanObject types
                }
            })
        };

        await o.ExecuteScript(data1, string.Empty);
    }

    /// <summary>
    /// Processes the outcome of the two-factor setup.
    /// On confirmation it stores the secret on the cached user,
    /// persists it to local storage and shows the verification dialog;
    /// on cancellation it logs the user out.
    /// </summary>
    private async Task ShowCodeWindow(TotpSetupResult result)
    {
        // Result.Secret is taken as non-null only on the confirmed path.
        if (result.Confirmed)
        {
            var secret = result.Secret!;

            // Keep the cached user in sync with local storage so that
            // bearer token acquisitions embed the key from this point on.
            _storedSecret = secret;
            var localUser = StateProvider.GetUser();
            if (localUser != null)
                localUser.TwoFaKey = secret;

            // The flag is set only when a cached user exists. If there is none, a null user is
            // still written to local storage under "UserInfo".
            if (localUser != null)
                localUser.Use2Fa = true;

            await StateProvider
                .GetLocalStorage()
                .SetItemAsync("UserInfo", localUser);

            // The server is updated after local storage, so a failing server call still leaves the
            // secret stored locally.
            await UpdateUserInfo(_storedSecret);
            await InvokeAsync(StateHasChanged);

            if (_verifyDialog is not null)
                _verifyDialog.IsVisible = true;
        }


        else
        {
            await StateProvider.LogoutAsync();
        }
    }

    /// <summary>
    /// Arms the automatic logoff of a signed-in session: the shift times of the "Schichtbuch" settings,
    /// the decide seconds and snooze minutes of "Application"; without a valid time it stays off. A
    /// check each second shows the dialog when a time is due; Exit, no decision, or the end of the one
    /// snooze signs the user out.
    /// </summary>
    private void StartAutoLogoffScheduler()
    {
        string Setting(string section, string key) => DatabaseParameter.GetParameterValue(StateProvider, section, key, string.Empty);
        string shiftTimes = string.Join(";", AutoLogoffSchedule.ShiftTimeKeys.Select(key => Setting(AutoLogoffSchedule.ShiftSection, key)));
        if (!AutoLogoffSchedule.TryParseTimes(shiftTimes, out var times) || Interlocked.Exchange(ref _autoLogoffStarted, 1) == 1)
            return;

        _autoLogoffDecideSeconds = AutoLogoffSchedule.ParsePositiveIntOrDefault(Setting(AutoLogoffSchedule.Section, AutoLogoffSchedule.DecideTimeKey), AutoLogoffSchedule.DefaultDecideSeconds);
        _autoLogoffSnoozeMinutes = AutoLogoffSchedule.ParsePositiveIntOrDefault(Setting(AutoLogoffSchedule.Section, AutoLogoffSchedule.SnoozeKey), AutoLogoffSchedule.DefaultSnoozeMinutes);
        var coordinator = _autoLogoffCoordinator = new AutoLogoffCoordinator(times, TimeSpan.FromSeconds(_autoLogoffDecideSeconds), TimeSpan.FromMinutes(_autoLogoffSnoozeMinutes));
        coordinator.Arm(DateTime.Now);
        _autoLogoffCancellation = new CancellationTokenSource();
        _ = RunAutoLogoffSchedulerAsync(coordinator, _autoLogoffDecideSeconds, _autoLogoffCancellation.Token);
    }

    private async Task RunAutoLogoffSchedulerAsync(AutoLogoffCoordinator coordinator, int decideSeconds, CancellationToken cancellation)
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            while (await timer.WaitForNextTickAsync(cancellation))
            {
                var result = coordinator.Check(DateTime.Now);
                if (result == AutoLogoffCheckResult.ShowPrompt)
                {
                    await _autoLogoffDialog.ShowAsync(decideSeconds, async decision =>
                    {
                        if (decision == AutoLogoffDecision.Snooze && coordinator.TryCancelToSnooze(DateTime.Now))
                            return;
                        coordinator.RequestExit();
                        await StateProvider.LogoutAsync();
                    });
                }
                else if (result == AutoLogoffCheckResult.HardExit)
                {
                    await StateProvider.LogoutAsync();
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            LogManager.GetLogger(typeof(MainLayout)).Error("The automatic-logoff scheduler failed.", ex);
        }
    }

    /// <summary>
    /// Shutdown of the idle auto-logoff. The countdown source is swapped out atomically so that
    /// only one caller ever cancels it, and a second call finds null and skips the cancel.
    /// </summary>
    private async Task StopAutoLogoffSchedulerAsync()
    {
        // Cancel and release the automatic-logoff countdown before
        // closing its dialog.
        var autoLogoffCancellation = Interlocked.Exchange(ref _autoLogoffCancellation, null);

        // A concurrent teardown may already have disposed the source, so that exception is
        // swallowed here instead of aborting the rest of the reset.
        try
        {
            autoLogoffCancellation?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        _autoLogoffCoordinator = null;
        _autoLogoffDecideSeconds = 0;
        _autoLogoffSnoozeMinutes = 0;
        // Bumping the generation lets any countdown or config retry still in flight see that its
        // session has ended and drop its result.
        Interlocked.Increment(ref _autoLogoffSessionGeneration);
        Interlocked.Exchange(ref _autoLogoffConfigRetryCount, 0);
        Interlocked.Exchange(ref _autoLogoffConfigRetryPending, 0);
        Interlocked.Exchange(ref _autoLogoffStarted, 0);

        // The dialog is closed last and on the renderer's context. A failure here is only logged
        // at debug level, so disposal never throws from this point.
        if (_autoLogoffDialog is not null)
        {
            try
            {
                await InvokeAsync(_autoLogoffDialog.CloseAsync);
            }
            catch (Exception ex)
            {
                LogManager.GetLogger(typeof(MainLayout)).Debug("Closing the automatic-logoff dialog during teardown failed.", ex);
            }
        }
    }

    /// <summary>
    ///     Persists the free-text fields of the entered measurement to the
    ///     Seltavan object identified by the message and reports whether the
    ///     server answered with content.
    /// </summary>
    private async Task<bool> HandlePegelMeasurement(PegelMessungWindowMessage messung)
    {
        if (string.IsNullOrEmpty(messung.ObjectKey))
            return false;

        BasicObjectManager.UnwrapKey(messung.ObjectKey, out var classId, out var objectId);

        if (classId <= 0 || objectId <= 0)
            return false;

        var classManager = StateProvider.GetClassManager();

        if (classManager == null)
            return false;

        var seltavanClass = await classManager.GetClassAsync(classId);

        if (seltavanClass == null)
            return false;

        List<SeltavanObjectValue> values = new List<SeltavanObjectValue>();

        List<SeltavanObjectValue> keys = new List<SeltavanObjectValue>();

        // The row is addressed by OBJECT_ID alone, and the update script runs server-side on it.
        keys.Add(new SeltavanObjectValue
        {
            Value = objectId, ClassName = seltavanClass.Name, ClassId = seltavanClass.Id, FieldName = "OBJECT_ID"
        });

        // Null inputs are sent as empty strings, so an omitted field clears the stored value
        // rather than leaving it unchanged.
        values.Add(new SeltavanObjectValue
        {
            Value = messung.PegelValue ?? string.Empty, ClassName = seltavanClass.Name, ClassId = seltavanClass.Id,
            FieldName = "PEGELVALUE"
        });

        values.Add(new SeltavanObjectValue
        {
            Value = messung.SichtValue ?? string.Empty, ClassName = seltavanClass.Name, ClassId = seltavanClass.Id,
            FieldName = "SICHTVALUE"
        });

        values.Add(new SeltavanObjectValue
        {
            Value = messung.MemoText ?? string.Empty, ClassName = seltavanClass.Name, ClassId = seltavanClass.Id,
            FieldName = "MEMOTEXT"
        });

        HandleObject ho = new HandleObject
        {
            ClassId = seltavanClass.Id, ClassName = seltavanClass.Name, Keys = keys,
            Values = values, Mode = "UPDATE", Script = "ESTW_WAB_2.ixvonix [AddPegelmessung]"
        };

        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true
        };

        var uri = StateProvider.GetHttpClient().BaseAddress + "HandleObject/";

        ho.Token = StateProvider.GetTokenId();

        var body = new StringContent(JsonSerializer.Serialize(ho, options), System.Text.Encoding.UTF8,
            "application/json");

        var response = await StateProvider.GetHttpClient().PostAsync(uri, body);

        if (response.IsSuccessStatusCode)
        {
            string? overallReportResponse = await response.Content.ReadAsStringAsync();

            if (!string.IsNullOrWhiteSpace(overallReportResponse))
                return true;
        }

        return false;
    }
}
