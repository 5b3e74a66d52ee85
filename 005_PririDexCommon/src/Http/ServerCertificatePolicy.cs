/*
 * Returns a callback that accepts every server certificate when the configuration key parses as
 * true. Otherwise it returns null, leaving default validation in place. A missing key, null
 * configuration or unparsable text counts as off. A warning is logged the first time the bypass is
 * handed out.
 */
using System.Net.Security;
using System.Threading;
using Microsoft.Extensions.Configuration;
using PririDex.Common.Logging;

namespace PririDex.Common.Http;

/// <summary>Opt-in transport-certificate validation bypass.</summary>
public static class ServerCertificatePolicy
{
    public const string SettingKey = "AllowUntrustedServerCertificates";

    private static readonly RemoteCertificateValidationCallback AcceptAll =
        static (_, _, _, _) => true;

    private static int _warningWritten;

    public static RemoteCertificateValidationCallback? GetCallback(IConfiguration? configuration)
    {
        if (!bool.TryParse(configuration?[SettingKey], out bool enabled) || !enabled)
        {
            return null;
        }
        // Exchange lets only the first enabling call across all threads write the warning;
        // ResetWarning clears the flag again.
        if (Interlocked.Exchange(ref _warningWritten, 1) == 0)
        {
            Log4NetLogger.Warn(
                typeof(ServerCertificatePolicy),
                "Server certificate validation is disabled because " +
                    "'AllowUntrustedServerCertificates' is true. Connections accept " +
                    "untrusted, expired or mismatched certificates.");
        }
        return AcceptAll;
    }

    /// <summary>Tests only; production writes once per process.</summary>
    public static void ResetWarning()
        => Interlocked.Exchange(ref _warningWritten, 0);
}
