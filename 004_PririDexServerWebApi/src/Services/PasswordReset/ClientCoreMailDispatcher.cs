using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

using PririDex.Server.WebApi.Communication;

namespace PririDex.Server.WebApi.Services.PasswordReset;

/// <summary>
/// The only production mail dispatcher: builds the password-reset <c>SendMail</c> command, hands it
/// to <see cref="DatabaseCom.ClientCoreXML"/> on a worker thread (the DLL blocks on a file poll),
/// and reads the outcome from <c>&lt;Status&gt;OK|NOT OK&lt;/Status&gt;</c> inside
/// <c>&lt;Message&gt;</c> — the only failure signal ClientCore gives.
/// </summary>
public sealed class ClientCoreMailDispatcher : IPasswordResetMailDispatcher
{
    /// <summary>
    /// Same credentials the repository's XML-file viewer uses.
    /// They ride on the DLL's command line: another local process of the same account can read
    /// them for the seconds the call takes. Deployment accounts should not be shared with
    /// untrusted processes.
    /// </summary>
    internal static readonly string HelperArguments =
        DatabaseCom.CreateLegacyAuthenticationArguments("IXVONIX", string.Empty, true);

    internal const string AllowedRecipientsKey = "SeltavanConfiguration:PasswordReset:AllowedRecipients";

    /// <summary>
    /// Only files named like the DLL names its own files (GUID, optionally <c>_Result</c>). The
    /// directory is shared across API instances, so this identifies our files by name
    /// alone; one still being watched is segregated by time in
    /// <see cref="SweepStaleSpoolFiles"/>.
    /// </summary>
    private static readonly Regex SpoolFileName = new(
        @"^[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}(_Result)?\.xml$",
        RegexOptions.CultureInvariant);

    private readonly IClientCoreXmlGateway _gateway;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
    private readonly PasswordResetMailOptions _options;
    private readonly Microsoft.Extensions.Logging.ILogger<ClientCoreMailDispatcher> _logger;

    public ClientCoreMailDispatcher(
        IClientCoreXmlGateway gateway,
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        PasswordResetMailOptions options,
        Microsoft.Extensions.Logging.ILogger<ClientCoreMailDispatcher> logger)
    {
        _gateway = gateway;
        _configuration = configuration;
        _options = options;
        _logger = logger;
    }

    public async Task<bool> SendAsync(RenderedMail mail, string recipient, Guid requestId, int timeoutSeconds)
    {
        // A refused recipient has already been logged in IsRecipientAllowed, so it returns here
        // without a second log entry.
        if (!IsRecipientAllowed(recipient, requestId))
        {
            return false;
        }

        var xml = BuildCommand(mail, recipient);

        // The DLL blocks the caller for up to timeoutSeconds + 2: never on the
        // ASP.NET worker that accepted the reset request — the queue's thread does the waiting.
        var (sent, outcome) = ParseResult(await Task.Run(() =>
            _gateway.Execute(xml, HelperArguments, timeoutSeconds)));

        if (sent)
        {
            _logger.LogInformation("Password reset request {RequestId}: mail sent.", requestId);
        }
        else
        {
            _logger.LogError("Password reset request {RequestId}: mail not sent ({Message}).", requestId, outcome);
        }
        return sent;
    }

    internal static string BuildCommand(RenderedMail mail, string recipient)
    {
        var command = new XElement(
            "SendMail",
            new XElement("To", recipient),
            new XElement("Subject", mail.Subject),
            new XElement("Html", new XCData(mail.Html)),
            mail.LogoCid is null ? null : new XElement("LogoCid", mail.LogoCid));

        return command.ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// ClientCore wraps every failure in the same <c>SendMailResult</c>, including errors building
    /// the answer itself: an unreadable answer is treated as "not sent".
    /// </summary>
    internal static (bool Sent, string Message) ParseResult(string? result)
    {
        // A null, empty or whitespace answer is a failure, never an implicit success.
        if (string.IsNullOrWhiteSpace(result))
        {
            return (false, "no result from ClientCore");
        }

        try
        {
            // XDocument.Parse throws XmlException on malformed text, which the catch below maps to
            // "not sent" rather than letting it escape to the queue.
            var root = XDocument.Parse(result).Root;
            if (root?.Name.LocalName != "SendMailResult")
            {
                return (false, "unexpected result root " + root?.Name.LocalName);
            }

            var status = root.Element("Status")?.Value ?? string.Empty;
            var message = root.Element("Message")?.Value ?? string.Empty;
            // Only an exact, case-sensitive "OK" counts as sent; "NOT OK", an empty or a missing
            // Status all mean failure, and the status is kept in the logged text.
            return (status == "OK", (status + " " + message).Trim());
        }
        catch (XmlException)
        {
            return (false, "unreadable result from ClientCore");
        }
    }

    private bool IsRecipientAllowed(string recipient, Guid requestId)
    {
        // Outside dev mode every recipient passes; the allow-list only narrows delivery while
        // developing.
        if (!_options.IsDevMode)
        {
            return true;
        }

        // A missing key, an empty section and an empty array all end up here as length zero, which
        // refuses every recipient instead of allowing them all.
        var allowed = _configuration.GetSection(AllowedRecipientsKey).Get<string[]>() ?? Array.Empty<string>();
        if (allowed.Length == 0)
        {
            _logger.LogError(
                "Password reset request {RequestId}: devmode refuses to send because {Key} is not set.",
                requestId, AllowedRecipientsKey);
            return false;
        }

        if (!allowed.Any(address => string.Equals(address.Trim(), recipient.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            _logger.LogError(
                "Password reset request {RequestId}: devmode refuses a recipient outside {Key}.",
                requestId, AllowedRecipientsKey);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Spool files a crashed previous run may have abandoned. Only our own names and only files
    /// untouched for over an hour: the same directory serves every API instance, and the
    /// age threshold is the simplest instance-safe criterion.
    /// </summary>
    internal static int SweepStaleSpoolFiles(string appPath, DateTime nowUtc)
    {
        // A blank or vanished spool path is treated as nothing to sweep, not as an error.
        if (string.IsNullOrWhiteSpace(appPath) || !Directory.Exists(appPath))
        {
            return 0;
        }

        var removed = 0;
        foreach (var file in new DirectoryInfo(appPath).EnumerateFiles("*.xml", SearchOption.TopDirectoryOnly))
        {
            // A file written within the last hour may still be watched by a live call from any
            // instance, so only older files go, and never one whose name the DLL would not
            // produce.
            if (!SpoolFileName.IsMatch(file.Name) || nowUtc - file.LastWriteTimeUtc <= TimeSpan.FromHours(1))
            {
                continue;
            }

            try
            {
                file.Delete();
                removed++;
            }
            catch (IOException)
            {
                // Someone else may have it open or deleted it in the meantime: never fatal.
            }
            catch (UnauthorizedAccessException)
            {
                // Directory access is granted, but a single spool file could still be locked or
                // readonly: never fatal either.
            }
        }

        return removed;
    }
}
