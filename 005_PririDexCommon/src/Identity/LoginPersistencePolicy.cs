using System;

namespace PririDex.Common.Identity;

/// <summary>The Seltavan SSO login webform accepts exactly these caller-side
/// <c>RememberLogin</c> tokens.</summary>
public sealed record LoginPersistencePolicy
{
    private LoginPersistencePolicy(bool rememberLogin) => RememberLogin = rememberLogin;

    /// <summary>What the shell means by "Remember me" for login persistence.</summary>
    public bool RememberLogin { get; }

    /// <summary>The exact <c>RememberLogin=</c> token, <c>1</c> or <c>0</c>.</summary>
    public string RememberLoginValue => RememberLogin ? "1" : "0";

    /// <summary>Prefilled cached credentials are used only when RememberLogin is on.</summary>
    public bool CanReuseCachedCredentials => RememberLogin;

    /// <summary>A cached GridToken is persisted only when RememberLogin is on.</summary>
    public bool PersistToken => RememberLogin;

    /// <summary>The cached Password is persisted only when RememberLogin is on.</summary>
    public bool PersistPassword => RememberLogin;

    /// <summary>UserName is retained in both branches.</summary>
    public bool RetainLastUser => true;

    /// <summary>Clearing remains necessary for tokens cached without Remember me.</summary>
    public bool ClearToken => !RememberLogin;

    /// <summary>Clearing remains necessary for passwords cached without Remember me.</summary>
    public bool ClearPassword => !RememberLogin;

    /// <summary>Only the no-Remember tombstone is cleared after successful login.</summary>
    public bool ClearLoggedOutTombstone => !RememberLogin;

    public static LoginPersistencePolicy From(bool rememberLogin) => new(rememberLogin);
}

/// <summary>Community-visible meaning of the SSO login RememberLogin default.</summary>
public static class RememberLoginDefaults
{
    public const int DefaultOn = 1;
    public const int DefaultOff = 2;
    public const int AlwaysWithLogoutPrompt = 3;

    public static int? Parse(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        string value = raw.Trim();
        if (string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)) return DefaultOn;
        if (string.Equals(value, "false", StringComparison.OrdinalIgnoreCase)) return DefaultOff;
        bool parsed = int.TryParse(
            value,
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture,
            out int mode);
        return parsed && mode is >= DefaultOn and <= AlwaysWithLogoutPrompt ? mode : null;
    }

    public static bool ShowCheckbox(int? mode)
        => mode is DefaultOn or DefaultOff;

    public static bool PromptLogoutOnClose(int? mode)
        => mode == AlwaysWithLogoutPrompt;

    /// <summary>Mode-1 restoration uses presence semantics: only an explicit
    /// <c>0</c> changes it. Mode 2 always defaults off. Modes 3 and invalid
    /// values keep the checkbox out of the layout entirely.</summary>
    public static RememberLoginPageState ResolveLoginPageState(int? mode, string? storedPreference)
    {
        if (ShowCheckbox(mode))
        {
            bool rememberLogin = storedPreference switch
            {
                "1" => true,
                "0" => false,
                _ => mode == DefaultOn,
            };
            return new RememberLoginPageState(true, rememberLogin);
        }

        return new RememberLoginPageState(false, true);
    }
}

public sealed record RememberLoginPageState(bool CheckboxVisible, bool RememberLogin);
