/*
 * Holds settings in four dictionaries: user, view-settings user, admin user and system. Each
 * dictionary is keyed by application, section and key joined with " - ". A lookup that includes
 * user settings searches user, view-settings, admin and then system, and returns the first match.
 * Otherwise it reads system settings only. The AddSetting overloads never replace an existing key,
 * while UpsertSetting overwrites the value of a user or system setting in place. GetSettingsHash
 * gives one hash over all four layers that does not depend on insertion order.
 */
using System.Text;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;

namespace PririDex.Common.Objects.Seltavan;

public class DatabaseParameter
{

    public Dictionary<string, SettingsParameter> SystemParameter { get; set; } = new();
    public Dictionary<string, SettingsParameter> UserParameter { get; set; } = new();
    public Dictionary<string, SettingsParameter> ViewSettingsUserParameter { get; set; } = new();
    public Dictionary<string, SettingsParameter> AdminUserParameter { get; set; } = new();

    /// <summary>
    /// Defaults to the local time at which the object is created.
    /// </summary>
    public DateTime LastAccess { get; set; } = DateTime.Now;

    /// <summary>When the server last read these settings rows (its LastAccess, sent with them).</summary>
    public DateTime? GetSettingsResponseTime() => LastAccess;

    /// <summary>
    /// A stored value whose upper-case form equals this marker counts as unset in
    /// GetParameterValue.
    /// </summary>
    public const string EmptyValue = "(LEER)";


    /// <summary>
    /// Uses the IXVONIXClient application.
    /// </summary>
    public static string GetParameterValue(IAccountManagement state, string section, string key, string defaultValue)
    {
        return GetParameterValue(state, "IXVONIXClient", section, key, defaultValue);
    }

    /// <summary>
    /// Returns the default when the account has no parameters, when the setting is missing, or when
    /// its value is empty or the empty marker; for example, "(leer)" yields defaultValue. The
    /// lookup includes the user layers.
    /// </summary>
    public static string GetParameterValue(IAccountManagement state, string application, string section, string key, string defaultValue)
    {
        string ret = defaultValue;

        var databaseParameter = state.GetDatabaseParameter();
        if (databaseParameter != null)
        {
            var parameter = databaseParameter.GetSetting(application, section, key);
            if (parameter != null)
            {
                if (!string.IsNullOrEmpty(parameter.Value))
                    if (parameter.Value.ToUpper() != DatabaseParameter.EmptyValue)
                        ret = parameter.Value;
            }
        }

        return ret;
    }

    public void AddSetting(SettingsParameter setting)
    {
        // A false flag goes to system settings; true or null goes to user settings. TryAdd keeps
        // the first setting stored under a key.
        if (setting.IsUserParameter == false)
            SystemParameter.TryAdd(setting.GetKey(), setting);
        else
            UserParameter.TryAdd(setting.GetKey(), setting);
    }

    public void AddSetting(SettingsParameter setting, ParameterLayer layer)
    {
        // Any layer value outside the four listed ones throws before anything is added.
        var parameter = layer switch
        {
            ParameterLayer.User => UserParameter,
            ParameterLayer.ViewSettingsUser => ViewSettingsUserParameter,
            ParameterLayer.AdminUser => AdminUserParameter,
            ParameterLayer.System => SystemParameter,
            _ => throw new ArgumentOutOfRangeException(nameof(layer), layer, null)
        };
        
        parameter.TryAdd(setting.GetKey(), setting);
    }

    public SettingsParameter? UpsertSetting(string application, string section, string key, string value, bool userParameter)
    {
        // userParameter => UserParameter
        // else         => SystemParameter

        var dict = userParameter ? UserParameter : SystemParameter;

        string settingKey = SettingsParameter.GetKey(application, section, key);

        // The update changes the existing instance, so every holder of that object sees the new
        // value.
        if (dict.TryGetValue(settingKey, out var existing))
        {
            // update
            existing.Value = value;
            return existing;
        }

        // insert
        var newSetting = new SettingsParameter
        {
            Application = application,
            Section = section,
            Key = key,
            Value = value,
            IsUserParameter = userParameter,
        };

        // Add cannot collide here, because the key was just found to be absent.
        dict.Add(settingKey, newSetting);
        return newSetting;
    }

    public string GetSettingsHash()
    {
        // Each entry is tagged with a layer letter, so the same setting in two layers counts
        // separately.
        var items = new List<string>();
        foreach (var setting in UserParameter.Values)
            items.Add($"U|{setting}");

        foreach (var setting in ViewSettingsUserParameter.Values)
            items.Add($"V|{setting}");
        
        foreach (var setting in AdminUserParameter.Values)
            items.Add($"A|{setting}");

        
        foreach (var setting in SystemParameter.Values)
            items.Add($"S|{setting}");
        
        // Sorting makes the hash independent of dictionary order. For example, one user setting
        // App/Sec/K with value 1 hashes ",U|App - Sec - K - 1,".
        items.Sort();

        StringBuilder sb = new StringBuilder();
        foreach (var item in items)
            sb.Append(item + ",");

        return HelpFunctions.GetHashString("," + sb);
    }

    /// <summary>
    /// A missing setting or a null value gives an empty string.
    /// </summary>
    public string GetSettingsValue(string application, string section, string key, bool userParam = true)
    {
        string retVal = string.Empty;
        var setting = GetSetting(application, section, key, userParam);

        if (setting != null)
            retVal = setting.Value ?? "";

        return retVal;
    }

    public SettingsParameter? GetSetting(string application, string section, string key, bool userParam = true)
    {
        var searchKey = SettingsParameter.GetKey(application, section, key);

        // The user layers are checked first, so they override system settings with the same key.
        if (userParam)
        {
            if (UserParameter.ContainsKey(searchKey))
                return UserParameter[searchKey];

            if (ViewSettingsUserParameter.ContainsKey(searchKey))
                return ViewSettingsUserParameter[searchKey];

            if (AdminUserParameter.ContainsKey(searchKey))
                return AdminUserParameter[searchKey];
        }

        if (SystemParameter.ContainsKey(searchKey))
            return SystemParameter[searchKey];
        
        return null;
    }

    public static void GetDatabaseParameter(ISyncLocalStorageService localStorage, string token)
    {
    }
}
