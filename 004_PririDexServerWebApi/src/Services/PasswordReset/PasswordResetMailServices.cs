using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace PririDex.Server.WebApi.Services.PasswordReset;

/// <summary>
/// The single source of truth for the mail-server credentials the reset mail uses — ClientCore
/// reads the SAME parameters. The registry path and every key name live here.
/// <para>
/// <c>ClientCoreDatabaseInfo</c> is deliberately NOT part of this rule: <see cref="IUserStore"/>
/// reads it and every page yells when it is wrong, and this rule decides gate 4 by the ABSENCE of
/// problems — a stricter burden for reset mails than for any other database-backed feature.
/// </para>
/// </summary>
public static class MailserverConfigurationRule
{
    public const string Application = "IXVONIXClient";

    public const string Section = "Mailserver";

    /// <summary>
    /// The keys ClientCore actually uses at IXVONIXClient/Mailserver — it only reads them, never
    /// writes. They are read, never written into our own configuration: a shared machine holds
    /// mail providers with more keys, and writing them would hijack other applications' mail.
    /// </summary>
    public static readonly IReadOnlyList<string> Keys =
    [
        "ClientType", "Serveradress", "Username", "Password",
        "AppId", "TenantId", "ClientSecret"
    ];

    /// <summary>
    /// Which keys are missing for the provider in question. <c>ClientType</c> selects the mode,
    /// exactly as ClientCore's own Send studies it: Graph needs the account and its three OAuth
    /// keys and never looks at the SMTP ones; SMTP needs the server, the account and a secret —
    /// the password, unless all three OAuth keys are present.
    /// </summary>
    public static IReadOnlyList<string> GetMissingKeys(IReadOnlyDictionary<string, string> values)
    {
        ArgumentNullException.ThrowIfNull(values);

        var oauth = new[] { "AppId", "TenantId", "ClientSecret" };
        // The ClientType match is trimmed and case-insensitive; any other value, or none at all,
        // falls through to the SMTP rules.
        if (string.Equals(Get(values, "ClientType")?.Trim(), "Graph", StringComparison.OrdinalIgnoreCase))
        {
            // In Graph mode the SMTP server and password are never checked, so a blank
            // Serveradress does not disable the feature.
            return Missing(values, ["Username", ..oauth]);
        }

        var missing = Missing(values, ["Serveradress", "Username"]);
        // The password is only demanded when at least one OAuth key is missing; with AppId,
        // TenantId and ClientSecret all set, SMTP passes without it.
        if (IsEmpty(Get(values, "Password")) && Missing(values, oauth).Count > 0)
        {
            missing.Add("Password");
        }

        return missing;
    }

    private static List<string> Missing(IReadOnlyDictionary<string, string> values, string[] required) =>
        required.Where(key => IsEmpty(Get(values, key))).ToList();

    private static string? Get(IReadOnlyDictionary<string, string> values, string key) =>
        values.TryGetValue(key, out var value) ? value : null;

    /// <summary>
    /// "(LEER)" counts as unset just like a blank value, case-insensitively and after trimming, so
    /// a placeholder stored as the value does not pass as configured.
    /// </summary>
    private static bool IsEmpty(string? value) =>
        string.IsNullOrWhiteSpace(value) || string.Equals(value.Trim(), "(LEER)", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Registered even without mail configuration: what the feature toggles is this object, never the
/// registration — so every registration boundary stays testable and the check below is the single rule.
/// </summary>
public sealed class PasswordResetAvailability
{
    private readonly object _sync = new();
    private bool _isAvailable;
    /// <summary>
    /// The reason starts non-null, so anyone reading it before StartAsync runs sees unavailable
    /// with an explanation, not a silent false.
    /// </summary>
    private string? _reason = "Password reset availability has not been checked yet.";

    public bool IsAvailable
    {
        get
        {
            lock (_sync) { return _isAvailable; }
        }
    }

    public string? Reason
    {
        get
        {
            lock (_sync) { return _reason; }
        }
    }

    internal void MarkAvailable()
    {
        // The flag and the reason change under one lock, so a reader never sees available paired
        // with a stale reason.
        lock (_sync)
        {
            _isAvailable = true;
            _reason = null;
        }
    }

    internal void MarkUnavailable(string reason)
    {
        lock (_sync)
        {
            _isAvailable = false;
            _reason = reason;
        }
    }
}

/// <summary>
/// The per-startup check of the mail server configuration (gate 4). <see cref="PasswordResetOptions"/>
/// answers the other gates from read-only facts.
/// </summary>
public sealed class PasswordResetAvailabilityInitializer : IHostedService
{
    private readonly Func<string, string?> _readParameter;
    private readonly PasswordResetAvailability _availability;
    private readonly ILogger<PasswordResetAvailabilityInitializer> _logger;

    public PasswordResetAvailabilityInitializer(
        IConfiguration configuration,
        PasswordResetAvailability availability,
        ILogger<PasswordResetAvailabilityInitializer> logger)
        : this(key => HelpFunctions.GetParameterValue(configuration, MailserverConfigurationRule.Application, MailserverConfigurationRule.Section, key), availability, logger)
    {
    }

    internal PasswordResetAvailabilityInitializer(
        Func<string, string?> readParameter,
        PasswordResetAvailability availability,
        ILogger<PasswordResetAvailabilityInitializer> logger)
    {
        _readParameter = readParameter;
        _availability = availability;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Every key is read, even ones the chosen mode ignores; a reader that returns null
            // just lands as a missing value.
            var missing = MailserverConfigurationRule.GetMissingKeys(
                MailserverConfigurationRule.Keys.ToDictionary(key => key, _readParameter));

            if (missing.Count == 0)
            {
                _availability.MarkAvailable();
                _logger.LogInformation($"Password reset by mail is enabled: {MailserverConfigurationRule.Application}/{MailserverConfigurationRule.Section} is configured.");
            }
            else
            {
                var problem = $"{MailserverConfigurationRule.Application}/{MailserverConfigurationRule.Section} is missing {string.Join(", ", missing)}";
                _availability.MarkUnavailable(problem);
                _logger.LogWarning("Password reset by mail is disabled: {Reason}", problem);
            }
        }
        catch (Exception exception)
        {
            _availability.MarkUnavailable($"{MailserverConfigurationRule.Application}/{MailserverConfigurationRule.Section} could not be read.");
            _logger.LogError(exception, $"Password reset by mail is disabled: {MailserverConfigurationRule.Application}/{MailserverConfigurationRule.Section} could not be read.");
        }

        // The check is synchronous, so StartAsync finishes before the host reports itself started.
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
