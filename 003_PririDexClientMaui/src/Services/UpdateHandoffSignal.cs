using System.Runtime.Versioning;
using PririDex.Common.Logging;
using Exception = System.Exception;

namespace PririDex.ClientMaui.Services;

/// <summary>
/// Named-event handoff between the running (updater) copy and its relaunched successor.
/// The updater creates a named, manual-reset event and passes the name to the relaunched client.
/// The successor signals the event.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class UpdateHandoffSignal {
    /// <summary>
    /// Named Local event. Local\ restricts the event to the current logon session (no cross-session
    /// signaling).
    /// </summary>
    internal const string NamePrefix = @"Local\PririDex.ClientMaui.Handoff.";
    internal static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);

    internal static string CreateName() {
        // A fresh GUID per update keeps two handoffs from sharing one event name.
        return NamePrefix + Guid.NewGuid().ToString("N");
    }

    /// <summary>
    /// Creates the named event in the non-signaled state. The caller owns the handle and must keep it
    /// alive/open for the whole wait window and dispose it afterwards.
    /// </summary>
    internal static EventWaitHandle Create(string name) {
        // Manual-reset keeps the event signaled, so a signal sent before the wait starts is still
        // seen.
        return new EventWaitHandle(false, EventResetMode.ManualReset, name);
    }

    /// <summary>
    /// Signals the event if it exists. Never throws: failure to signal is logged and false is returned.
    /// </summary>
    internal static bool TrySignal(string name) {
        if (string.IsNullOrWhiteSpace(name)) {
            return false;
        }

        try {
            // A missing event means the updater has already closed its handle, for example after
            // its wait timed out.
            if (!EventWaitHandle.TryOpenExisting(name, out EventWaitHandle? handle)) {
                Log4NetLogger.Info(typeof(UpdateHandoffSignal), "Handoff event '" + name + "' not found; nothing to signal.");
                return false;
            }

            using (handle) {
                handle.Set();
            }

            Log4NetLogger.Info(typeof(UpdateHandoffSignal), "Handoff event '" + name + "' signaled.");
            return true;
        } catch (Exception exception) {
            Log4NetLogger.Warn(typeof(UpdateHandoffSignal), "Handoff event '" + name + "' could not be signaled: " + exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Waits asynchronously (no blocking of the calling thread) for the event up to the timeout.
    /// Returns true if signaled, false on timeout (or on any wait failure).
    /// </summary>
    internal static Task<bool> WaitAsync(EventWaitHandle handle, TimeSpan timeout) {
        // Continuations run asynchronously so the thread-pool wait callback does not run the
        // awaiting code inline.
        TaskCompletionSource<bool> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);

        RegisteredWaitHandle? registration = null;
        try {
            registration = System.Threading.ThreadPool.RegisterWaitForSingleObject(
                waitObject: handle,
                callBack: static (state, timedOut) => {
                    TaskCompletionSource<bool> source = (TaskCompletionSource<bool>)state!;
                    source.TrySetResult(!timedOut);
                },
                state: completion,
                timeout: timeout,
                executeOnlyOnce: true);
        } catch (Exception exception) {
            Log4NetLogger.Warn(typeof(UpdateHandoffSignal), "Handoff wait could not start: " + exception.Message);
            completion.TrySetResult(false);
        }

        return completion.Task.ContinueWith(task => {
            // The registration is released after either outcome; it is null only when registration
            // failed.
            registration?.Unregister(null);
            return task.Result;
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }
}
