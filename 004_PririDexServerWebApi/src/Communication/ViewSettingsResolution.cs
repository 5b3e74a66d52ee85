/*
 * Immutable holders for view-settings data: lookup keys, stored XML records with and without
 * object identity, and the parameters of a resolution request. Each constructor copies its
 * arguments straight into get-only properties, so an instance never changes after it is built.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
using PririDex.Common.Database;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Services.ViewCache;
using System.Data.Common;
using System.Text.Json;
using Telerik.DataSource;

namespace PririDex.Server.WebApi.Communication;

/// <summary>
/// Pairs a class name with a storage key, the two values that identify one stored view-settings
/// entry.
/// </summary>
internal sealed class ViewSettingsSourceLookup
{
    internal ViewSettingsSourceLookup(string className, string storageKey)
    {
        ClassName = className;
        StorageKey = storageKey;
    }

    internal string ClassName { get; }
    internal string StorageKey { get; }
}

/// <summary>
/// Full stored record: besides the lookup pair it carries the owner, a numeric object id and the
/// raw XML bytes.
/// </summary>
internal sealed class ViewSettingsXmlSourceRecord
{
    internal ViewSettingsXmlSourceRecord(string className, string storageKey, string owner, long objectId, byte[] xml)
    {
        ClassName = className;
        StorageKey = storageKey;
        Owner = owner;
        ObjectId = objectId;
        Xml = xml;
    }

    internal string ClassName { get; }
    internal string StorageKey { get; }
    internal string Owner { get; }
    internal long ObjectId { get; }
    /// <summary>
    /// Holds the array reference passed to the constructor, so a caller that changes that array
    /// afterwards also changes what this record exposes.
    /// </summary>
    internal byte[] Xml { get; }
}

/// <summary>
/// Reduced record with only owner and XML bytes, without class name, storage key or object id.
/// </summary>
internal sealed class ViewSettingsLegacySourceRecord
{
    internal ViewSettingsLegacySourceRecord(string owner, byte[] xml)
    {
        Owner = owner;
        Xml = xml;
    }

    internal string Owner { get; }
    internal byte[] Xml { get; }
}

/// <summary>
/// LookupViewName and ResponseViewName are kept separately, so the name used for the lookup can
/// differ from the name reported back.
/// </summary>
internal sealed class ViewSettingsResolutionRequest
{
    internal ViewSettingsResolutionRequest(
        string lookupViewName,
        string responseViewName,
        int classId,
        bool mobile,
        bool linkSettings,
        bool requireGridColumns,
        string currentUserName,
        string? viewSettingsUserName,
        string? adminUserName)
    {
        LookupViewName = lookupViewName;
        ResponseViewName = responseViewName;
        ClassId = classId;
        Mobile = mobile;
        LinkSettings = linkSettings;
        RequireGridColumns = requireGridColumns;
        CurrentUserName = currentUserName;
        ViewSettingsUserName = viewSettingsUserName;
        AdminUserName = adminUserName;
    }

    internal string LookupViewName { get; }
    internal string ResponseViewName { get; }
    internal int ClassId { get; }
    internal bool Mobile { get; }
    internal bool LinkSettings { get; }
    internal bool RequireGridColumns { get; }
    internal string CurrentUserName { get; }
    /// <summary>
    /// Unlike CurrentUserName, both of these user names may be null.
    /// </summary>
    internal string? ViewSettingsUserName { get; }
    internal string? AdminUserName { get; }
}
