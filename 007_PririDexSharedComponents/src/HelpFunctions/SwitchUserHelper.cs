using System;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using PririDex.Common.Generic;
using PririDex.Common.Identity;
using PririDex.Common.Logging;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;
using PririDex.SharedComponents.ProfileCard.Model;
using Exception = System.Exception;

namespace PririDex.SharedComponents.HelpFunctions
{
    /// <summary>
    /// Per-provider state lives in a ConditionalWeakTable, so it is collected together with the
    /// IAccountManagement instance and needs no explicit cleanup.
    /// </summary>
    public static class SwitchUserHelper
    {
        /// <summary>
        /// Holds permission-state metadata for one authentication session.
        /// </summary>
        /// <remarks>
        /// <see cref="CachedTokenId"/> ties cached results to the session in which they were resolved, preventing
        /// results from previous sessions from being reused. <see cref="CachedEnabled"/>
        /// stores only completed positive or negative results; failed lookups remain uncached and retryable.
        /// <see cref="EnablementLookup"/> coalesces concurrent checks, while <see cref="IsExecuting"/>
        /// prevents duplicate WorkspaceHost submissions for the same account provider.
        /// </remarks>
        private sealed record State
        {
            /// <summary>
            /// Gets or sets the authentication token that produced the cached enablement result.
            /// </summary>
            /// <remarks>
            /// Login and logout events can reuse a component instance, so this value must be compared before using
            /// any cached enablement result.
            /// </remarks>
            public string CachedTokenId { get; set; }

            /// <summary>
            /// Gets or sets the last successfully completed enablement result for the current token.
            /// </summary>
            /// <remarks>
            /// A <see langword="null"/> value means no completed result is currently cached. Failed lookups must keep
            /// it <see langword="null"/> so later checks can retry enablement.
            /// </remarks>
            public bool? CachedEnabled { get; set; }

            /// <summary>
            /// Gets or sets the active enablement lookup for the current authentication state.
            /// </summary>
            /// <remarks>
            /// Concurrent checks await the same lookup. A failed lookup is cleared so a later check can retry.
            /// </remarks>
            public Task<bool> EnablementLookup { get; set; }

            /// <summary>
            /// Gets or sets whether this state container is currently awaiting the WorkspaceHost result.
            /// </summary>
            /// <remarks>
            /// This flag is tied to the container's lifetime, which is bound to the account provider instance.
            /// </remarks>
            public bool IsExecuting { get; set; }
        }

        /// <summary>
        /// Stores per-account UI state outside the shared provider interface.
        /// </summary>
        private static readonly ConditionalWeakTable<IAccountManagement, State> States = new();

        /// <summary>
        /// Executes the WorkspaceHost SwitchUser script for the current Objekt card.
        /// </summary>
        /// <param name="stateProvider">The authenticated account provider that exposes the global IsOnline state.</param>
        /// <param name="profileCardModel">The ProfileCard model containing the current Objekt and navigation state.</param>
        /// <returns>A task that completes when the script request has been submitted, skipped, or failed.</returns>
        /// <remarks>
        /// Skipped outcomes are logged as debug diagnostics, all other outcomes at info level.
        /// The command is disabled when the account is explicitly offline or the current user has no
        /// personnel group.
        /// </remarks>
        public static async Task<SwitchUserOutcome> ExecuteSwitchUserAsync(IAccountManagement stateProvider, ProfileCardModel profileCardModel)
        {
            ArgumentNullException.ThrowIfNull(stateProvider);

            Common.Objects.Seltavan.BasicObject obj = profileCardModel?.ObjDataModel?.GetBasicObject();
            // Both a missing model or data model and a missing basic object count as "no card".
            // Nothing is locked or logged as busy in that case.
            if (profileCardModel?.ObjDataModel == null || obj == null)
            {
                return LogOutcome(SwitchUserOutcome.SkippedNoCard);
            }

            // The enablement check runs before the busy flag is set, so a disabled account never
            // marks the state as executing.
            if (!await IsSwitchUserEnabledAsync(stateProvider).ConfigureAwait(true))
            {
                return LogOutcome(SwitchUserOutcome.NotEnabled);
            }

            // This is the same State instance that IsSwitchUserEnabledAsync uses for the same
            // provider. All of its fields are read and written only under lock(state).
            State state = States.GetValue(stateProvider, _ => new State());
            lock (state)
            {
                // A second call for the same provider while the script is still awaited returns
                // SkippedBusy instead of submitting again.
                if (state.IsExecuting)
                {
                    return LogOutcome(SwitchUserOutcome.SkippedBusy);
                }

                state.IsExecuting = true;
            }

            try
            {
                SwitchUser generic = new()
                {
                    Name = "SwitchUser"
                };

                // A new options instance is built on every call. The TypeConverter has to be
                // registered so the SwitchUser payload serializes in the form the script host
                // expects.
                JsonSerializerOptions jsonOptions = new()
                {
                    Converters = { new TypeConverter() },
                    WriteIndented = true
                };

                ExecuteScriptArgs args = new()
                {
                    Sender = obj,
                    Generic = JsonSerializer.Serialize(generic, jsonOptions)
                };

                await profileCardModel.ObjDataModel.ExecuteScript(args, profileCardModel.CallBackId).ConfigureAwait(true);
                return LogOutcome(SwitchUserOutcome.Completed);
            }
            catch (Exception exception)
            {
                // Every exception from the script call, including cancellation, is turned into
                // TransportFailed. This method never rethrows once the flag is set.
                return LogOutcome(SwitchUserOutcome.TransportFailed, exception);
            }
            finally
            {
                // The finally block always clears the flag, whether the call succeeded or failed,
                // so a fault cannot leave the provider permanently busy.
                lock (state)
                {
                    state.IsExecuting = false;
                }
            }
        }

        /// <summary>
        /// Resolves whether SwitchUser may be exposed for <paramref name="stateProvider"/>.
        /// </summary>
        /// <remarks>
        /// Results are cached per token. Concurrent checks share one lookup; a failed lookup returns
        /// <see langword="false"/> and is not cached, so a later check retries. A token change discards the
        /// cached result and any pending lookup.
        /// </remarks>
        /// <param name="stateProvider">The account provider that exposes the published online state and valid token.</param>
        /// <returns><see langword="false"/> when the account is explicitly offline; otherwise <see langword="true"/> when the current user has a personnel group.</returns>
        public static async Task<bool> IsSwitchUserEnabledAsync(IAccountManagement stateProvider)
        {
            ArgumentNullException.ThrowIfNull(stateProvider);

            // Only an explicit false disables the command. A null IsOnline falls through to the
            // lookup.
            if (stateProvider.IsOnline == false)
            {
                return false;
            }

            State state = States.GetValue(stateProvider, _ => new State());
            string tokenId = stateProvider.GetTokenId();
            Task<bool> lookup;
            lock (state)
            {
                // A changed token, for example after logout and login on the same provider, drops
                // the cached result and orphans any lookup still in flight.
                if (!string.Equals(
                        state.CachedTokenId,
                        tokenId,
                        StringComparison.Ordinal))
                {
                    state.CachedTokenId = tokenId;
                    state.CachedEnabled = null;
                    state.EnablementLookup = null;
                }

                if (state.CachedEnabled.HasValue)
                {
                    return state.CachedEnabled.Value;
                }

                // Concurrent callers with the same token share one lookup task instead of each
                // starting their own.
                state.EnablementLookup ??= DetermineSwitchUserEnabledAsync(stateProvider);
                lookup = state.EnablementLookup;
            }

            bool enabled;
            try
            {
                enabled = await lookup.ConfigureAwait(true);
            }
            catch (Exception exception)
            {
                lock (state)
                {
                    // The shared lookup is cleared only if it is still the current one. This way a
                    // newer lookup started after a token change is left alone.
                    if (ReferenceEquals(state.EnablementLookup, lookup))
                    {
                        state.EnablementLookup = null;
                    }
                }

                Log4NetLogger.Debug(
                    typeof(SwitchUserHelper),
                    "SwitchUser enablement lookup failed.",
                    exception);
                return false;
            }

            lock (state)
            {
                // The result is discarded if the token changed, or the lookup was replaced, while
                // it was being awaited. The caller gets false, and the stale value is not cached
                // under the new token.
                if (!string.Equals(
                        state.CachedTokenId,
                        tokenId,
                        StringComparison.Ordinal) ||
                    !ReferenceEquals(state.EnablementLookup, lookup))
                {
                    return false;
                }

                state.CachedEnabled = enabled;
                state.EnablementLookup = null;
            }

            return enabled;
        }

        /// <summary>
        /// Determines availability from the current user's personnel group.
        /// </summary>
        /// <param name="stateProvider">The account provider that exposes the current profile.</param>
        /// <returns>A completed task containing whether a current personnel group exists.</returns>
        private static Task<bool> DetermineSwitchUserEnabledAsync(IAccountManagement stateProvider)
        {
            // The check is synchronous. A null user or a blank personnel group means false.
            return Task.FromResult(!string.IsNullOrWhiteSpace(stateProvider.GetUser()?.PersonnelGroup));
        }

        /// <summary>
        /// Records a terminal SwitchUser outcome at the helper boundary and returns it unchanged.
        /// </summary>
        /// <remarks>
        /// Skipped requests are debug records, all other outcomes info records. A transport fault is
        /// additionally logged as a debug record.
        /// </remarks>
        /// <param name="outcome">The terminal execution outcome to record.</param>
        /// <param name="exception">The transport fault associated with a failed script request.</param>
        /// <returns>The unchanged terminal execution outcome.</returns>
        private static SwitchUserOutcome LogOutcome(SwitchUserOutcome outcome, Exception exception = null)
        {
            // Only the skipped outcomes are logged at debug level. NotEnabled, Completed and
            // TransportFailed are logged at info level.
            if (outcome is (SwitchUserOutcome.SkippedNoCard or
                SwitchUserOutcome.SkippedBusy))
            {
                Log4NetLogger.Debug(typeof(SwitchUserHelper), $"SwitchUser outcome: {outcome}.");
            }
            else
            {
                Log4NetLogger.Info(typeof(SwitchUserHelper), $"SwitchUser outcome: {outcome}.");
            }

            if (exception is not null)
            {
                Log4NetLogger.Debug(typeof(SwitchUserHelper), "SwitchUser transport failed.", exception);
            }

            return outcome;
        }
    }
}
