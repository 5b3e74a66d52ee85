/*
 * Keeps the values of one profile card object and links them to a BasicObject from
 * BasicObjectManager. Each column gets a ControlValueModel, created on first lookup. Formulas
 * registered by controls are evaluated with NCalc over those values. Edits reported through
 * UpdateControls are queued per column and sent to the object by one background delivery pump.
 * Server pushes arrive through the object's ObjectChanged event and are applied unless a local
 * edit, a programmatic update or a store blocks them. Storing and running a script first wait,
 * with a timeout, for queued edits to be confirmed. A session counter invalidates pumps and
 * waiters whenever the bound object is unregistered or replaced.
 */
using Microsoft.AspNetCore.Components;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Objects.ProfileCard;
using PririDex.Common.Objects.Seltavan;
using Converter = PririDex.Common.Objects.Seltavan.Converter;
using HandleObject = PririDex.Common.Objects.HandleObject;
using SeltavanObjectValue = PririDex.Common.Objects.SeltavanObjectValue;
using PririDex.Common.Enum;
using NCalc;
using PririDex.Common;
using System.Web; 
using PririDex.Common.Logging;
using PririDex.Common.Objects; 
using Sentry;
using PririDex.Common.Objects.Delegates;
using Exception = System.Exception;

namespace PririDex.SharedComponents.ProfileCard.Model
{
    /// <summary>
    /// Instances are bound to one BasicObject at a time; ClassId and ObjectId must be set before
    /// RegisterBasicObject or SetData can find the object to bind.
    /// </summary>
    public class ObjectDataModel : IDisposable
    {
        /// <summary>
        /// Incremented by CreateObjectAsync and SetData. CheckRequiredFields compares it before and
        /// after its awaits to notice that a newer load happened in between.
        /// </summary>
        private long _loadGeneration;

        private ClassManager _classManager;
        private BasicObject? _basicObject;
        private BasicObjectManager? _bom;
        private ISeltavanClientClient _seltavanClient;
        private HttpClient? _httpClient;
        private IAccountManagement? _stateManagement;
        /// <summary>
        /// Set only when SetObjectInUpdateModeAsync succeeds, and handed back to the object when
        /// CancelUpdateModeAsync leaves update mode.
        /// </summary>
        private List<BasicObject> _selectedObjects;
        /// <summary>
        /// Set by ExecuteScript just before the script runs. Consumed by the next push that reaches
        /// the apply step in NotifyObjectChanged, so only that one push may overwrite local edits.
        /// Cleared by store, cancel and SetData.
        /// </summary>
        private bool _applyServerPushOverEdits;

        public int ClassId { get; set; }
        public int ObjectId { get; set; }
        public string ScreenName { get; set; } = string.Empty;
        /// <summary>
        /// True only while this class writes control values itself. While it is set, UpdateControls
        /// records no edit, so loaded or pushed values are not sent back to the object.
        /// </summary>
        public bool IsUpdating { get; private set; }
        /// <summary>
        /// True only inside SetData. BulkUpdateCompleted is raised when it drops back to false,
        /// also when SetData throws.
        /// </summary>
        public bool IsBulkLoading { get; private set; }
        internal event Action? BulkUpdateCompleted;
        public event AsyncEventHandler<ControlValueModel?> DoubleClicked;
        public ProfileCardModel PcModel { get; set; }
        /// <summary>
        /// Reads _editVersion under the delivery lock. It counts every RecordEdit call, including
        /// edits dropped because no object was bound.
        /// </summary>
        public long EditCount { get { lock (_deliveryLock) return _editVersion; } }
        /// <summary>
        /// Between BeginStore and EndStore, NotifyObjectChanged ignores every push.
        /// </summary>
        public bool IsStoring { get; private set; }
        public void BeginStore() => IsStoring = true;
        public void EndStore() => IsStoring = false;
        /// <summary>
        /// One model per column name, created by GetControlValue on first request and removed only
        /// by Dispose.
        /// </summary>
        private Dictionary<string, ControlValueModel> _controlValues = new Dictionary<string, ControlValueModel>();
        /// <summary>
        /// Keys are the formula texts registered by RegisterOadfControls. A value stays null until
        /// the formula is first evaluated, or when no EvalColor part produced a colour.
        /// </summary>
        private Dictionary<string, object?> _formulaResult = new Dictionary<string, object?>();
        /// <summary>
        /// Columns each formula reads; a change to any of them re-runs the formula in
        /// UpdateControls.
        /// </summary>
        private Dictionary<string, List<string>> _formulaByColumns = new Dictionary<string, List<string>>();
        /// <summary>
        /// Controls whose UpdateRight flag is flipped after their formula runs, so they notice a
        /// new result.
        /// </summary>
        private Dictionary<string, List<ProfileCardControlModel>> _formulaByControl = new Dictionary<string, List<ProfileCardControlModel>>();
        /// <summary>
        /// Parsed expressions for plain formulas, cached by formula text so each is parsed once.
        /// </summary>
        private Dictionary<string, Expression> _formulaExpressions = new Dictionary<string, Expression>();
        /// <summary>
        /// For EvalColor formulas, one parsed expression per "$"-separated part, kept in the order
        /// the parts appear.
        /// </summary>
        private Dictionary<string, List<Expression>> _formulaColorExpressions = new Dictionary<string, List<Expression>>();

        /// <summary>
        /// The newest undelivered edit for one column. LatestVersion is the newest edit;
        /// FirstUndeliveredVersion is the oldest version not yet confirmed. Example: column A is
        /// edited at versions 3 and 5 while version 3 is being sent. When 3 is confirmed,
        /// LatestVersion 5 differs from 3, so FirstUndeliveredVersion becomes 4 and the entry
        /// stays.
        /// </summary>
        private sealed class PendingValue
        {
            public required List<ObjectData> Data { get; set; }
            public required string[] Attributes { get; set; }
            public long LatestVersion { get; set; }
            public long FirstUndeliveredVersion { get; set; }
        }

        /// <summary>
        /// A copy of one pending entry, taken under the lock so the pump can send it without
        /// holding the lock.
        /// </summary>
        private readonly record struct ValueToSend(
            string Column,
            List<ObjectData> Data,
            string[] Attributes,
            long Version);

        /// <summary>
        /// Guards _pendingValues, _deliveryWaiters, _editVersion, _deliverySession, _pumpRunning
        /// and _outstandingPush.
        /// </summary>
        private readonly object _deliveryLock = new object();
        /// <summary>
        /// Keyed by column with ordinal comparison. A later edit of the same column replaces the
        /// earlier data, so only the newest value per column is sent.
        /// </summary>
        private readonly Dictionary<string, PendingValue> _pendingValues = new Dictionary<string, PendingValue>(StringComparer.Ordinal);
        /// <summary>
        /// Callers of WaitForDeliveryAsync, each waiting for every edit up to its version to be
        /// confirmed.
        /// </summary>
        private readonly List<DeliveryWaiter> _deliveryWaiters = new List<DeliveryWaiter>();
        // Keeps one ValueChanged call in flight; each send waits until the previous one is released.
        private Task _outstandingPush = Task.CompletedTask;

        /// <summary>
        /// The HttpClient is fetched once here; the display-column requests use it until Dispose
        /// clears it.
        /// </summary>
        public ObjectDataModel(ClassManager cm, ISeltavanClientClient seltavanClient, BasicObjectManager bom,
            IAccountManagement stateManagement)
        {
            _classManager = cm;
            _seltavanClient = seltavanClient;
            _bom = bom;
            _httpClient = stateManagement.GetHttpClient();
            _stateManagement = stateManagement;
        }

        public BasicObject? GetBasicObject()
        {
            return _basicObject;
        }

        /// <summary>
        /// Same as the keyed overload with an empty key, which creates the object without a key.
        /// </summary>
        public async Task CreateObjectAsync(int classId)
        {
            await CreateObjectAsync(classId, string.Empty);
        }

        /// <summary>
        /// Does nothing while the current object is in update mode. Otherwise it resets ObjectId to
        /// 0 and drops the old object, which also clears pending delivery. It then creates the
        /// object through the manager and copies the returned data into the control values column
        /// by column. Afterwards it re-runs all formulas.
        /// </summary>
        public async Task CreateObjectAsync(int classId, string key)
        {
            if (_bom != null)
            {
                if (null != _basicObject && _basicObject.IsUpdating)
                    return;

                ClassId = classId;
                ObjectId = 0;
                // Makes any CheckRequiredFields still running for the previous object return its
                // obsolete-result value.
                Interlocked.Increment(ref _loadGeneration);

                UnRegisterBasicObject();
                if (string.IsNullOrWhiteSpace(key))
                {
                    _basicObject = _bom.CreateBasicObject(classId);
                }
                else
                {
                    _basicObject = _bom.CreateBasicObject(classId, key);
                }

                if (null != _basicObject)
                {
                    await _basicObject.CreateBasicObjectAsync(key);
                }

                if (null != _basicObject)
                {
                    _basicObject.ObjectChanged += NotifyObjectChanged;
                    SetUpdateMode(_basicObject.IsUpdating);
                    var data = await _basicObject.GetObjectDataAsync();

                    // When no data comes back, the controls keep their previous values and
                    // formulas are not re-run.
                    if (0 < data.Count)
                    {
                        var cols = _classManager.GetColumns(await _classManager.GetClassAsync(classId));
                        for (int i = 0; i < cols.Count; i++)
                        {
                            // Each column has its own try, so a failure on one column skips only
                            // that column.
                            try
                            {
                                var column = cols[i].Name;
                                // Key columns are not copied into controls.
                                if (column == null || column == "OBJECT_ID" || column == "CLASS_ID")
                                    continue;

                                if (data.TryGetValue(column, out var d))
                                {
                                    var cv = GetControlValue(column);
                                    if (cv != null)
                                    {
                                        // The write happens with IsUpdating set, so it is not
                                        // recorded as a user edit.
                                        IsUpdating = true;
                                        try
                                        {
                                            cv.Value = d;
                                        }
                                        finally
                                        {
                                            IsUpdating = false;
                                        }

                                        // Display values are fetched after IsUpdating is cleared,
                                        // through the model the value belongs to.
                                        if (cv.DisplayValues.Count > 0)
                                        {
                                            await (cv.ObjectDataModel?.UpdateDisplayColumnsAsync(cv) ?? Task.CompletedTask);
                                        }

                                        continue;
                                    }
                                }
                                // Reached when the column is missing from the data. The control
                                // and its display values are cleared, so nothing from the previous
                                // object remains.
                                var cv2 = GetControlValue(column);
                                if (cv2 != null)
                                {
                                    IsUpdating = true;
                                    try
                                    {
                                        cv2.Value = null;
                                        if (cv2.DisplayValues.Count > 0)
                                        {
                                            foreach (var item in cv2.DisplayValues)
                                            {
                                                item.Value = null;
                                            }
                                            continue;
                                        }
                                    }
                                    finally
                                    {
                                        IsUpdating = false;
                                    }
                                }
                            }
                            catch
                            {
                                //swallow
                            }
                        }
                        // Once every column is set, every registered formula is evaluated again.
                        // Each bound control's UpdateRight is inverted, which changes it whatever
                        // it was before.
                        try
                        {
                            foreach (var f in _formulaResult.Keys)
                            {
                                RunFormula(f);
                            }

                            foreach (string key2 in _formulaByControl.Keys)
                            {
                                var l = _formulaByControl[key2];
                                for (int i = 0; i < l.Count; i++)
                                {
                                    //force update
                                    l[i].UpdateRight = !l[i].UpdateRight;
                                }
                            }
                        }
                        catch
                        {
                            //swallow
                        }
                    }
                } 
            }
        }

        /// <summary>
        /// Binds the object for ClassId and ObjectId, then asks it to enter update mode for the
        /// given selection and job name. Only on success is the selection remembered and the
        /// object's IsUpdating passed to the controls. Returns false when there is no manager or no
        /// object.
        /// </summary>
        public async Task<bool> SetObjectInUpdateModeAsync(List<BasicObject> selectedObjects, string? jobName = null)
        {
            bool result = false;

            if (_bom != null)
            {
                RegisterBasicObject();
                if (null != _basicObject)
                {
                    result = await _basicObject.SetUpdateModeAsync(true, selectedObjects, jobName);
                    if (result == true)
                    {
                        _selectedObjects = selectedObjects;
                        SetUpdateMode(_basicObject.IsUpdating);
                    }
                }

            }

            return result;
        }

        /// <summary>
        /// A bound object whose key differs from the key built from ClassId and ObjectId is dropped
        /// first, which also resets delivery. A new object is fetched only when both ids are
        /// positive.
        /// </summary>
        void RegisterBasicObject()
        {
            if (null != _basicObject)
            {
                if (BasicObjectManager.GetKey(ClassId, ObjectId) != _basicObject.GetKey())
                {
                    UnRegisterBasicObject();
                }
            }

            if (_bom != null && ClassId > 0 && ObjectId > 0)
            {
                _basicObject = _bom.GetBasicObject(ClassId, ObjectId);
                if (null != _basicObject)
                {
                    // Removing the handler before adding it keeps it attached once when the
                    // manager returns the same instance again.
                    _basicObject.ObjectChanged -= NotifyObjectChanged;
                    _basicObject.ObjectChanged += NotifyObjectChanged;
                }
            }
        }


        /// <summary>
        /// Applies a server push to the controls. Only Change messages for the bound object's key
        /// that carry attributes and a value are used. The value is Base64-encoded UTF-8 text for
        /// Converter, and only the first row of the first object is read.
        /// </summary>
        private async Task NotifyObjectChanged(ObjectChangedMessage msg)
        {
            if (_basicObject==null)
                return;

            if (msg.ObjectKey == _basicObject.GetKey()
                && msg.ChangeType != null
                && msg.ChangeType.Value == ChangeType.Change
                && msg.Attribute != null
                && msg.Value != null)
            {
                // Pushes that arrive during a programmatic update or a store are dropped, not
                // queued for later.
                if (IsUpdating)
                    return;

                if (IsStoring)
                    return;

                var data = Converter.DeserializeSingeObjectData(Encoding.UTF8.GetString(Convert.FromBase64String(msg.Value)));
                if (data.Count < 1 || data[0].Data.Count < 1)
                    return;

                // The flag is read and cleared by the first push that gets this far, so later
                // pushes again leave local edits alone.
                var applyOverEdits = _applyServerPushOverEdits;
                _applyServerPushOverEdits = false;

                var dic = data[0].Data[0] as IDictionary<string, object>;
                if (dic != null)
                {
                    for (int i = 0; i < msg.Attribute.Length; i++)
                    {
                        var column = msg.Attribute[i];
                        if (dic.TryGetValue(column, out var value))
                        {
                            var cv = GetControlValue(column);
                            if (cv != null)
                            {
                                // A local edit wins over a pushed value, unless a script
                                // has just run and its push may overwrite the edit.
                                if (!applyOverEdits && cv.IsDifferent)
                                    continue;

                                // With IsUpdating set, the UpdateControls call below re-runs
                                // formulas but returns before recording an edit, so the pushed
                                // value is not sent back.
                                IsUpdating = true;
                                try
                                {
                                    // The value is written only when it differs; both null leaves
                                    // it unchanged. Equals compares runtime types too, so an int 5
                                    // against a long 5 counts as different.
                                    if (cv.Value != null && value != null)
                                    {
                                        if (!cv.Value.Equals(value))
                                        {
                                            cv.Value = value;
                                        }
                                    }
                                    else if (cv.Value != null & value == null)
                                    {
                                        cv.Value = value;
                                    }
                                    else if (cv.Value == null & value != null)
                                    {
                                        cv.Value = value;
                                    }

                                    // forceRunFormula makes formulas reading this column re-run
                                    // although IsUpdating is set.
                                    cv.ObjectDataModel?.UpdateControls(column, true);
                                }
                                finally
                                {
                                    IsUpdating = false;
                                }
                            }
                        }
                    }
                    await Task.CompletedTask;
                }
            }
        }

        /// <summary>
        /// Besides detaching the handler, it resets delivery: pending edits are discarded, waiters
        /// get false, and a running pump stops at its next session check.
        /// </summary>
        public void UnRegisterBasicObject()
        {
            if (null != _basicObject)
            {
                _basicObject.ObjectChanged -= NotifyObjectChanged;
                _basicObject = null;
                ResetValueDelivery();
            }
        }

        /// <summary>
        /// Wraps a plain command in ExecuteScriptArgs.
        /// </summary>
        public async Task<string> ExecuteScript(string script, string callBackId)
        {
            return await ExecuteScript(new ExecuteScriptArgs { Command = script }, callBackId);
        }

        /// <summary>
        /// Returns an empty string when no object is bound, or when the object changed while
        /// waiting for delivery. Otherwise it returns the object's script result.
        /// </summary>
        public async Task<string> ExecuteScript(ExecuteScriptArgs args, string callBackId)
        {
            string result = string.Empty;
            var target = _basicObject;
            if (target != null)
            {
                // The helper reads its values when the script starts, so pending edits are
                // delivered first; a short timeout keeps the script from being blocked.
                var scriptDelivery = await WaitForDeliveryAsync(ScriptDeliveryTimeout);
                // A missed delivery only leaves a warning breadcrumb; the script still runs.
                if (!scriptDelivery.Delivered)
                {
                    ProfileCardTelemetry.Breadcrumb(
                        $"Script runs before the edited values reached the helper: class={ClassId}, obj={ObjectId}",
                        "profilecard.save", null, BreadcrumbLevel.Warning);
                }

                // Comparing with the captured target catches an unregister or rebind that happened
                // during the wait.
                if (target != _basicObject)
                    return result;

                // Set before the script starts, so a push caused by the script may overwrite edits
                // that are still marked as different.
                _applyServerPushOverEdits = true;
                result = await target.ExecuteScript(args, callBackId);
            }

            return result;
        }

        /// <summary>
        /// True only when account management reports IsOnline as false; a missing account
        /// management counts as online.
        /// </summary>
        private bool IsOffline => _stateManagement?.IsOnline == false;

        /// <summary>
        /// Stores the newest data for a column and starts the pump when none is running. The
        /// version number is taken even when no object is bound. An existing entry keeps its
        /// FirstUndeliveredVersion, so waiters for older versions of that column keep waiting.
        /// </summary>
        private void RecordEdit(string column, List<ObjectData> data, string[] attributes)
        {
            var shouldPump = false;
            var session = 0L;
            var target = default(BasicObject?);
            lock (_deliveryLock)
            {
                var version = ++_editVersion;
                // The edit is counted in _editVersion but not queued.
                if (_basicObject == null)
                    return;

                if (_pendingValues.TryGetValue(column, out var value))
                {
                    value.Data = data;
                    value.Attributes = attributes;
                    value.LatestVersion = version;
                }
                else
                {
                    _pendingValues[column] = new PendingValue
                    {
                        Data = data,
                        Attributes = attributes,
                        LatestVersion = version,
                        FirstUndeliveredVersion = version
                    };
                }

                shouldPump = TryReservePumpLocked(out session, out target);
            }

            // Not awaited; the pump catches its own exceptions and reports failure through the
            // waiters.
            if (shouldPump)
                _ = RunDeliveryPumpAsync(session, target!);
        }

        /// <summary>
        /// Caller must hold _deliveryLock. It reserves the single pump slot and captures the
        /// session and target the pump will check against. It fails when a pump is running, nothing
        /// is pending, no object is bound or the client is offline. Offline edits stay pending
        /// until a later RecordEdit or WaitForDeliveryAsync reserves the slot while online.
        /// </summary>
        private bool TryReservePumpLocked(out long session, out BasicObject? target)
        {
            session = _deliverySession;
            target = _basicObject;
            if (_pumpRunning || _pendingValues.Count == 0 || target == null || IsOffline)
                return false;

            _pumpRunning = true;
            return true;
        }

        /// <summary>
        /// Loops until nothing is pending. Each pass snapshots all pending columns and sends them
        /// one after another. An entry is removed only if no newer edit of that column arrived
        /// meanwhile. It stops when the session changes, a reply does not confirm the send, or an
        /// exception escapes.
        /// </summary>
        private async Task RunDeliveryPumpAsync(long session, BasicObject target)
        {
            try
            {
                while (true)
                {
                    List<ValueToSend> batch;
                    lock (_deliveryLock)
                    {
                        // A reset since the pump started means its target and entries are no
                        // longer valid.
                        if (session != _deliverySession)
                            return;

                        if (_pendingValues.Count == 0)
                        {
                            _pumpRunning = false;
                            return;
                        }

                        // Edits recorded while this batch is being sent are picked up by the next
                        // pass of the loop.
                        batch = _pendingValues
                            .Select(item => new ValueToSend(
                                item.Key,
                                item.Value.Data,
                                item.Value.Attributes,
                                item.Value.LatestVersion))
                            .ToList();
                    }

                    foreach (var value in batch)
                    {
                        string? reply = null;
                        // A send counts as delivered only if the object replies with exactly this
                        // key.
                        var key = target.GetKey();
                        Task outstanding;
                        lock (_deliveryLock)
                        {
                            outstanding = _outstandingPush;
                        }
                        // Waits outside the lock for the previous ValueChanged call, which may
                        // belong to a pump from an earlier session.
                        await outstanding;
                        TaskCompletionSource? releaseNext = null;
                        lock (_deliveryLock)
                        {
                            if (session != _deliverySession)
                                return;

                            // When offline nothing is sent and reply stays null, so the check
                            // below stops the pump and fails the waiters.
                            if (!IsOffline)
                            {
                                // RunContinuationsAsynchronously keeps the next waiter's code from
                                // running inline inside the finally below.
                                releaseNext = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                                _outstandingPush = releaseNext.Task;
                            }
                        }

                        if (releaseNext != null)
                        {
                            try
                            {
                                reply = await target.ValueChanged(value.Data, value.Attributes);
                            }
                            catch (Exception ex)
                            {
                                // An exception leaves reply null, which the key check below treats
                                // as not delivered.
                                ProfileCardTelemetry.Capture(ex, "ObjectDataModel.RunDeliveryPumpAsync", ClassId, ObjectId);
                            }
                            finally
                            {
                                // Released in finally, so a failed send does not block later
                                // pushes or CancelUpdateModeAsync.
                                releaseNext.TrySetResult();
                            }
                        }

                        lock (_deliveryLock)
                        {
                            if (session != _deliverySession)
                                return;

                            // A null reply or any other text stops the pump. Pending values are
                            // kept for a later pump, and current waiters get false.
                            if (!string.Equals(reply, key, StringComparison.Ordinal))
                            {
                                StopPumpAndFailWaitersLocked();
                                return;
                            }

                            // Example: the batch sent version 3 for column A, and the entry now
                            // says LatestVersion 3, so it is removed. Had it said 5, the entry
                            // would stay with FirstUndeliveredVersion raised to at least 4.
                            if (_pendingValues.TryGetValue(value.Column, out var pending))
                            {
                                if (pending.LatestVersion == value.Version)
                                    _pendingValues.Remove(value.Column);
                                else
                                    pending.FirstUndeliveredVersion = Math.Max(pending.FirstUndeliveredVersion, value.Version + 1);
                            }

                            // Each confirmed column may complete waiters whose versions are now
                            // fully delivered.
                            ReleaseSatisfiedWaitersLocked();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only a pump of the current session may clear the slot and fail waiters; a stale
                // pump leaves the state of a newer session alone.
                ProfileCardTelemetry.Capture(ex, "ObjectDataModel.RunDeliveryPumpAsync", ClassId, ObjectId);
                lock (_deliveryLock)
                {
                    if (session == _deliverySession)
                        StopPumpAndFailWaitersLocked();
                }
                return;
            }
        }

        /// <summary>
        /// A version counts as delivered when every pending column's first undelivered version is
        /// later than it. Example: pending A from 4 and B from 7 means version 3 is delivered but
        /// version 5 is not. With nothing pending it is always true.
        /// </summary>
        private bool IsDeliveredLocked(long version)
        {
            foreach (var pending in _pendingValues.Values)
            {
                if (pending.FirstUndeliveredVersion <= version)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not shift entries not yet visited. Only waiters of the
        /// current session are completed here.
        /// </summary>
        private void ReleaseSatisfiedWaitersLocked()
        {
            for (var i = _deliveryWaiters.Count - 1; i >= 0; i--)
            {
                var waiter = _deliveryWaiters[i];
                if (waiter.Session == _deliverySession && IsDeliveredLocked(waiter.Version))
                {
                    _deliveryWaiters.RemoveAt(i);
                    waiter.Completion.TrySetResult(true);
                }
            }
        }

        /// <summary>
        /// Frees the pump slot so a later RecordEdit or wait can start a new pump.
        /// </summary>
        private void StopPumpAndFailWaitersLocked()
        {
            _pumpRunning = false;
            FailWaitersLocked();
        }

        /// <summary>
        /// Waiters get false rather than a cancellation, so callers see "not delivered" and need no
        /// exception handling.
        /// </summary>
        private void FailWaitersLocked()
        {
            foreach (var waiter in _deliveryWaiters)
            {
                waiter.Completion.TrySetResult(false);
            }
            _deliveryWaiters.Clear();
        }

        /// <summary>
        /// Raising the session makes any running pump exit at its next check. _outstandingPush is
        /// left alone, so a call already in flight still holds back the next one.
        /// </summary>
        private void ResetValueDelivery()
        {
            lock (_deliveryLock)
            {
                _deliverySession++;
                _pendingValues.Clear();
                _pumpRunning = false;
                FailWaitersLocked();
            }
        }

        /// <summary>
        /// Waits until every edit up to the current _editVersion is confirmed. It returns true at
        /// once when that already holds, and false at once when no pump runs or can be started.
        /// Otherwise it registers a waiter, starts a pump if the slot was free, and waits up to the
        /// timeout. The result carries the target and session seen at the start, so callers can
        /// check they are still current.
        /// </summary>
        private async Task<DeliveryResult> WaitForDeliveryAsync(TimeSpan timeout)
        {
            bool shouldPump;
            long session;
            BasicObject? target;
            long pumpSession;
            BasicObject? pumpTarget;
            DeliveryWaiter waiter;
            lock (_deliveryLock)
            {
                target = _basicObject;
                session = _deliverySession;
                if (IsDeliveredLocked(_editVersion))
                    return new DeliveryResult(true, target, session);

                shouldPump = TryReservePumpLocked(out pumpSession, out pumpTarget);
                // Offline, no object bound, or nothing pending with a pump not running: no one
                // would ever complete a waiter.
                if (!shouldPump && !_pumpRunning)
                    return new DeliveryResult(false, target, session);

                waiter = new DeliveryWaiter(_editVersion, session, new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously));
                _deliveryWaiters.Add(waiter);
            }

            if (shouldPump)
                _ = RunDeliveryPumpAsync(pumpSession, pumpTarget!);

            var completion = waiter.Completion.Task;
            // On timeout the waiter is removed and given false. If the pump completed it a moment
            // earlier, TrySetResult does nothing, and the await below returns whichever result was
            // set first.
            if (await Task.WhenAny(completion, Task.Delay(timeout)) != completion)
            {
                lock (_deliveryLock)
                {
                    _deliveryWaiters.Remove(waiter);
                }
                waiter.Completion.TrySetResult(false);
            }

            return new DeliveryResult(await completion, target, session);
        }

        /// <summary>
        /// Returns null when no object is bound. Online, it returns ValuesNotDelivered without
        /// storing unless pending edits were confirmed for the same session and object; offline it
        /// stores at once. "CancelCreate" is returned with the object still bound and update mode
        /// unchanged. Any other result unbinds the object and leaves update mode.
        /// </summary>
        public async Task<string?> StoreObjectAsync(HandleObject storeObject)
        {
            string? sr = null;
            // A store ends the window in which a script's push may overwrite edits.
            _applyServerPushOverEdits = false;
            if (null != _basicObject)
            {
                if (!IsOffline)
                {
                    var storeDelivery = await WaitForDeliveryAsync(StoreDeliveryTimeout);
                    lock (_deliveryLock)
                    {
                        // A timeout or a changed target no longer proves that the snapshot contains
                        // the edits that were visible in the UI.
                        if (!storeDelivery.Delivered || storeDelivery.Session != _deliverySession ||
                            storeDelivery.Target != _basicObject)
                        {
                            return ValuesNotDelivered;
                        }
                    }
                }

                // The object's own store result is passed through unchanged to the caller.
                sr = await _basicObject.StoreObject(storeObject);
                if (sr == "CancelCreate")
                {
                    return sr;
                }
                UnRegisterBasicObject();
            }
            SetUpdateMode(false);
            return sr;
        }

        /// <summary>
        /// Unregistering first resets delivery, so the pump stops and edits not yet sent are
        /// dropped. Only the ValueChanged call already in flight is awaited, for at most
        /// StoreDeliveryTimeout. Update mode is then released with the selection from the last
        /// successful SetObjectInUpdateModeAsync.
        /// </summary>
        public async Task CancelUpdateModeAsync()
        {
            _applyServerPushOverEdits = false;
            var target = _basicObject;
            if (target != null)
            {
                UnRegisterBasicObject();
                // Let queued edits reach the helper before releasing its update mode.
                // A dead transport must not keep the cancel from happening.
                Task outstanding;
                lock (_deliveryLock)
                {
                    outstanding = _outstandingPush;
                }
                await Task.WhenAny(outstanding, Task.Delay(StoreDeliveryTimeout));
                await target.SetUpdateModeAsync(false, _selectedObjects);
            }
            SetUpdateMode(false);
        }

        /// <summary>
        /// Reaches only the models that already exist; ones created later by GetControlValue do not
        /// get this flag.
        /// </summary>
        public void SetUpdateMode(bool updateMode)
        {
            foreach (var item in _controlValues.Values)
            {
                item.IsInUpdateMode = updateMode;
            }
        }

        /// <summary>
        /// Returns true when at least one control reports required after its check.
        /// </summary>
        public async Task<bool> CheckRequiredFields()
        {
            // The generation read here detects a load that started while one of the checks was
            // awaited.
            var generation = Interlocked.Read(ref _loadGeneration);
            var hasRequired = false;
            // ToList iterates over a copy, so models added during the awaits do not break the
            // loop.
            foreach (var item in _controlValues.Values.ToList())
            {
                await item.CheckIfRequired();
                if (Interlocked.Read(ref _loadGeneration) != generation)
                    return true; // obsolete asynchronous result must not re-enable store
                if (item.IsRequired)
                {
                    hasRequired = true;
                }
            }
            return hasRequired;
        }

        /// <summary>
        /// Builds an UPDATE handle keyed by OBJECT_ID. It carries only controls marked as different
        /// whose column exists in the class. Returns null when ClassId names no known class.
        /// </summary>
        public HandleObject? GetChangedData()
        {
            var c = _classManager.GetClass(ClassId);
            if (c == null)
                return null;

            var values = new List<SeltavanObjectValue>();
            var keys = new List<SeltavanObjectValue>();

            keys.Add(new SeltavanObjectValue { Value = ObjectId, ClassName = c.Name, ClassId = c.Id, FieldName = "OBJECT_ID" });

            foreach (var item in _controlValues.Values)
            {
                if (string.IsNullOrWhiteSpace(item.Column) == false)
                {
                    if (_classManager.HasColumn(c, item.Column))
                    {
                        if (item.IsDifferent)
                        {
                            var v = new SeltavanObjectValue();
                            v.FieldName = item.Column;
                            v.ClassId = c.Id;
                            v.ClassName = c.Name;
                            v.Value = item.Value;
                            values.Add(v);
                        }
                    }
                }
            }

            return new HandleObject { ClassId = c.Id, ClassName = c.Name, Keys = keys, Values = values, Mode = "UPDATE" };
        }

        /// <summary>
        /// Returns every control value whose column exists in the class, changed or not, without
        /// the key columns. It is empty when the class is unknown.
        /// </summary>
        public Dictionary<string, object?> GetAllData()
        {
            var c = _classManager.GetClass(ClassId);
            Dictionary<string, object?> result = new Dictionary<string, object?>();

            if (c == null)
                return result;

            foreach (var item in _controlValues.Values)
            {
                if (string.IsNullOrWhiteSpace(item.Column) == false)
                {
                    if (_classManager.HasColumn(c, item.Column))
                    {
                        if (item.Column != "OBJECT_ID" && item.Column != "CLASS_ID")
                        {
                            result[item.Column] = item.Value;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Loads a full set of values for the current ClassId and ObjectId. When the bound key
        /// differs, the matching object is bound first. Delivery is reset only when that gives a
        /// different instance.
        /// </summary>
        public void SetData(object objectData)
        {
            if (objectData == null)
            {
                return;
            }

            Interlocked.Increment(ref _loadGeneration);
            _applyServerPushOverEdits = false;

            var operation = ProfileCardTelemetry.StartChild("profilecard.setdata", $"class {ClassId} obj {ObjectId}");
            var fields = 0;

            IsBulkLoading = true;
            IsUpdating = true;
            try
            {
                // Rebinding is considered only when the bound key does not match the current ids.
                if (_basicObject == null || _basicObject.GetKey() != BasicObjectManager.GetKey(ClassId, ObjectId))
                {
                    if (_bom != null)
                    {
                        if (ObjectId > 0 && ClassId > 0)
                        {
                            var nextObject = _bom.GetBasicObject(ClassId, ObjectId);
                            if (!ReferenceEquals(nextObject, _basicObject))
                            {
                                ResetValueDelivery();
                                if (_basicObject != null)
                                    _basicObject.ObjectChanged -= NotifyObjectChanged;
                                if (nextObject != null)
                                    nextObject.ObjectChanged += NotifyObjectChanged;
                            }
                            // Assigned even when the manager returns null, which leaves the model
                            // unbound.
                            _basicObject = nextObject;
                        }
                    }
                }

                // Data that is not a dictionary changes no values; only binding and formulas run.
                if (objectData is IDictionary<string, object> data)
                {
                    fields = data.Count;

                    // Values that are not transferred must read as empty. Without this, the
                    // previous object's values survive under fields the new object does not
                    // have, and a store sends them back under the new key.
                    foreach (var column in _controlValues.Keys)
                    {
                        if (!data.ContainsKey(column))
                        {
                            _controlValues[column].Value = null;
                            _controlValues[column].IsDifferent = false;
                        }
                    }

                    // Loaded values are marked unchanged, so they become the baseline that
                    // GetChangedData compares against. Columns without a model get one here.
                    foreach (var item in data)
                    {
                        var cv = GetControlValue(item.Key);
                        if (cv != null)
                        {
                            cv.Value = item.Value;
                            cv.IsDifferent = false;
                        }
                    }
                }

                // Formulas are evaluated once after all values are in, not per field.
                foreach (var f in _formulaResult.Keys)
                {
                    RunFormula(f);
                }

                foreach (var key in _formulaByControl.Keys)
                {
                    var l = _formulaByControl[key];
                    for (int i = 0; i < l.Count; i++)
                    {
                        //force update
                        l[i].UpdateRight = !l[i].UpdateRight;
                    }
                }
            }
            finally
            {
                // The finally clears both flags, raises BulkUpdateCompleted and finishes telemetry
                // even when loading throws.
                IsUpdating = false;
                IsBulkLoading = false;
                BulkUpdateCompleted?.Invoke();

                ProfileCardTelemetry.Measure(operation, "incoming_fields", fields, ProfileCardTelemetry.CountUnit);
                ProfileCardTelemetry.Measure(operation, "value_models", _controlValues.Count, ProfileCardTelemetry.CountUnit);
                ProfileCardTelemetry.Measure(operation, "formulas", _formulaResult.Count, ProfileCardTelemetry.CountUnit);
                ProfileCardTelemetry.Finish(operation);
            }
        }

        /// <summary>
        /// Does nothing for a formula with no registered columns. Text containing "EvalColor" is
        /// treated as a list of colour rules; anything else is one NCalc expression whose result is
        /// stored as is.
        /// </summary>
        private void RunFormula(string formula)
        {
            if (_formulaByColumns.ContainsKey(formula))
            {
                var columns = _formulaByColumns[formula];
                if (formula.IndexOf("EvalColor", StringComparison.Ordinal) > -1)
                {
                    List<Expression>? queries;
                    if (_formulaColorExpressions.ContainsKey(formula))
                    {
                        queries = _formulaColorExpressions[formula];
                    }
                    else
                    {
                        queries = new List<Expression>();
                        var f = formula.Trim();
                        // Strips the first and last character while the text starts with "(", so
                        // "((x))" becomes "x".
                        while (f.StartsWith("("))
                        {
                            f = f.Substring(1);
                            f = f.Substring(0, f.Length - 1);
                            f = f.Trim();
                        }

                        // Each "$"-separated part is a separate rule, and the rules are tried in
                        // order.
                        var parts = f.Split(new[] { "$" }, StringSplitOptions.RemoveEmptyEntries);

                        for (int i = 0; i < parts.Length; i++)
                        {
                            if (string.IsNullOrWhiteSpace(parts[i]))
                                continue;

                            var expression = new Expression(parts[i]);
                            // EvalColor(condition, color) yields the colour when the condition is
                            // true and null otherwise. A failed cast is swallowed, leaving the
                            // result unset.
                            expression.EvaluateFunction += (name, args) =>
                            {
                                if (name == "EvalColor")
                                {
                                    try
                                    {
                                        var condition = (bool)args.Parameters.Evaluate(0);
                                        int color = (int)args.Parameters.Evaluate(1);
                                        if (condition)
                                        {
                                            args.Result = color;
                                        }
                                        else
                                        {
                                            args.Result = null;
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                            };
                            queries.Add(expression);
                        }

                        // The parsed rules are cached, so the handlers are attached only once per
                        // formula.
                        _formulaColorExpressions.Add(formula, queries);
                    }

                    // Reset first, so a run where no rule yields an int leaves null.
                    _formulaResult[formula] = null;
                    for (int j = 0; j < queries.Count; j++)
                    {
                        var la = queries[j];
                        // Every parameter is passed as text. A missing model gives "", a null
                        // datetime gives "0", any other null gives "", and other values use
                        // ToString.
                        for (int i = 0; i < columns.Count; i++)
                        {
                            var col = columns[i] ?? string.Empty;
                            var cv = GetControlValue(columns[i]);
                            if (cv == null)
                            {
                                la.Parameters[col] = "";
                                continue;
                            }

                            if (cv.Value == null)
                            {
                                if (cv.ClassColumn?.GetColumnType() == AttributeType.Datetime)
                                {
                                    la.Parameters[col] = "0";
                                }
                                else
                                {
                                    la.Parameters[col] = "";
                                }
                            }
                            else
                            {
                                la.Parameters[col] = cv.Value.ToString();
                            }
                        }
                        try
                        {
                            // The first rule that evaluates to an int wins. Example: rule 1 yields
                            // null because its condition is false, rule 2 yields 255, so the
                            // result is 255 and later rules are skipped.
                            var sa = la.Evaluate();
                            if (sa is int l)
                            {
                                _formulaResult[formula] = l;
                                break;
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                else
                {
                    try
                    {
                        Expression? query;
                        if (_formulaExpressions.ContainsKey(formula))
                        {
                            query = _formulaExpressions[formula];
                        }
                        else
                        {
                            query = new Expression(formula);
                            _formulaExpressions.Add(formula, query);
                        }

                        // Parameters are filled the same way as for colour rules before each
                        // evaluation.
                        for (int i = 0; i < columns.Count; i++)
                        {
                            var col = columns[i] ?? string.Empty;
                            var cv = GetControlValue(columns[i]);
                            if (cv == null)
                            {
                                query.Parameters[col] = "";
                                continue;
                            }
                            if (cv.Value == null)
                            {
                                if (cv.ClassColumn?.GetColumnType() == AttributeType.Datetime)
                                {
                                    query.Parameters[col] = "0";
                                }
                                else
                                {
                                    query.Parameters[col] = "";
                                }
                            }
                            else
                            {
                                query.Parameters[col] = cv.Value.ToString();
                            }
                        }

                        // Any result type is stored. On an exception the previous result stays.
                        _formulaResult[formula] = query.Evaluate();
                    }
                    catch (Exception ex)
                    {
                        Log4NetLogger.Debug(typeof(ObjectDataModel), "RunFormula failed", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Called when a column's value changes. Each formula reading that column is re-run and its
        /// controls are flagged. Outside an update, the column's display values are cleared and the
        /// new value is queued for delivery. While IsUpdating is set it does nothing, unless
        /// forceRunFormula is true, in which case only formulas run.
        /// </summary>
        public void UpdateControls(string columnName, bool forceRunFormula = false)
        {
            if (IsUpdating && !forceRunFormula)
            {
                return;
            }

            foreach (var key in _formulaByColumns.Keys)
            {
                var l = _formulaByColumns[key];
                if (l.Contains(columnName))
                {
                    RunFormula(key);

                    if (_formulaByControl.ContainsKey(key))
                    {
                        var controls = _formulaByControl[key];
                        for (int i = 0; i < controls.Count; i++)
                        {
                            controls[i].UpdateRight = !controls[i].UpdateRight;
                        }
                    }
                }
            }

            if (IsUpdating)
            {
                if (forceRunFormula)
                {
                    return;
                }
            }

            // Models are created on demand, so this is null only for a null column name.
            var cv = GetControlValue(columnName);

            if (cv == null)
                return;

            if (columnName == null)
                return;

            // Display values are cleared here; UpdateDisplayColumnsAsync is what fills them from
            // the server.
            if (cv.DisplayValues != null)
            {
                if (cv.DisplayValues.Count > 0)
                {
                    foreach (var item in cv.DisplayValues)
                    {
                        item.Value = null;
                    }
                }
            }

            // The bound object's class is preferred over ClassId.
            var c = _classManager.GetClass(_basicObject?.ClassId ?? ClassId);

            if (c == null)
                return;

            var column = _classManager.GetColumn(c, columnName);
            if (column == null)
                return;

            // Columns without an internal type are never queued.
            if (column.GetInternalColumnType() == null)
                return;

            // The edit is one ObjectData holding a single column and one row with that column's
            // value.
            string[] attributes = new[] { columnName };
            Dictionary<string, object?> attrData = new Dictionary<string, object?>();
            var dat = new List<ObjectData>()
            {
                    new ObjectData()
                    {
                        Columns = new List<ColumnType>()
                        {
                            new ColumnType()
                            {
                                ColumnName = columnName,
                                Type = column.GetInternalColumnType() ?? typeof(string)
                            }
                        },
                    }
            };

            attrData.Add(columnName, cv.Value);
            dat[0].Data = new();
            dat[0].Data.Add(attrData);

            RecordEdit(columnName, dat, attributes);
        }

        /// <summary>
        /// Returns the server's display data for an integer reference value, or null when the value
        /// is null or not an integer. It also returns null when there is no client, on a
        /// non-success status, on an empty or unreadable body, or when the count is not exactly
        /// one. Request exceptions are recorded and rethrown.
        /// </summary>
        public async Task<List<ObjectData>> GetUpdatedDisplayColumnsAsync(object value, string column)
        {
            if (value == null)
                return null;


            int objValue;
            if (int.TryParse(value.ToString(), out objValue) == false)
                return null;

            var httpClient = _httpClient;
            if (httpClient == null)
                return null;

            List<ObjectData>? result = null;
            var rtcSpan = ProfileCardTelemetry.StartChild("profilecard.rtc_display", $"class {ClassId} col {column}");

            try
            {
                // Example: ClassId 12, value "34" and column REF give
                // "HandleObject/GetRtcDataForPc/12/34?cardName=…&rtcColumn=REF&token=…" after the
                // base address.
                string url = httpClient.BaseAddress?.ToString() + "HandleObject/GetRtcDataForPc/";
                url = url + ClassId.ToString() + "/";
                url = url + objValue.ToString() + "?";
                url = url + "cardName=" + WebUtility.UrlEncode(ScreenName);
                url = url + "&rtcColumn=" + WebUtility.UrlEncode(column);
                url = url + "&token=" + System.Web.HttpUtility.UrlEncode(_stateManagement.GetTokenId());
                // No cancellation token is passed, so only the client's own timeout bounds the
                // call.
                var response = await httpClient.GetAsync(url, CancellationToken.None);

                ProfileCardTelemetry.Tag(rtcSpan, "http.status_code", ((int)response.StatusCode).ToString());

                if (response.IsSuccessStatusCode)
                {
                    string s = await response.Content.ReadAsStringAsync(CancellationToken.None);

                    if (!string.IsNullOrWhiteSpace(s))
                    {
                        List<ObjectData>? objectData = null;
                        try
                        {
                            objectData = Converter.DeserializeSingeObjectData(s);
                        }
                        catch (System.Exception ex)
                        {
                            ProfileCardTelemetry.Capture(ex, "GetRtcDataForPc.Deserialize", ClassId, objValue);
                        }

                        if (objectData != null && objectData.Count == 1)
                        {
                            result = objectData;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                ProfileCardTelemetry.Finish(rtcSpan, exception);
                ProfileCardTelemetry.Capture(exception, nameof(GetUpdatedDisplayColumnsAsync), ClassId, objValue);
                throw;
            }
            finally
            {
                ProfileCardTelemetry.Finish(rtcSpan);
            }
            return result;
        }

        /// <summary>
        /// Fills the display values linked to a reference control from the server. A null value
        /// clears all of them without a request. A value that is not an integer is sent as 0,
        /// because TryParse leaves objValue at 0.
        /// </summary>
        public async Task UpdateDisplayColumnsAsync(ControlValueModel cv)
        {
            var controlsToUpdate = cv.DisplayValues;

            object? value = cv.Value; //value of the changed control

            if (value == null)
            {
                foreach (ControlValueModel display in controlsToUpdate)
                {
                    display.Value = null;
                }
                return;
            }

            var httpClient = _httpClient;
            if (httpClient == null)
                return;

            int objValue = 0;
            int.TryParse(value.ToString(), out objValue);
            var rtcSpan = ProfileCardTelemetry.StartChild("profilecard.rtc_display", $"class {ClassId} col {cv.Column}");

            try
            {
                string url = httpClient.BaseAddress?.ToString() + "HandleObject/GetRtcDataForPc/";
                url = url + ClassId.ToString() + "/";
                url = url + objValue.ToString() + "?";
                url = url + "cardName=" + WebUtility.UrlEncode(ScreenName);
                url = url + "&rtcColumn=" + WebUtility.UrlEncode(cv.Column);
                url = url + "&token=" + System.Web.HttpUtility.UrlEncode(_stateManagement.GetTokenId());
                var response = await httpClient.GetAsync(url, CancellationToken.None);

                ProfileCardTelemetry.Tag(rtcSpan, "http.status_code", ((int)response.StatusCode).ToString());

                if (response.IsSuccessStatusCode)
                {
                    string s = await response.Content.ReadAsStringAsync(CancellationToken.None);

                    if (!string.IsNullOrWhiteSpace(s))
                    {
                        List<ObjectData>? objectData = null;
                        try
                        {
                            objectData = Converter.DeserializeSingeObjectData(s);
                        }
                        catch (System.Exception ex)
                        {
                            ProfileCardTelemetry.Capture(ex, "GetRtcDataForPc.Deserialize", ClassId, objValue);
                        }

                        if (objectData != null && objectData.Count == 1)
                        {
                            // Only the first row is read. Display controls whose column is missing
                            // from it keep their current value.
                            var data = ((IDictionary<string, object>)objectData[0].Data[0]);
                            foreach (ControlValueModel display in controlsToUpdate)
                            {
                                if (!string.IsNullOrEmpty(display.Column) && data.ContainsKey(display.Column))
                                {
                                    display.Value = data[display.Column];
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                ProfileCardTelemetry.Finish(rtcSpan, exception);
                ProfileCardTelemetry.Capture(exception, nameof(UpdateDisplayColumnsAsync), ClassId, objValue);
                throw;
            }
            finally
            {
                ProfileCardTelemetry.Finish(rtcSpan);
            }
        }

        /// <summary>
        /// Returns null for an unknown formula or one not evaluated yet.
        /// </summary>
        public object? GetFormulaResult(string formula)
        {
            object? result = null;
            if (_formulaResult.TryGetValue(formula, out object? value))
            {
                result = value;
            }
            return result;
        }
        
        /// <summary>
        /// Registers a formula, the columns it reads and a control bound to it, merging without
        /// duplicates. For a new formula, the caller's list instance is stored, and later
        /// registrations add into that same list.
        /// </summary>
        public void RegisterOadfControls(string formula, List<string> columns, ProfileCardControlModel control)
        {
            if (!_formulaResult.ContainsKey(formula))
            {
                _formulaResult.Add(formula, null);
            }

            if (_formulaByColumns.ContainsKey(formula))
            {
                foreach (var column in columns)
                {
                    if (!_formulaByColumns[formula].Contains(column))
                    {
                        _formulaByColumns[formula].Add(column);
                    }
                }
            }
            else
            {
                _formulaByColumns.Add(formula, columns);
            }

            if (_formulaByControl.ContainsKey(formula))
            {
                if (!_formulaByControl[formula].Contains(control))
                {
                    _formulaByControl[formula].Add(control);
                }
            }
            else
            {
                _formulaByControl.Add(formula, new List<ProfileCardControlModel> { control });
            }
        }

        /// <summary>
        /// Raises DoubleClicked with this model as sender when a handler is attached.
        /// </summary>
        public async Task OnDoubleClick(ControlValueModel? sender = null)
        {
            if (DoubleClicked != null)
            {
                await DoubleClicked.Invoke(this, sender);
            }
        }

        /// <summary>
        /// Returns the model for the control's column and sets its ClassColumn when the class knows
        /// the column. For a lookup combo with object, it also links the projected display column's
        /// model as a display value.
        /// </summary>
        public ControlValueModel? GetControlValue(PcControl control, Class? c, ClassManager clsManager)
        {
            var column = clsManager.GetColumn(c, control.ColumnName);
            var result = GetControlValue(control.ColumnName);
            if (result != null && column != null)
            {
                result.ClassColumn = column;
            }

            // For a lookup combo with object the projected display column is linked to the
            // reference control. Example: RefClassId 7, projection 2, column NAME gives
            // "PROJ_7_2_NAME"; without projection "PROJ_7_NAME_DEFAULT".
            if (control.Type == (int)Common.Objects.ProfileCard.Enum.ControlType.LookupComboWithObject)
            {
                if (c != null)
                {
                    int projectionId = control.ProjectionId;
                    string column2 = control.ColumnName;
                    if (column != null)
                    {
                        int refClassId = column.RefClassId;
                        column2 = "PROJ_" + refClassId + "_";
                        if (projectionId > 0)
                        {
                            column2 = column2 + projectionId + "_";
                            column2 += column.Name;
                        }
                        else
                        {
                            column2 = column2 + column.Name + "_DEFAULT";
                        }
                    }
                    if (result != null)
                    {
                        var controlValue = GetControlValue(column2);
                        // The Contains check keeps repeated lookups from adding the same display
                        // model twice.
                        if (controlValue != null && !result.DisplayValues.Contains(controlValue))
                        {
                            controlValue.ClassColumn = column;
                            controlValue.ProjectionId = projectionId;
                            controlValue.ParentValue = result;
                            result.DisplayValues.Add(controlValue);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns null only for a null column. Otherwise it returns the cached model, creating and
        /// caching it first if needed.
        /// </summary>
        public ControlValueModel? GetControlValue(string column)
        {
            if (column == null)
                return null;

            ControlValueModel? val = null;
            if (_controlValues.ContainsKey(column))
            {
                val = _controlValues[column];
            }

            if (val == null)
            {
                val = new ControlValueModel(this)
                {
                    Column = column
                };
            }

            // A no-op when the model was already cached.
            _controlValues.TryAdd(column, val);

            // Columns starting with "#Mandant" get extra handling for users whose MandantLogin is
            // true.
            if (string.IsNullOrEmpty(column) || !column.StartsWith("#Mandant"))
                return val;

            var cu = _stateManagement.GetUser();
            if (cu == null || cu.MandantLogin != true)
                return val;
            
            var dbParameter = _stateManagement.GetDatabaseParameter();
            if(dbParameter == null)
                return val;

            string selectedGrp = dbParameter.GetSettingsValue(   "IXVONIXClient", "Application", "eANVTyp");

            var groups = cu.Groups;
            if (groups == null)
                return val;

            // The value is set to the name of the user's first group whose name equals the setting
            // value. This runs on every lookup of such a column, so it overwrites any value set
            // before.
            var admins = groups.Where(x => x.Name == selectedGrp).ToList();
            if (admins.Count > 0)
            {
                val.Value = admins[0].Name;
            }
            return val;
        }

        /// <summary>
        /// Disposes every control model, clears all formula state, resets delivery so waiters get
        /// false, and drops references to the client, manager and selection.
        /// </summary>
        public void Dispose()
        {
            _httpClient = null;
            PcModel = null;

            foreach (var m in _controlValues)
            {
                m.Value.Dispose();
            }

            _controlValues.Clear();
            _formulaResult.Clear();
            _formulaByColumns.Clear();
            foreach (var key in _formulaByControl.Keys)
            {
                _formulaByControl[key].Clear();
            }
            _formulaByControl.Clear();
            _formulaExpressions.Clear();
            _formulaColorExpressions.Clear();
            _basicObject = null;
            ResetValueDelivery();
            _bom = null;
            _selectedObjects?.Clear();
            _selectedObjects = null;
        }

        /// <summary>
        /// A script waits at most 5 seconds for edits before it runs anyway.
        /// </summary>
        private static readonly TimeSpan ScriptDeliveryTimeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Bounds the wait for delivery before a store, and the wait for the in-flight push in
        /// CancelUpdateModeAsync.
        /// </summary>
        internal static TimeSpan StoreDeliveryTimeout { get; set; } = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Grows by one per RecordEdit and is never reset, so versions stay comparable across
        /// sessions.
        /// </summary>
        private long _editVersion;
        /// <summary>
        /// Raised by ResetValueDelivery. Pumps, waiters and delivery results tagged with an older
        /// value are treated as stale.
        /// </summary>
        private long _deliverySession;
        /// <summary>
        /// Marks the single pump slot. It is cleared when the pump finds nothing pending, fails, or
        /// is reset; a stale pump may still be alive then, but it exits at its next session check.
        /// </summary>
        private bool _pumpRunning;
        /// <summary>
        /// Returned by StoreObjectAsync instead of a store result when edits were not confirmed.
        /// </summary>
        public const string ValuesNotDelivered = "ValuesNotDelivered";

        /// <summary>
        /// Version is the _editVersion that must be confirmed; Completion gets true once it is, or
        /// false on failure, reset or timeout.
        /// </summary>
        private sealed record DeliveryWaiter(long Version, long Session, TaskCompletionSource<bool> Completion);
        /// <summary>
        /// Delivered is the outcome; Target and Session are the object and session seen when the
        /// wait began.
        /// </summary>
        private readonly record struct DeliveryResult(bool Delivered, BasicObject? Target, long Session);
    }
}
