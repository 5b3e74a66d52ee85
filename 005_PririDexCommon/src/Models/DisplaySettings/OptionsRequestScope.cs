/*
 * Prepares OptionModel instances sent to and received from settings requests. Models are
 * deep-copied through a JSON round trip that uses OptionModelKeys.SerializerOptions. Request-only
 * fields (CompanyLevel, ChangedKeys, ReplacePersonalKeys) and response fields
 * (CanEditCompanySettings, CompanyOnly, Succeeded) are cleared in place before a request goes out
 * or after a reply comes in. The Create methods build personal, company-load and company-save
 * requests from current values, and AcceptReply, ApplyCapabilityFlags and CopyInto bring a reply
 * back into local state.
 */
using System.Reflection;
using System.Text.Json;

namespace PririDex.Common.Models.DisplaySettings;

/// <summary>
/// Attached-request cloning, request-level lifecycle, and capability-field policy helpers.
/// </summary>
public static class OptionsRequestScope
{
    public static OptionModel Clone(OptionModel options)
    {
        ArgumentNullException.ThrowIfNull(options);

        var json = JsonSerializer.Serialize(options, OptionModelKeys.SerializerOptions);
        var clone = JsonSerializer.Deserialize<OptionModel>(json, OptionModelKeys.SerializerOptions);

        // Only what survives serialization is copied; a null deserialization result falls back to
        // a new default model.
        return clone ?? new OptionModel();
    }
    
    public static OptionModel CreatePersonalRequest(OptionModel? current)
    {
        // Unlike the company load request, no current options means no personal request.
        if (current is null) return null;

        var request = Clone(current);
        ClearRequestOnlyFields(request);
        ClearResponseFields(request);
        request.CompanyLevel = false;

        return request;
    }

    public static OptionModel CreateCompanyLoadRequest(OptionModel? current)
    {
        var request = current is null ? new OptionModel() : Clone(current);
        ClearRequestOnlyFields(request);
        ClearResponseFields(request);
        request.CompanyLevel = true;

        return request;
    }

    public static OptionModel CreateCompanySaveRequest(
        OptionModel values,
        IReadOnlyList<string> changedKeys,
        IReadOnlyList<string> replacePersonalKeys,
        bool reset)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(changedKeys);
        ArgumentNullException.ThrowIfNull(replacePersonalKeys);

        // Any unknown key, even one from replacePersonalKeys, is reported against changedKeys.
        foreach (var key in changedKeys.Concat(replacePersonalKeys))
        {
            if (!OptionModelKeys.IsMappedKey(key))
            {
                throw new ArgumentException($"'{key}' is not a mapped option key.", nameof(changedKeys));
            }
        }

        // Each key to replace must also be a changed key: changed ['a'] with replace ['b'] throws,
        // while changed ['a','b'] with replace ['b'] passes.
        foreach (var key in replacePersonalKeys)
        {
            if (!changedKeys.Contains(key, StringComparer.Ordinal))
            {
                throw new ArgumentException($"'{key}' is not part of the changed keys.", nameof(replacePersonalKeys));
            }
        }

        var request = Clone(values);
        // Request-only fields are not cleared here, because the next lines overwrite all three of
        // them.
        ClearResponseFields(request);
        request.CompanyLevel = true;
        request.ChangedKeys = changedKeys.ToList();
        request.ReplacePersonalKeys = replacePersonalKeys.ToList();
        // SetDefaults is sent as true or left null, never as false.
        request.SetDefaults = reset ? true : null;

        return request;
    }

    public static void ClearRequestOnlyFields(OptionModel? options)
    {
        if (options is null) return;

        options.CompanyLevel = null;
        options.ChangedKeys = null;
        options.ReplacePersonalKeys = null;
    }

    public static void ClearResponseFields(OptionModel? options)
    {
        if (options is null) return;

        options.CanEditCompanySettings = null;
        options.CompanyOnly = null;
        options.Succeeded = null;
    }

    public static void ApplyCapabilityFlags(OptionModel target, OptionModel? reply)
    {
        ArgumentNullException.ThrowIfNull(target);

        // A null reply clears both flags.
        target.CanEditCompanySettings = reply?.CanEditCompanySettings;
        target.CompanyOnly = reply?.CompanyOnly;
    }

    public static bool IsCompanyReply(OptionModel? reply)
        => reply?.CanEditCompanySettings == true || reply?.CompanyOnly == true;

    public static void CopyInto(OptionModel source, OptionModel target)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);

        // Shallow copy: reference-typed values end up shared between source and target, and
        // DebugMode and ShowProfileCard keep the target's own values.
        foreach (var property in typeof(OptionModel).GetProperties())
        {
            if (!property.CanRead || !property.CanWrite || property.GetIndexParameters().Length != 0 ||
                property.Name is nameof(OptionModel.DebugMode) or nameof(OptionModel.ShowProfileCard))
            {
                continue;
            }

            property.SetValue(target, property.GetValue(source));
        }
    }

    /// <summary>
    /// Mutates and returns the same instance; null passes through as null.
    /// </summary>
    public static OptionModel SanitizeFallback(OptionModel options)
    {
        ClearRequestOnlyFields(options);
        ClearResponseFields(options);

        return options;
    }

    /// <summary>
    /// The model is cloned first, so the caller's model keeps its request and response fields.
    /// </summary>
    public static OptionModel CreateStorageCopy(OptionModel options)
        => SanitizeFallback(Clone(options));

    public static OptionModel AcceptReply(OptionModel? reply)
    {
        // A reply whose Succeeded is null counts as accepted; only an explicit false rejects it.
        if (reply is null || reply.Succeeded == false)
        {
            return null;
        }

        // The capability flags are kept on the accepted reply.
        ClearRequestOnlyFields(reply);

        reply.Succeeded = null;

        return reply;
    }
}
