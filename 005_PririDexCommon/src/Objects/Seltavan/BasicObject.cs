/*
 * Acts as the client-side proxy for one server object. The object is identified either by class
 * and object id, or by a temporary key when it is new. Create, store, delete, link-delete, listen,
 * update-mode, value-change and script requests go out through ISeltavanClientClient directly or
 * through the state provider's SendMessage. Each instance registers with its BasicObjectManager on
 * construction and re-registers whenever its key changes, so the manager can find it by GetKey.
 * When the state provider reports offline, StoreObject, GetObjectDataAsync and AddObject scripts
 * use local storage and the in-memory _objectData dictionary instead of the server.
 * CreateBasicObjectAsync or SetUpdateModeAsync(true) sets IsUpdating, and a later store, delete or
 * cancel clears it.
 */
using PririDex.Common.BaCop;
using PririDex.Common.Enum;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using Exception = System.Exception;
using PririDex.Common.Requests;
using PririDex.Common.Serialization;
using System.Text;
using System.Text.Json;

namespace PririDex.Common.Objects.Seltavan
{

    /// <summary>
    /// Of all the fields, only _sender is accessed through Volatile and Interlocked; the other
    /// fields are read and written as plain members.
    /// </summary>
    public class BasicObject
	{
        /// <summary>
        /// Used for all direct calls (GetSeltavanClient, CallMethodAsync, TrackListen,
        /// InvokeMethod) and also passed to SendMessage.
        /// </summary>
        private readonly ISeltavanClientClient _client;
        private readonly BasicObjectManager _bom;
        /// <summary>
        /// Taken from the manager at construction. The offline branches require it to be non-null,
        /// while the online SendMessage calls use it without a null check.
        /// </summary>
        private readonly IAccountManagement? _stateProvider;
        /// <summary>
        /// Set by SetUpdateModeAsync when entering update mode fails, and consumed by GetLastError.
        /// </summary>
        private string? _lastError;

        public int ClassId { get; set; }
        /// <summary>
        /// Is -1 for objects built with a uuid; GetKey then returns NewObjectId instead of the
        /// class/id key.
        /// </summary>
        public int ObjectId { get; set; }
        /// <summary>
        /// True while this object is in update mode or freshly created. Store, delete, link-delete
        /// and cancel paths reset it.
        /// </summary>
        public bool IsUpdating { get; private set; }
        /// <summary>
        /// Temporary key of an object that does not yet have a real ObjectId.
        /// </summary>
        private string? NewObjectId { get; set; }
        /// <summary>
        /// Caller context stored by ExecuteScript when a callback id is present. GetSender reads it
        /// and ClearSender removes it with a compare-and-swap.
        /// </summary>
        private object? _sender;
        /// <summary>
        /// In-memory attribute values, created lazily by SetObjectData. GetObjectDataAsync returns
        /// a copy of them when offline or when the key is longer than 30 characters.
        /// </summary>
        private Dictionary<string, object>? _objectData;

        /// <summary>
        /// Origin context when this is a new object created via script actions.
        /// </summary>
        private ExecuteScriptMessage? ObjectOrigin { get; set; }

        /// <summary>
        /// Raised by OnObjectChangedAsync, which starts all subscribed handlers at once and awaits
        /// them together.
        /// </summary>
        public event Func<ObjectChangedMessage, Task>? ObjectChanged;

        /// <summary>
        /// Keeps the input order. For example, a new object with uuid "u1" followed by an object of
        /// class 3 with id 7 gives ["u1", BasicObjectManager.GetKey(3, 7)]. An empty list gives an
        /// empty list.
        /// </summary>
        public static List<string> ConvertToStringList(List<BasicObject> lst)
        {
            var result = new List<string>();
            foreach (BasicObject bo in lst)
                result.Add(bo.GetKey());

            return result;
        }

        /// <summary>
        /// All fields are assigned before RegisterBasicObject is called, so the manager receives a
        /// fully initialized instance.
        /// </summary>
        public BasicObject(BasicObjectManager bom, int classId, int objectId, ISeltavanClientClient client)
		{
			_client = client;
			ClassId = classId;
			ObjectId = objectId;
			_bom = bom;
			_stateProvider = bom.StateProvider;

            bom.RegisterBasicObject(this);
		}

        /// <summary>
        /// Chains to the main constructor with ObjectId -1, which registers under the class/id key
        /// first. It then re-registers under the uuid so the manager can find the object by it.
        /// </summary>
        public BasicObject(BasicObjectManager bom, int classId, string uuid, ISeltavanClientClient client):this(bom, classId, -1, client)
        {
            // new object
            UpdateNewObjectKey(uuid);
            NewObjectId = uuid;
        }

        /// <summary>
        /// A negative ObjectId alone is not enough: the NewObjectId must also be non-blank. With
        /// ObjectId -1 and NewObjectId "abc" the result is "abc"; with ObjectId 42 it is
        /// BasicObjectManager.GetKey(ClassId, 42) whatever NewObjectId holds.
        /// </summary>
        public string GetKey()
        {
            if (ObjectId < 0 && !string.IsNullOrWhiteSpace(NewObjectId))
                return NewObjectId;
            else
                return BasicObjectManager.GetKey(ClassId, ObjectId);
        }

        /// <summary>
        /// Re-registers with the manager before NewObjectId changes. With a null newKey the current
        /// key is passed, and NewObjectId then becomes null, so GetKey falls back to the class/id
        /// form.
        /// </summary>
        private void UpdateNewObjectKey(string? newKey)
        {
            if (newKey != null)
                _bom.UpdateRegisterBasicObject(this, newKey);
            else
                _bom.UpdateRegisterBasicObject(this, GetKey());

            NewObjectId = newKey;
        }

        /// <summary>
        /// Serializes the changed rows to JSON and base64-encodes them into an ObjectChangedMessage
        /// marked Updated. It sends that message as JSON to this client's own id with method
        /// SetValueBasicObject and returns the server's reply. If no client info is available it
        /// returns an empty string without sending.
        /// </summary>
        public async Task<string> ValueChanged(List<ObjectData> changedData, string[] attributes)
        {
            var client = await _client.GetSeltavanClient();
            if (client == null)
                return string.Empty;

            var strJsonObj = Converter.SerializeSingeObjectData(changedData);
            // GetObjectDataAsync reverses this same encoding when it reads Value from a server
            // reply.
            var strBase64Obj = Convert.ToBase64String(Encoding.UTF8.GetBytes(strJsonObj));

            var message = new ObjectChangedMessage
            {
                ObjectKey = GetKey(),
                Attribute = attributes,
                ChangeType = ChangeType.Updated,
                Value = strBase64Obj
            };

            var options = new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = true,
                Converters = { new TypeConverter() } // Our custom converter
            };
            // From here the variable holds the JSON of the whole message, not base64 text.
            strBase64Obj = JsonSerializer.Serialize(message, options);

            var header = new SeltavanClientHeader
            {
                Recipient = client.ClientId,  
                Method = "SetValueBasicObject"  //Notify all subscribers about the change
            };

            string strObjectKey = await _client.CallMethodAsync(header, strBase64Obj);
            return strObjectKey;
        }

        /// <summary>
        /// The filter is case-insensitive because of ToUpper, and it matches "STD." anywhere in the
        /// trimmed command. For example "x.std.run" becomes "X.STD.RUN", which contains "STD.", so
        /// nothing is sent. Other calls get a fresh, empty variable dictionary.
        /// </summary>
        public Task<string> ExecuteScript(ExecuteScriptArgs args, string callBackId)
        {
            if (!string.IsNullOrEmpty(args.Command) && args.Command.Trim().ToUpper().IndexOf("STD.", StringComparison.Ordinal) > -1)
                return Task.FromResult(string.Empty);

            return ExecuteScript(args, callBackId, new Dictionary<string, string>());
        }

        /// <summary>
        /// Sends a script execution message to the server.
        /// Supports script commands (Generic field) and full Generik scripts (Script field),
        /// with optional key-value pair variables.
        ///
        /// Direct AddObjects (Generik:...|AddObject|...) are handled client-side while offline.
        /// </summary>
        /// <param name="args">Execution arguments containing: Command (inline script), Script (full Generik script), Vars (variables dictionary), Sender (caller context), IsBackground flag.</param>
        /// <param name="callBackId">Optional callback ID for response tracking. Used to scope the response to the specific UI action that triggered this call.</param>
        /// <param name="addData">Optional dictionary of additional variables to pass. These are merged with the variables from <paramref name="args"/>.</param>
        /// <returns>The response message from the server, or empty string if nothing was sent or no response was returned.</returns>
        public async Task<string> ExecuteScript(ExecuteScriptArgs args, string callBackId, Dictionary<string, string> addData)
        {
            // The filter is repeated here so that callers using this overload directly are
            // filtered as well.
            if (!string.IsNullOrEmpty(args.Command) && args.Command.Trim().ToUpper().IndexOf("STD.", StringComparison.Ordinal) > -1)
                return string.Empty;

            //nothing to do
            if (string.IsNullOrEmpty(args.Generic) && string.IsNullOrEmpty(args.Command) && string.IsNullOrEmpty(args.Script))
                return string.Empty;

            SeltavanClientHeader header = new SeltavanClientHeader { Method = "ExecuteScript" };

            ScriptCallScope? callScope = null;
            // TryAdd never overwrites, so entries already in addData win over args.Vars, and a
            // null ToString result becomes an empty string. The caller's addData dictionary itself
            // is modified.
            if (args.Vars != null)
            {
                foreach (var (n, p) in args.Vars)
                    addData.TryAdd(n, p.ToString() ?? string.Empty);
            }
            try
            {
                // A scope exists only when callBackId is non-empty and the manager has a
                // ScriptCallStarting handler. Its variables are added last and also cannot
                // override earlier keys. The finally block disposes it on every exit, including
                // the offline AddObject return and exceptions.
                callScope = string.IsNullOrEmpty(callBackId) ? null : _bom.ScriptCallStarting?.Invoke(callBackId, args);
                if (callScope != null)
                    foreach (var (n, p) in callScope.Variables)
                        addData.TryAdd(n, p);

                // A new GUID for each call, carried in the message as ReturnAck.
                var returnAck = Guid.NewGuid().ToString();
                // Keys and Values are read from the same unchanged dictionary, so they line up
                // index by index.
                ExecuteScriptMessage scriptMessage = new ExecuteScriptMessage
                {
                    ObjectKey = GetKey(),
                    CallBackId = callBackId,
                    Script = args.Command,
                    Generic = args.Generic,
                    Keys = addData.Keys.ToList(),
                    Values = addData.Values.ToList(),
                    ReturnAck = returnAck
                };

                //when the deprecated command is "" , the script is in .Script
                if(string.IsNullOrEmpty(args.Command) && string.IsNullOrEmpty(args.Generic) && !string.IsNullOrEmpty(args.Script))
                {
                    // The Script field replaces Command only when Command and Generic are both
                    // empty.
                    scriptMessage.Script = args.Script;
                }
                

                // Direct AddObject client-side handling
                if ((!string.IsNullOrEmpty(scriptMessage.Generic) && scriptMessage.Generic.StartsWith("Generik:"))
                    || (!string.IsNullOrEmpty(scriptMessage.Script) && scriptMessage.Script.StartsWith("Generik:")))
                {
                    // The client-side path runs only when a state provider exists and reports
                    // offline. Online, the script goes to the server like any other.
                    if (_stateProvider != null && _stateProvider.IsOnline == false)
                    {
                        string[] parts = [];
                        string s = string.Empty;
                        // Generic takes precedence over Script when both carry the prefix.
                        if (!string.IsNullOrEmpty(scriptMessage.Generic))
                        {
                            s = scriptMessage.Generic;
                            // Substring(8) drops the "Generik:" prefix. For example
                            // "Generik:a|AddObject|b|c|Cls|F1;F2|T1;T2" splits into seven parts,
                            // with "AddObject" at index 1, so the call is handled locally.
                            parts = scriptMessage.Generic.Substring(8).Split("|");
                        }
                        else if (!string.IsNullOrEmpty(scriptMessage.Script))
                        {
                            s = scriptMessage.Script;
                            parts = scriptMessage.Script.Substring(8).Split("|");
                        }

                        // GenericAddObject reads parts[4] through parts[6]. This check
                        // ensures there are at least 7 parts.
                        if (parts.Length > 6 && parts[1] == "AddObject")
                        {
                            // The script is handled without contacting the server, and the caller
                            // gets an empty string.
                            await GenericAddObject(scriptMessage, s, parts);
                            return string.Empty;
                        }
                    }
                }

                var options = new System.Text.Json.JsonSerializerOptions
                {
                    WriteIndented = true,
                    Converters = { new TypeConverter() } // Our custom converter
                };
                // _sender changes only when both a Sender and a non-blank callBackId are present;
                // otherwise it keeps its earlier value.
                if (args.Sender != null)
                {
                    // Use Volatile.Write to ensure visibility across threads (ensures caller's _sender read sees the new value)
                    if (!string.IsNullOrWhiteSpace(callBackId))
                        Volatile.Write(ref _sender, args.Sender);
                }

                var messageText = JsonSerializer.Serialize(scriptMessage, options);  //Serialize the message text

                // Script is preferred over Generic. The chosen text is appended after a fixed
                // prefix in SendMessage's label argument.
                var handle = string.Empty;
                if (!string.IsNullOrEmpty(scriptMessage.Script))
                {
                    handle = scriptMessage.Script;
                }
                else if (!string.IsNullOrEmpty(scriptMessage.Generic))
                {
                    handle = scriptMessage.Generic;
                }
                // The call asks for an acknowledgement and passes the background flag; a null
                // reply becomes an empty string.
                var result = await _stateProvider.SendMessage(_client, header, messageText, $"d0df735359554f7fb9cefa6c6091d416|{handle}",returnAck:true, isBackground:args.IsBackground);
                return result ?? string.Empty;
            }
            finally
            {
                callScope?.Dispose();
            }
        }

        /// <summary>
        /// Handles AddObject generic scripts client-side without round-tripping to the server.
        /// </summary>
        private async Task GenericAddObject(ExecuteScriptMessage message, string sParams, string[] generic)
        {
            // Each missing prerequisite ends the method silently. In that case no window is shown,
            // and ExecuteScript still returns an empty string without contacting the server.
            if (_stateProvider == null)
                return;

            // Index 4 of the split script holds the target class name.
            string className = generic[4];

            // Get the class from ClassManager
            var classManager = _stateProvider.GetClassManager();
            if (classManager == null)
                return;

            var classCache = await classManager.GetClassByClassNameAsync(className);
            if (classCache == null)
                return;

            // Only classes flagged in local storage are handled. For example, class id 12 needs
            // the item "HasProfileCard$12" to equal exactly "TRUE".
            if (await _stateProvider.GetLocalStorage()
                .GetItemAsync<string>($"HasProfileCard${classCache.Id}") != "TRUE")
                return;

            // Create new BasicObject for the target ProfileCard
            var bom = _stateProvider.GetObjectManager();
            if (bom == null)
                return;

            var msg = new AddObjectWindowMessage();
            //check generic
            msg.ClassId = classCache.Id;
            // A new GUID serves both as the window message's key and as the new object's key in
            // the manager.
            msg.ObjectNewKey = Guid.NewGuid().ToString();

            BasicObject? newBo = bom.CreateBasicObject(classCache.Id, msg.ObjectNewKey);
            if (newBo == null)
                return;

            // Get current object values for attribute mapping
            var originBo = bom.GetBasicObject(message.ObjectKey ?? "");
            if (originBo == null)
                return;

            // Apply attribute mapping
            var sMappingFrom = generic[5].Split(";");
            var sMappingTo = generic[6].Split(";");
            if (sMappingFrom.Length == sMappingTo.Length)
            {
                // This path only runs offline, so the origin's data comes from its in-memory or
                // local-storage copy.
                var values = await originBo.GetObjectDataAsync();
                var data = new Dictionary<string, object>();
                for (int j = 0; j < sMappingFrom.Length; j++)
                {
                    string from = sMappingFrom[j];
                    string to = sMappingTo[j];

                    if (values.TryGetValue(from, out object? value))
                    {
                        if (!data.TryAdd(to, value))
                            data[to] = value;
                    }
                }

                // Set values on new object's data dictionary (not written to OBJECT yet)
                newBo.SetObjectData(data);
            }

            // Store origin context so StoreObject knows where to add the created object
            newBo.ObjectOrigin = message;

            // Create placeholder ProfileCard overlay via command message
            var options = new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = true,
                Converters = { new TypeConverter() } // Our custom converter
            };
            // The callback id is appended to the method name; for example, "cb1" gives
            // "ShowAddObjectWindowcb1". The payload carries only the class id and the new key.
            await _client!.InvokeMethod("ShowAddObjectWindow" + message.CallBackId, JsonSerializer.Serialize(msg, options));
        }

        /// <summary>
        /// Gets the current sender context object, if set
        /// </summary>
        /// <returns></returns>
        public object? GetSender()
        {
            // Returns whatever the last qualifying ExecuteScript stored, or null.
            return _sender;
        }

       
        /// <summary>
        /// Clears the context object, if it has the expected value,
        /// and returns a value indicating whether it succeeded
        /// </summary>
        public bool ClearSender(object? sender)
        {
            // Equals is used for the early check, and CompareExchange then compares references. If
            // another thread replaced _sender between the read and the exchange, nothing is
            // cleared and false is returned.
            object? current = Volatile.Read(ref _sender);
            if (current == null || !current.Equals(sender))
                return false;

            return Interlocked.CompareExchange(ref _sender, null, current) == current;
        }

        public async Task OnObjectChangedAsync(ObjectChangedMessage message)
        {
            // GetInvocationList takes a snapshot, so handlers added or removed meanwhile do not
            // affect this call. WhenAll surfaces any handler exception only after all handlers
            // have finished.
            if (ObjectChanged is not null)
                await Task.WhenAll(ObjectChanged.GetInvocationList()
                    .Cast<Func<ObjectChangedMessage, Task>>()
                    .Select(handler => handler(message)));
        }

        /// <summary>
        /// Deletes the current BasicObject or the objects that are listed in objectsToDelete(multi deletion)
        /// </summary>
        /// <param name="objectsToDelete"></param>
        /// <returns></returns>
        public async Task<bool> DeleteObject(List<string>? objectsToDelete = null)
        {
            // Keeps only the success flag; the server's reply text is dropped.
            var result = await DeleteObjectWithResult(objectsToDelete);
            return result.Success;
        }

        /// <summary>
        /// Deletes the current BasicObject or the objects that are listed in objectsToDelete(multi deletion),
        /// returning detailed result including error message when deletion fails.
        /// </summary>
        /// <param name="objectsToDelete"></param>
        /// <returns></returns>
        public async Task<DeleteObjectResult> DeleteObjectWithResult(List<string>? objectsToDelete = null)
        {
            // Returned as constructed whenever no client info is available.
            var result = new DeleteObjectResult();
            SeltavanClientInfo? cInfo = null;
            try
            {
                // Exceptions from GetSeltavanClient are swallowed and treated like a missing
                // client.
                cInfo = await _client.GetSeltavanClient();
            }
            catch
            {
                //do nothing
            }

            if (cInfo == null)
                return result;

            var header = new SeltavanClientHeader();
            header.Recipient = cInfo.ClientId;

            string objectKey = GetKey();
            string handle = string.Empty;
            // For a multi-delete the payload becomes a JSON DeleteObjectRequest instead of the
            // key, and the label shortens to "<key>, [...]".
            if (objectsToDelete != null && objectsToDelete.Count > 0)
            {
                header.Method = "DeleteBasicObjects";
                var request = new DeleteObjectRequest();
                request.ObjectsToDelete = objectsToDelete;
                objectKey = JsonSerializer.Serialize(request, StandardSerializerOptions.GetOptions());
                handle = $"{GetKey()}, [...]";
            }
            else
            {
                header.Method = "DeleteBasicObject";
                handle = GetKey();
            }

            var responseMessage = await _stateProvider.SendMessage(_client, header, objectKey, $"659213dcb97f4afdae1705bd8ee5ff9f|{handle}", returnAck:true);
            // Update mode is cleared whatever the server replied.
            IsUpdating = false;

            // Server returns just the success key.
            if (!string.IsNullOrWhiteSpace(responseMessage) && responseMessage == GetKey())
            {
                // Success needs the reply to equal this object's own key, in multi-delete mode
                // too. Any other reply text only ends up in DeleteMessage.
                result.Success = true;
            }
            result.DeleteMessage = responseMessage;
            return result;
        }

        /// <summary>
        /// Sends this object's key and the child's key as a compact JSON DeleteLinkRequest, waiting
        /// up to five minutes. True is returned only for the exact reply "OK"; a missing client
        /// gives false.
        /// </summary>
        public async Task<bool> DeleteLink(BasicObject child)
        {
            var result = false;
            SeltavanClientInfo? cInfo = null;
            try
            {
                cInfo = await _client.GetSeltavanClient();
            }
            catch
            {
                //do nothing
            }

            if (cInfo == null)
                return result;

            var header = new SeltavanClientHeader();
            header.Recipient = cInfo.ClientId;
            header.Method = "DeleteLink";

            string strObjectKey = GetKey();
            string strChildKey = child.GetKey();

            var request = new DeleteLinkRequest();
            request.Object1 = strObjectKey;
            request.Object2 = strChildKey;

            var options = new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = false,
                Converters = { new TypeConverter() } // Our custom converter
            };

            var strRequest = System.Text.Json.JsonSerializer.Serialize(request, options);

            string message = await _client.CallMethodAsync(header, strRequest, TimeSpan.FromMinutes(5));
            // IsUpdating is cleared whether or not the link was removed.
            IsUpdating = false;

            result = string.Equals(message, "OK", StringComparison.Ordinal);
            
            return result;
        }

        /// <summary>
        /// Offline, it merges the values into _objectData and saves a BasicObjectNew record in
        /// local storage, returning the key. Online, it sends only the key with
        /// StoreUpdatedBasicObject and returns the server's reply.
        /// </summary>
        public async Task<string> StoreObject(HandleObject storeObject)
		{

            // Offline storage support for new BasicObjects.
            // Stores the accumulated data in the local storage under key "NewBasicObject<key>".
            // Tracks unsynced keys in the "NewBasicObject" list for later upload when online.
            if (_stateProvider?.IsOnline == false)
            {                
                // A null storeObject still clears IsUpdating and returns the key, but nothing is
                // written.
                if (storeObject != null)
                {
                    List<SeltavanObjectValue> lstValues = storeObject.Values.ToList();
                    var dctData = new Dictionary<string, object>();
                    foreach(var value in lstValues)
                    {
                        // A null FieldName is stored under "", and when names repeat the later
                        // value wins.
                        if (!dctData.TryAdd(value.FieldName ?? "", value.Value))
                            dctData[value.FieldName ?? ""] = value.Value;
                    }

                    SetObjectData(dctData);
                    // Offline with a state provider, this returns a copy of the just-merged
                    // _objectData, so earlier values that were not overwritten are kept.
                    var data = await GetObjectDataAsync();
                    var bo = new BasicObjectNew();
                    bo.ClassId = ClassId;
                    bo.ObjectKey = GetKey();

                    // nur bei referenzierten Objekten wichtig, an welcher stelle dieses geändert wurde.
                    bo.ObjectOrigin = ObjectOrigin;
                    bo.ObjectData = ToByteArray(data);

                    string list = await _stateProvider.GetLocalStorage().GetItemAsync<string>("NewBasicObject") ?? string.Empty;
                    // Keys are appended with a "|" terminator; for example, "" then "k1|" then
                    // "k1|k2|" after storing k1 and k2.
                    list = list + GetKey() + "|";
                    await _stateProvider.GetLocalStorage().SetItemAsync("NewBasicObject", list);
                    // GetObjectDataAsync looks for this record under the same "NewBasicObject"
                    // plus key name.
                    await _stateProvider.GetLocalStorage().SetItemAsync("NewBasicObject" + GetKey(), bo);
                }
                IsUpdating = false;
                return GetKey();
            }

            SeltavanClientInfo? cInfo = null;
            try
            {
                // Failures here are swallowed and handled like a missing client.
                cInfo = await _client.GetSeltavanClient();
            }
            catch
            {
                //do nothing
            }

            // A fixed text is returned instead of a key when no client info is available.
            if (cInfo == null)
                return "No Seltavan Client";

            var header = new SeltavanClientHeader();
            header.Recipient = cInfo.ClientId;
            header.Method = "StoreUpdatedBasicObject";

            // Only the key is sent; the storeObject values are used on the offline path alone.
            var message = await _stateProvider.SendMessage(_client, header, GetKey(),$"49c041b41f184c9a9b6e1e99dbeaf45e|{GetKey()}", returnAck:true);
            // An empty reply leaves IsUpdating unchanged.
            if (!string.IsNullOrWhiteSpace(message))
            {
                IsUpdating = false;
            }

			return message!;
		}

        /// <summary>
        /// Sets attribute values on this BasicObject's data dictionary.
        /// Used after creating a new object to pre-fill attributes before the user
        /// opens the ProfileCard. Values are stored as native C# types (bool, string, int, DateTime).
        /// Merges into any existing data; does not replace the entire dictionary.
        /// </summary>
        /// <param name="data">Key-value pairs where key = attribute name and value = native .NET object</param>
        public void SetObjectData(Dictionary<string, object> data)
        {
            // Created on first use, so later calls merge into one dictionary.
            if (_objectData == null)
            {
                _objectData = new Dictionary<string, object>();
                
            }
                
            foreach(var kv in data)
            {
                // An existing attribute is overwritten with the incoming value.
                if (!_objectData.TryAdd(kv.Key, kv.Value))
                    _objectData[kv.Key] = kv.Value;
            }
        }

        /// <summary>
        /// Works in tiers. First it uses the in-memory data, then the "ProfileCardData"
        /// local-storage entry, then the stored BasicObjectNew record; these apply only offline or
        /// for long keys. Finally, online, it asks the server with GetObjectData.
        /// </summary>
        public async Task<Dictionary<string, object>> GetObjectDataAsync()
        {
            Dictionary<string, object> resultData = new Dictionary<string, object>();


            // A Guid.NewGuid().ToString() key is 36 characters, so new objects keyed that way pass
            // the length test even online. A copy is returned, so callers cannot change
            // _objectData through it.
            if ((_stateProvider != null && _stateProvider.IsOnline == false && _objectData != null) |
                (_stateProvider != null && GetKey().Length > 30 && _objectData != null))
            {
                foreach (var kv in _objectData)
                {
                    if (!resultData.TryAdd(kv.Key, kv.Value))
                        resultData[kv.Key] = kv.Value;
                }
                return resultData;
            }

            // Same condition as above, without requiring _objectData. For example, ClassId 5 and
            // ObjectId -1 read "ProfileCardData$5,-1".
            if ((_stateProvider != null && _stateProvider.IsOnline == false) |
            (_stateProvider != null && GetKey().Length > 30))
            {
                ISyncLocalStorageService store = _stateProvider.GetLocalStorage();
                var stored = await store.GetItemAsync<string>($"ProfileCardData${ClassId},{ObjectId}");
                if (!string.IsNullOrEmpty(stored))
                {
                    List<ObjectData>? lstData = null;
                    // A string that cannot be parsed leaves lstData null, and the method then
                    // returns an empty result.
                    try
                    {
                        lstData = Converter.DeserializeSingeObjectData(stored);
                    }
                    catch
                    {
                        //do nothing
                    }

                    // Only a list with exactly one entry is used. If that entry has no rows, a
                    // template holding CLASS_ID and OBJECT_ID is added, so the result contains at
                    // least those two.
                    if (lstData != null && lstData.Count == 1)
                    {
                        if (lstData[0].Data.Count == 0)
                        {
                            var template = new Dictionary<string, object>()
                            {
                                { "CLASS_ID", ClassId},
                                { "OBJECT_ID", ObjectId}
                            };
                            lstData[0].Data.Add(template);
                        }
                        if (lstData[0].Data.Count > 0)
                        {
                            if (lstData[0].Data[0] is not IDictionary<string, object> data)
                                return resultData;

                            foreach(var kv in data)
                            {
                                if (!resultData.TryAdd(kv.Key, kv.Value))
                                    resultData[kv.Key] = kv.Value;
                            }
                        }
                    }

                    // Once a stored string exists, the method returns here even if nothing could
                    // be read from it.
                    return resultData;
                }

                // Next it tries the record that the offline StoreObject writes.
                BasicObjectNew? bo = await store.GetItemAsync<BasicObjectNew?>("NewBasicObject" + GetKey());

                // Only used while _objectData is still null. After ObjectOrigin and the values are
                // restored, the recursive call finds _objectData set and returns from the first
                // branch, as long as the online state and key are unchanged.
                if (_objectData == null && bo != null && bo.ObjectData != null)
                {
                    ObjectOrigin = bo.ObjectOrigin;
                    var data = FromByteArray(bo.ObjectData);
                    SetObjectData(data);

                    return await GetObjectDataAsync();
                }
            }

            // Offline with nothing found locally, the result is empty.
            if (_stateProvider != null && _stateProvider.IsOnline == false)
                return new Dictionary<string, object>();

            var client = await _client.GetSeltavanClient();
            if (client == null)
                return new Dictionary<string, object>();

            var header = new SeltavanClientHeader
            {
                Recipient = client.ClientId,
                Method = "GetObjectData"
            };

            // Asks the server for this object's data, waiting up to ten seconds.
            string objectData = await _client.CallMethodAsync(header, this.GetKey(), new TimeSpan(0, 0, 10));

            if (!string.IsNullOrWhiteSpace(objectData))
            {
                var options = new System.Text.Json.JsonSerializerOptions
                {
                    WriteIndented = true,
                    Converters = { new TypeConverter() } // Our custom converter
                };
                ObjectChangedMessage? message = null;
                try
                {
                    // Parse errors are logged at debug level; message then stays null and the
                    // result is empty.
                    message = JsonSerializer.Deserialize<ObjectChangedMessage>(objectData, options);
                }
                catch (Exception ex)
                {
                    Log4NetLogger.Debug(typeof(BasicObject), "GetObjectDataAsync failed", ex);
                }

                if (message != null && message.Attribute != null && message.Value != null)
                {
                    // Value is base64 of the JSON produced by Converter, the same encoding
                    // ValueChanged uses.
                    var decodedString = Encoding.UTF8.GetString(Convert.FromBase64String(message.Value));
                    var data = Converter.DeserializeSingeObjectData(decodedString);
                    // Without at least one row, nothing can be read.
                    if (data.Count < 1 || data[0].Data.Count < 1)
                        return resultData;

                    var classManager = _stateProvider?.GetClassManager();
                    Class? cls = null;
                    if (classManager != null)
                        cls = await classManager.GetClassAsync(ClassId);

                    // Only attributes named in message.Attribute are copied, and missing ones are
                    // skipped. If a name repeats, TryAdd keeps its first value.
                    if (data[0].Data[0] is IDictionary<string, object> attrData)
                    {
                        for (int i = 0; i < message.Attribute.Length; i++)
                        {
                            string attrName = message.Attribute[i];
                            if (attrData.TryGetValue(attrName, out object? value))
                            {
                                try
                                {
                                    // Any failure while looking up the class or column is
                                    // swallowed, and the value is kept as it was.
                                    if (cls != null && classManager != null
                                        && value is not null
                                        && classManager.HasColumn(cls, attrName))
                                    {
                                        AttributeType? attrType = classManager.GetColumn(cls, attrName)?.GetColumnType();
                                        if (attrType.HasValue
                                            && attrType.Value == AttributeType.Boolean
                                            && value is bool boolValue)
                                        {
                                            // Boolean columns are returned as numbers; for
                                            // example, true becomes 1 and false becomes 0.
                                            value = boolValue ? 1 : 0;
                                        }
                                    }
                                }
                                catch
                                {
                                }

                                resultData.TryAdd(attrName, value);
                            }
                        }
                    }
                }
            }

            return resultData;
        }

        /// <summary>
        /// MultiUpdate and JobName are set only when the list has entries. Those keys are built
        /// from ClassId and ObjectId directly, not through GetKey, so a new object with ObjectId -1
        /// appears in its class/id form.
        /// </summary>
        private string CreateUpdateRequest(bool update, string objectKey, List<BasicObject>? multiUpdateObjects, string? jobName = null)
        {
            var ur = new UpdateModeRequest
            {
                ObjectKey = objectKey,
                Update = update
            };
            if (multiUpdateObjects != null)
            {
                var list = new List<string>();
                for (int i = 0; i < multiUpdateObjects.Count; i++)
                {
                    list.Add(BasicObjectManager.GetKey(multiUpdateObjects[i].ClassId, multiUpdateObjects[i].ObjectId));
                }

                if (list.Count > 0)
                {
                    ur.MultiUpdate = list;
                    ur.JobName = jobName;
                }
            }

            var options = new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = false,
                Converters = { new TypeConverter() } // Our custom converter
            };
            var request = System.Text.Json.JsonSerializer.Serialize(ur, options);
            return request;
        }

        /// <summary>
        /// An empty key makes the overload below ask the server for a new object.
        /// </summary>
        public async Task CreateBasicObjectAsync()
        {
            await CreateBasicObjectAsync(string.Empty);
        }

        /// <summary>
        /// For a blank key it sends ClassId to the server and waits up to 30 seconds for a key; a
        /// given key is used as is. A non-blank key re-registers the object and sets IsUpdating.
        /// Failures are logged and otherwise leave the object unchanged.
        /// </summary>
        public async Task CreateBasicObjectAsync(string key)
        {
            try
            {
                string messageKey = key;
                if (string.IsNullOrWhiteSpace(key))
                {
                    var client = await _client.GetSeltavanClient();
                    if (client == null)
                        return;

                    var header = new SeltavanClientHeader();
                    header.Recipient = client.ClientId;
                    header.Method = "CreateBasicObject";
                    messageKey = await _client.CallMethodAsync(header, this.ClassId.ToString(), TimeSpan.FromSeconds(30));
                }

                if (!string.IsNullOrWhiteSpace(messageKey))
                {
                    UpdateNewObjectKey(messageKey);
                    IsUpdating = true;
                }
            }
            catch (Exception ex)
            {
                Log4NetLogger.Debug(typeof(BasicObject), "CreateBasicObjectAsync failed", ex);
            }
        }

        public async Task SetListenToBasicObject()
        {
            try
            {
                // The listen is tracked locally before the server is told, and a failure here
                // skips the server call.
                await _client.TrackListen(GetKey());
                var client = await _client.GetSeltavanClient();
                if (client == null)
                    return;

                var header = new SeltavanClientHeader();
                header.Recipient = client.ClientId;
                header.Method = "SetListenToBasicObject";
                // The call is not awaited, so this method returns before the server answers;
                // SendAndObserveAsync swallows any error.
                _ = SendAndObserveAsync(header, GetKey());
            }
            catch { }
        }

        public async Task CancelListenToBasicObject()
        {
            try
            {
                // Local tracking is removed first; the server call below is also not awaited.
                await _client.UntrackListen(GetKey());
                var client = await _client.GetSeltavanClient();
                if (client == null)
                    return;

                var header = new SeltavanClientHeader();
                header.Recipient = client.ClientId;
                header.Method = "CancelListenToBasicObject";
                _ = SendAndObserveAsync(header, GetKey());
            }
            catch { }
        }

        /// <summary>
        /// Runs a call without awaiting its result at the call site and swallows all exceptions
        /// from it.
        /// </summary>
        private async Task SendAndObserveAsync(SeltavanClientHeader header, string data)
        {
            try
            {
                await _client.CallMethodAsync(header, data);
            }
            catch { }
        }

        /// <summary>
        /// Asking for the mode already in place returns true without contacting the server. With no
        /// client, entering fails and sets _lastError, while leaving returns true but keeps
        /// IsUpdating as it was.
        /// </summary>
        public async Task<bool> SetUpdateModeAsync(bool updateMode, List<BasicObject>? selectedObjects, string? jobName=null)
        {
            if (IsUpdating && updateMode)
                return true;

            if (!IsUpdating && !updateMode)
                return true;

            var client = await _client.GetSeltavanClient();
            if (client == null)
            {
                if(updateMode)
                {
                    _lastError = "EXC:Keine Verbindung zum Server.";
                    return false;
                }
                return true;
            }


            if (updateMode)
            {
                var header = new SeltavanClientHeader();
                header.Recipient = client.ClientId;
                header.Method = "SetUpdateModeBasicObject";
                var message = await _stateProvider.SendMessage(_client, header,
                    CreateUpdateRequest(updateMode, GetKey(), selectedObjects, jobName),
                    $"d3a8da0bc29248848f2a22bb51f5edeb|{GetKey()}", returnAck:true);

                // An empty reply leaves IsUpdating unchanged and still returns true. A reply
                // starting with "EXC:" returns false, and it is kept in _lastError only when a
                // state provider exists.
                if (!string.IsNullOrWhiteSpace(message))
                {
                    if (!message.StartsWith("EXC:"))
                    {
                        IsUpdating = true;
                    }
                    else
                    {
                        if (message.StartsWith("EXC:") && _stateProvider != null)
                        {
                            _lastError = message;
                            return false;
                        }
                        else
                            return false;
                    }
                }
            }
            else
            {
                var header = new SeltavanClientHeader();
                header.Recipient = client.ClientId;
                header.Method = "CancelUpdateModeBasicObject";
                // The reply is ignored, and jobName is not passed when leaving update mode.
                await _stateProvider.SendMessage(_client, header,
                    CreateUpdateRequest(updateMode, GetKey(), selectedObjects),
                    $"334323ce86a8429ba8f621dc50c501c6|{GetKey()}", returnAck: true);
                // Update mode is cleared locally even if the cancel request failed.
                IsUpdating = false;
            }
            return true;
        }

        /// <summary>
        /// Returns and clears the last error (e.g. when SetUpdateModeBasicObject fails).
        /// Call once after SetUpdateModeAsync returns false to handle the error.
        /// </summary>
        public string? GetLastError()
        {
            // Read-and-clear, so a second call returns null until the next failure.
            var tmp = _lastError;
            _lastError = null;
            return tmp;
        }

        /// <summary>
        /// Serializes the attribute data dictionary into a UTF-8 byte array using JSON serialization.
        /// Used by <see cref="StoreObject"/> to persist new objects in offline ILocalStorageService as NewBasicObject.
        /// Reverse of <see cref="FromByteArray(byte[])"/>.
        /// </summary>
        public byte[] ToByteArray(Dictionary<string, object> data)
        {
            // Uses compact JSON with the same custom converter that FromByteArray uses to read it
            // back.
            var options = new JsonSerializerOptions
            {
                WriteIndented = false,
                Converters = { new TypeConverter() } // Our custom converter
            };
            var json = JsonSerializer.Serialize(data, options);
            var bytes = Encoding.UTF8.GetBytes(json);
            return bytes;
        }

        /// <summary>
        /// Deserializes a UTF-8 byte array back into an attribute data dictionary.
        /// Used by <see cref="GetObjectDataAsync"/> to restore from offline ILocalStorageService.
        /// Reverse of <see cref="ToByteArray(Dictionary{string,object})"/>.
        /// </summary>
        public Dictionary<string, object> FromByteArray(byte[] data)
        {
            var options = new JsonSerializerOptions
            {
                Converters = { new TypeConverter() } // Our custom converter
            };
            // A JSON null yields an empty dictionary instead of null.
            var r = JsonSerializer.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(data), options) ?? new Dictionary<string, object>();

            return r;
        }
    }
}
