/*
 * Keeps a registry of BasicObject instances keyed by strings, which are either "classId,objectId"
 * pairs or GUIDs. It hands out registered instances, builds unregistered ones on request and
 * forwards server change notifications to registered instances. UpdateClient moves the
 * "ObjectChanged" callback to the current client, and RegisterBasicObject is refused while no
 * client is set. The Get and Create methods never add what they build to the registry.
 * ObjectChanged only dispatches to keys that RegisterBasicObject or UpdateRegisterBasicObject have
 * put there.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using Exception = System.Exception;

namespace PririDex.Common.Objects.Seltavan
{
    public class BasicObjectManager
    {
        private ISeltavanClientClient? _client;
        /// <summary>
        /// Static; set by the first manager constructed and not replaced by any later construction
        /// in this class.
        /// </summary>
        private static BasicObjectManager? _instance;
        /// <summary>
        /// Registry read by every lookup and by ObjectChanged; keys are what the object's GetKey
        /// returned, or the newKey given to UpdateRegisterBasicObject.
        /// </summary>
        private readonly ConcurrentDictionary<string, BasicObject> _ObjectInstances = new ConcurrentDictionary<string, BasicObject>();
        private readonly ConcurrentDictionary<string, BasicObject> _NewObjectInstances = new ConcurrentDictionary<string, BasicObject>();

        public IAccountManagement? StateProvider { get; set; }
        public Func<string, ExecuteScriptArgs, ScriptCallScope>? ScriptCallStarting { get; set; }

        public BasicObjectManager(Object seltavanClient)
        {
            // A client object that is not an ISeltavanClientClient becomes null, so every lookup
            // and create then returns null.
            UpdateClient(seltavanClient as ISeltavanClientClient);
            if (_instance == null)
                _instance = this;
        }

        /// <summary>
        /// Unregistering before the swap leaves only the current client wired to ObjectChanged;
        /// passing null leaves no client and no callback.
        /// </summary>
        public void UpdateClient(ISeltavanClientClient? client)
        {
            // Unregister callback from previous client
            if (_client != null)
            {
                _client.UnRegisterCallBackMethod("ObjectChanged");
            }

            _client = client;

            // Register callback with new client
            if (_client != null)
            {
                _client.RegisterCallBackMethod("ObjectChanged", ObjectChanged);
            }
        }

        public static string GetKey(int classId, int objectId)
        {
            // Example: GetKey(12, 345) gives "12,345", the format UnwrapKey and
            // GetBasicObject(string) parse back.
            return $"{classId},{objectId}";
        }

        public static bool UnwrapKey(string key, out int classId, out int objectId)
        {
            classId = -1;
            objectId = -1;
            // Only the first two comma-separated parts are read. "12,345" yields 12, 345 and true,
            // while a GUID key from CreateBasicObject has no comma and returns false with both
            // outputs -1.
            string[] parts = key.Split(',');
            if (parts.Length < 2) return false;
            int.TryParse(parts[0], out classId);
            int.TryParse(parts[1], out objectId);
            bool result = classId != -1 && objectId != -1;
            return result;
        }


        /// <summary>
        /// We have a BO from SQL/Seltavan or the server has signaled a change in the BO, we indicate that this BO exists.
        /// </summary>
        public bool RegisterBasicObject(BasicObject bo)
        {
            string boKey = bo.GetKey();
            // Duplicates are refused rather than overwritten, so the first instance registered for
            // a key stays the one handed out.
            if (_ObjectInstances.ContainsKey(boKey) || _client == null) return false;
            _ObjectInstances.TryAdd(boKey, bo);
            return true;
        }

        public bool UpdateRegisterBasicObject(BasicObject bo, string newKey)
        {
            string boKey = bo.GetKey();
            // If the BO does not exist or there is no client, we cannot update it.
            if (!_ObjectInstances.ContainsKey(boKey) || _client == null) return false;

            // Remove old key, add new key
            BasicObject removeBO;
            // The object is then found only under newKey; a lookup by the old key misses the
            // registry and, if it parses, gets a fresh unregistered instance.
            _ObjectInstances.TryRemove(boKey, out removeBO);
            _ObjectInstances.TryAdd(newKey, bo);
            return true;
        }

        public bool HasBasicObject(int classId, int objectId)
        {
            return HasBasicObject(GetKey(classId, objectId));
        }

        public bool HasBasicObject(string key)
        {
            BasicObject bo;
            return _ObjectInstances.TryGetValue(key, out bo);
        }

        public BasicObject GetBasicObject(object obj)
        {
            // Only a Dictionary<string, dynamic> carrying both CLASS_ID and OBJECT_ID is resolved,
            // and any other input returns null. Values go through ToString and int.Parse, which
            // throws on non-numeric text.
            if (obj is Dictionary<string, dynamic>)
            {
                Dictionary<string, dynamic> objDict = (Dictionary<string, dynamic>)obj;
                if (objDict.ContainsKey("CLASS_ID") && objDict.ContainsKey("OBJECT_ID"))
                {
                    int classId = int.Parse(objDict["CLASS_ID"].ToString() ?? "-1");
                    int objectId = int.Parse(objDict["OBJECT_ID"].ToString() ?? "-1");
                    return GetBasicObject(classId, objectId);
                }
            }
            return null;
        }

        public BasicObject GetBasicObject(int classId, int objectId)
        {
            if (_client == null) return null;

            string boKey = GetKey(classId, objectId);
            BasicObject bo;
            // Returns the registered instance if present; otherwise builds a new one that this
            // method does not register.
            if (_ObjectInstances.TryGetValue(boKey, out bo)) return bo;

            // Create new instance. The object does not exist yet client side.
            bo = new BasicObject(this, classId, objectId, _client);
            return bo;
        }

        public BasicObject CreateBasicObject(int classId)
        {
            if (_client == null) return null;

            // Keys the new object with a random GUID string instead of a class/object pair.
            string boKey = Guid.NewGuid().ToString();
            return CreateBasicObject(classId, boKey);
        }

        public BasicObject CreateBasicObject(int classId, string key)
        {
            if (_client == null) return null;

            BasicObject bo;
            // An already registered key returns that instance and ignores classId.
            if (_ObjectInstances.TryGetValue(key, out bo)) return bo;

            // Create new instance. The object does not exist yet client side.
            bo = new BasicObject(this, classId, key, _client);
            return bo;
        }

        public BasicObject GetBasicObject(string key)
        {
            if (_client == null) return null;

            BasicObject bo;
            if (_ObjectInstances.TryGetValue(key, out bo)) return bo;
            // Not exist: create new instance.
            int classId, objectId;
            // Unregistered keys are built only when they parse as "classId,objectId"; an
            // unregistered GUID key returns null.
            if (UnwrapKey(key, out classId, out objectId))
            {
                bo = new BasicObject(this, classId, objectId, _client);
                return bo;
            }
            return null;
        }

        /// <summary>
        /// Server side notification that a BO object changed
        /// </summary>
        private async Task<string> ObjectChanged(string sender, string data)
        {
            var serializerOptions = new JsonSerializerOptions
            {
                WriteIndented = true,
                Converters = { new TypeConverter() }
            };

            ObjectChangedMessage? message = null;
            // Any deserialization error is logged at debug level and swallowed, leaving message
            // null so nothing is dispatched.
            try
            {
                message = JsonSerializer.Deserialize<ObjectChangedMessage>(data, serializerOptions);
            }
            catch (Exception e)
            {
                Log4NetLogger.Debug(typeof(BasicObjectManager), "ObjectChanged failed", e);
            }

            if (message != null && !string.IsNullOrEmpty(message.ObjectKey))
            {
                // Only handle if we have this object instance
                if (HasBasicObject(message.ObjectKey))
                {
                    // The key is registered, so this returns the registered instance rather than
                    // building a new one.
                    var bo = GetBasicObject(message.ObjectKey);
                    if (bo != null)
                    {
                        await bo.OnObjectChangedAsync(message);
                    }
                }
            }
            // The reply is an empty string whether or not the message was handled.
            return string.Empty;
        }
    }
}
