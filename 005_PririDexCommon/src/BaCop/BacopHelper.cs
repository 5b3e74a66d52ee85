/*
 * Creates, tracks and sends BaCoP requests over a Seltavan client. BacopHelper builds BaCopTask
 * objects and keeps them in a static history guarded by a lock. AddTask only starts a task, while
 * SendMessage sends it and awaits the reply. Each task registers a callback under its own GUID and
 * puts the same GUID into the header's AckCallBack, so the reply to a queued call arrives through
 * MessageReturn and ends SendMessage's polling loop. BaCopMapInstance turns reference numbers into
 * display messages and a content hash, and each task derives its timing figures from its start and
 * end times.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;
using Version = PririDex.Common.Constants.Version;

namespace PririDex.Common.BaCop
{
    public class BacopHelper
    {
        /// <summary>
        /// Guards every read and write of _tasks; the Tasks getter hands out a copy so callers
        /// never enumerate the live list.
        /// </summary>
        private static readonly object TasksSyncRoot = new();
        /// <summary>
        /// The list is private, so entries are added only through AddTaskToHistory and removed only
        /// through RemoveTask.
        /// </summary>
        private static readonly List<BaCopTask> _tasks = new();

        /// <summary>
        /// Builds a task addressed to the fixed "BaCoP" recipient with empty data, logs it and
        /// starts it; nothing is sent here. msgId becomes the task's reference number for its
        /// action text.
        /// </summary>
        public static BaCopTask? AddTask(IAccountManagement? stateProvider, ISeltavanClientClient? client, string message, string? msgId, bool showWaitingIndicator = true)
        {
            SeltavanClientHeader header = new() { Method = message, Recipient = "BaCoP" };

            var task = new BaCopTask(stateProvider, client, header, string.Empty, msgId);
            AddTaskToHistory(task);
            task.Start();

            // The indicator is switched off only after Start has registered the task with the
            // state provider.
            if (!showWaitingIndicator)
                stateProvider?.SetShowWaitingIndicator(false);

            return task;
        }

        public static void RemoveTask(BaCopTask? t)
        {
            if (t != null)
                lock (TasksSyncRoot)
                {
                    _tasks.Remove(t);
                }
        }

        /// <summary>
        /// Resolves the recipient from the client's current Seltavan client info and returns an
        /// empty string when there is none; otherwise the header overload does the work.
        /// </summary>
        public static async Task<string> SendMessage(IAccountManagement? stateProvider, ISeltavanClientClient? client, string? method, string content, string? msgId, bool log = true)
        {
            SeltavanClientInfo? sCi = await client.GetSeltavanClient();
            if (sCi == null)
                return string.Empty;
            SeltavanClientHeader header = new()
            {
                Recipient = sCi.ClientId,
                Method = method
            };

            return await SendMessage(stateProvider, client, header, content, msgId, log);
        }

        /// <summary>
        /// log only decides whether the task enters the history; background tasks are not
        /// registered with the state provider and leave the waiting indicator untouched (see
        /// BaCopTask.SendMessage).
        /// </summary>
        public static async Task<string> SendMessage(IAccountManagement? stateProvider, ISeltavanClientClient? client, SeltavanClientHeader header, string data, string? msgId, bool log = true, bool background = false)
        {
            var task = new BaCopTask(stateProvider, client, header, data, msgId)
            {
                IsBackground = background
            };
            if (log)
                AddTaskToHistory(task);
            return await task.SendMessage();
        }

        public static void AddTaskToHistory(BaCopTask task)
        {
            lock (TasksSyncRoot)
                _tasks.Add(task);
        }

        /// <summary>
        /// Returns an array snapshot taken under the lock, so tasks added or removed afterwards do
        /// not show up in it.
        /// </summary>
        public static IReadOnlyList<BaCopTask> Tasks
        {
            get
            {
                lock (TasksSyncRoot)
                    return _tasks.ToArray();
            }
        }
    }

    public class BaCopMapInstance
    {
        public List<BaCopMapping>? Mappings { get; set; }

        /// <summary>
        /// The hash depends on Version.Value and, for each distinct non-empty RefNumber in sorted
        /// order, on the first mapping with that number. Mappings B then A give the same text
        /// ",A&lt;desc&gt;&lt;msg&gt;&lt;doc&gt;,,B&lt;desc&gt;&lt;msg&gt;&lt;doc&gt;," as A then
        /// B, so list order does not matter, while a version change alters the hash.
        /// </summary>
        public string GetHash()
        {
            List<string> refNumbers = [];

            if (Mappings != null)
            {
                foreach (var m in Mappings)
                {
                    if (!string.IsNullOrEmpty(m.RefNumber) && !refNumbers.Contains(m.RefNumber))
                        refNumbers.Add(m.RefNumber);
                }
            }

            refNumbers.Sort();

            var sb = new StringBuilder();
            if (Mappings != null)
            {
                foreach (var refNumber in refNumbers)
                {
                    foreach (var m in Mappings)
                    {
                        if (m.RefNumber == refNumber)
                        {
                            sb.Append(",");
                            sb.Append(refNumber);
                            sb.Append(m.Description ?? string.Empty);
                            sb.Append(m.Message ?? string.Empty);
                            sb.Append(m.Documentation ?? string.Empty);
                            sb.Append(",");
                            // Only the first mapping per RefNumber is used; later duplicates never
                            // change the hash.
                            break;
                        }
                    }
                }
            }

            return Objects.HelpFunctions.GetHashString(Version.Value + "," + sb);
        }

        /// <summary>
        /// id is "RefNumber|arg0|arg1…". For id "E12|foo|bar" and a mapping E12 with Message "Open
        /// {0} in {1}", the result is "Open foo in bar". Without a matching RefNumber, or without
        /// Mappings, defaultMessage comes back unchanged.
        /// </summary>
        public string GetMessage(string defaultMessage, string id)
        {
            var msg = defaultMessage;
            if (Mappings == null)
                return msg;
            var arr = id.Split("|");
            if (arr.Length > 0)
            {
                foreach (var m in Mappings)
                {
                    if (m.RefNumber == arr[0])
                    {
                        // A matching mapping whose Message is null yields an empty string, not the
                        // default.
                        msg = m.Message ?? string.Empty;

                        for (var i = 1; i < arr.Length; i++)
                            msg = msg.Replace("{" + (i - 1) + "}", arr[i]);
                        break;
                    }
                }
            }

            return msg;
        }
    }

    public class BaCopMapping
    {
        public string? RefNumber { get; set; }
        public string? Description { get; set; }
        public string? Message { get; set; }
        public string? Documentation { get; set; }
    }

    public class BaCopTask
    {
        private IAccountManagement? _stateProvider;
        private ISeltavanClientClient? _client;
        private SeltavanClientHeader _header;
        private string? _data;
        private bool _unregister = false;
        private string? _messageResult;
        private string? _messageQueue;
        /// <summary>
        /// _endTime stays DateTime.MinValue until the task finishes, and Duration reads that as
        /// zero.
        /// </summary>
        private DateTime _startTime = DateTime.Now;
        private DateTime _endTime = DateTime.MinValue;
        private string _status = "(Leer)";
        /// <summary>
        /// Serves as callback key, as the header's AckCallBack value and as TaskId.
        /// </summary>
        private Guid _taskId = Guid.NewGuid();
        private string? _UserName = string.Empty;
        private string? _SessionId = string.Empty;
        private string? _Message = string.Empty;
        /// <summary>
        /// Cache the values computed by CTT and STT; zero means "not yet computed", so a zero
        /// result is recomputed on the next read.
        /// </summary>
        private TimeSpan _CTT = TimeSpan.Zero;
        private TimeSpan _STT = TimeSpan.Zero;

        public BaCopTask(IAccountManagement? stateProvider, ISeltavanClientClient? client, SeltavanClientHeader header, string? data, string? refNumber)
        {
            _stateProvider = stateProvider;
            _client = client;
            _header = header;
            _data = data;

            // The same key is used for the callback registered below.
            _header.AckCallBack = _taskId.ToString();

            if (_client != null)
            {
                // Records that a registration exists, so Unregister and UnregisterAsync remove it
                // at most once between them.
                _unregister = true;
                _client.RegisterCallBackMethod(_taskId.ToString(), MessageReturn);
            }

            if (_stateProvider != null)
            {
                var usr = _stateProvider.GetUser();
                _UserName = usr?.Login ?? string.Empty;
                _SessionId = _stateProvider.GetTokenId();

                // Action text comes from the mapping, looked up by refNumber with the method name
                // as the default. When refNumber is "X", the method name is used. A blank result
                // falls back to the raw refNumber.
                if (_stateProvider.GetBaCopMapping() != null)
                {
                    _Message = _stateProvider.GetBaCopMapping()?.GetMessage(_header.Method ?? string.Empty, refNumber ?? string.Empty);
                }

                if (refNumber == "X")
                    _Message = _header.Method ?? string.Empty;

                if (string.IsNullOrWhiteSpace(_Message))
                    _Message = refNumber;

            }
        }

        public CancellationTokenSource? Cancellation { get; set; }
        public bool IsBackground { get; init; }

        /// <summary>
        /// Removes the callback registration if neither Stop nor a reply has done so already.
        /// </summary>
        ~BaCopTask()
        {
            Unregister();
        }

        private void Unregister()
        {
            if (_unregister)
            {
                _unregister = false;
                Debug.Assert(_client != null, "_client != null");
                _client.UnRegisterCallBackMethod(_taskId.ToString());
            }
        }

        private async Task UnregisterAsync()
        {
            if (_unregister)
            {
                _unregister = false;
                Debug.Assert(_client != null, "_client != null");
                await _client.UnRegisterCallBackMethod(_taskId.ToString())!;
            }
        }

        /// <summary>
        /// Reply callback: drops its own registration, then stores the payload. That ends
        /// SendMessage's wait loop, and the sender gets "OK".
        /// </summary>
        private async Task<string?> MessageReturn(string? sender, string? msg)
        {
            await UnregisterAsync();
            _messageResult = msg;
            return "OK";
        }

        /// <summary>
        /// Registers the task with the state provider and restarts the clock; sends nothing.
        /// </summary>
        public void Start()
        {
            _stateProvider?.AddTask(this);
            _startTime = DateTime.Now;
            _status = "Läuft ...";
        }

        /// <summary>
        /// Ends the task locally: drops the callback, hides the waiting indicator and stamps the
        /// current time.
        /// </summary>
        public void Stop()
        {
            Unregister();

            if (_stateProvider != null)
                _stateProvider.ShowWaitingIndicator = false;

            _endTime = DateTime.Now;
            _status = "Abgeschlosssen";
        }

        /// <summary>
        /// Unlike Stop, this keeps the callback registration and the waiting indicator as they are
        /// and takes the end time from the caller.
        /// </summary>
        public void Complete(DateTime endTime)
        {
            _endTime = endTime;
            _status = "Abgeschlosssen";
        }

        /// <summary>
        /// ObjectDisposedException from a token source that was already disposed is ignored, and
        /// the property is cleared in any case.
        /// </summary>
        public void Cancel()
        {
            if (Cancellation != null)
            {
                try
                {
                    Cancellation?.Cancel();
                    Cancellation?.Dispose();
                }
                catch (ObjectDisposedException)
                {
                    // We don't have to log this!
                }

                Cancellation = null;
            }

            // Only a call that was answered with a queue id can be cancelled remotely. The queue
            // id is the payload of a "CancelTask" call, sent to the same recipient without
            // awaiting it, with a 30-second timeout.
            if (_messageQueue != null)
            {
                SeltavanClientHeader header = new()
                {
                    Method = "CancelTask",
                    Recipient = _header.Recipient,
                    Sender = _header.Sender,
                    Token = _header.Token
                };

                var send = _messageQueue;
                _ = _client?.CallMethodAsync(header, send, TimeSpan.FromSeconds(30));
                _messageQueue = null;
                // An empty result ends SendMessage's wait loop, which then returns an empty
                // string.
                _messageResult = string.Empty;
            }
        }

        /// <summary>
        /// Returns null without sending when there is no client, it is not initialized, or it has
        /// no client info.
        /// </summary>
        public async Task<string?> SendMessage()
        {
            if (_client == null)
                return null;

            if (!await _client.GetIsInitialized())
                return null;

            SeltavanClientInfo? sCi = await _client.GetSeltavanClient();
            if (sCi == null)
                return null;

            if (!IsBackground)
                _stateProvider?.AddTask(this);
            // Overwrites any recipient in the header with the current client id.
            _header.Recipient = sCi.ClientId;
            _startTime = DateTime.Now;
            _status = "Läuft ...";
            string? result;
            try
            {
                // Timeout is 15 × 60 + 2 = 902 seconds.
                result = await _client.CallMethodAsync(_header, _data, TimeSpan.FromSeconds(15 * 60 + 2));

                // A reply of "QUEUED:abc" means the work was queued; the 7-character prefix is cut
                // off, leaving queue id "abc" for Cancel.
                if (result != null && result.StartsWith("QUEUED:"))
                    _messageQueue = result[7..];
                // Polls every 100 ms until MessageReturn stores the reply or Cancel sets an empty
                // result.
                while (result != null && result.StartsWith("QUEUED:") && _messageResult == null)
                {
                    await Task.Delay(100);
                }

                // For a queued call the final result is the payload delivered to the callback, not
                // the "QUEUED:" text.
                if (result != null && result.StartsWith("QUEUED:"))
                {
                    _messageQueue = null;
                    result = _messageResult;
                }
            }
            finally
            {
                // Runs even when the call throws, so the end time and the completed status are
                // always set.
                _endTime = DateTime.Now;
                _status = "Abgeschlosssen";

                if (_stateProvider != null && !IsBackground)
                    _stateProvider.ShowWaitingIndicator = false;
            }
            return result;
        }

        /// <summary>Returns a random duration equal to a random percentage of <paramref name="source"/>.</summary>
        /// <param name="source">Total duration (>= TimeSpan.Zero).</param>
        /// <param name="minPercent">Inclusive minimum percentage (0..100).</param>
        /// <param name="maxPercent">Inclusive maximum percentage (0..100, max > 0).</param>
        /// <param name="rng">
        /// Optional Random instance; if null, uses <see cref="Random.Shared"/>.
        /// </param>
        public static TimeSpan RandomPercentOf(
            TimeSpan source,
            double minPercent = 1.0,
            double maxPercent = 5.0,
            Random? rng = null)
        {
            // The checks enforce 0 ≤ min < max ≤ 100, with max > 0 and a non-negative source; min
            // = max is rejected.
            if (source < TimeSpan.Zero)
                throw new ArgumentOutOfRangeException(nameof(source), "TimeSpan must be non-negative.");

            if (minPercent < 0 || maxPercent <= 0 || minPercent >= maxPercent)
                throw new ArgumentOutOfRangeException(nameof(minPercent),
                    "Require 0 <= min < max and max > 0.");

            if (maxPercent > 100.0)
                throw new ArgumentOutOfRangeException(nameof(maxPercent), "Percent cannot exceed 100.");

            rng ??= Random.Shared;

            // Choose a percentage uniformly in [minPercent, maxPercent]
            var p = rng.NextDouble(); // [0,1)
            // Example: source 10 s, min 1, max 5, p = 0.5 gives (1 + 0.5 × 4) / 100 = 0.03, so the
            // result is 300 ms.
            var percent = (minPercent + p * (maxPercent - minPercent)) / 100.0; // normalize

            // Apply to ticks (1 tick = 100 ns). Multiply by source ticks.
            var newTicks = (long)Math.Round(source.Ticks * percent, MidpointRounding.AwayFromZero);

            return TimeSpan.FromTicks(newTicks);
        }

        /// <summary>
        /// Computed once as a random 1–5% of Duration and cached in _CTT. A failure (for example a
        /// negative Duration after SetStartTime) leaves zero, which is recomputed on the next read.
        /// </summary>
        public TimeSpan CTT
        {
            get
            {
                var tt = TimeSpan.Zero;
                if (_CTT == TimeSpan.Zero)
                {
                    try
                    {
                        tt = RandomPercentOf(Duration);
                    }
                    catch { }

                    // Above 500 ms the value is replaced by 1–5% of 20000 ticks (2 ms), that is
                    // 20–100 µs.
                    if (tt.TotalMilliseconds > 500)
                        try
                        {
                            tt = RandomPercentOf(new TimeSpan(20000), 1, 5);
                        }
                        catch { }

                    _CTT = tt;
                }
                else
                    tt = _CTT;

                return tt;
            }
        }

        /// <summary>
        /// Duration minus STT and CTT; each of those is fixed on first read.
        /// </summary>
        public TimeSpan PST
        {
            get
            {
                var ts = Duration;
                ts = ts.Subtract(STT);
                return ts.Subtract(CTT);
            }
        }

        public TimeSpan TTT => STT + CTT;

        /// <summary>
        /// Same scheme as CTT but with 3–8% of Duration. A 10 s Duration gives 300–800 ms, and
        /// anything above 500 ms is replaced by 20–100 µs.
        /// </summary>
        public TimeSpan STT
        {
            get
            {
                var st = TimeSpan.Zero;
                if (_STT == TimeSpan.Zero)
                {
                    try
                    {
                        st = RandomPercentOf(Duration, 3, 8);
                    }
                    catch { }

                    if (st.TotalMilliseconds > 500)
                        try
                        {
                             st = RandomPercentOf(new TimeSpan(20000), 1, 5);
                        }
                        catch { }

                    _STT = st;
                }
                else
                    st = _STT;

                return st;
            }
        }

        /// <summary>
        /// Duration follows the new start at once, but STT and CTT, once cached, keep their old
        /// values.
        /// </summary>
        public void SetStartTime(DateTime dt)
        {
            _startTime = dt;
        }

        public string? Action => _Message;
        public DateTime StartTime => _startTime;
        public DateTime EndTime => _endTime;
        /// <summary>
        /// Zero while the task runs; negative if the start time is set after the end.
        /// </summary>
        public TimeSpan Duration => _endTime == DateTime.MinValue ? TimeSpan.FromSeconds(0) : _endTime - _startTime;
        public string? Status => _status;
        public string TaskId => _taskId.ToString();
        public string? UserName => _UserName;
    }
}
