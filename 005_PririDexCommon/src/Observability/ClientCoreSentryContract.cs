using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PririDex.Common.Observability
{
    /// <summary>
    /// Contract constants and helpers for handing Sentry settings to the ClientCore subprocess.
    /// <see cref="ClientCoreSentrySettings"/> is serialized to JSON and Base64-encoded into a single
    /// string carried in the <see cref="EnvironmentVariableName"/> environment variable; traces are
    /// tagged with <c>HashToken(token)</c> — <b>never</b> the raw token.
    /// </summary>
    public static class ClientCoreSentryContract
    {
        /// <summary>Reserved env-var name used to transport the JSON-serialized <see cref="ClientCoreSentrySettings"/>.</summary>
        public const string EnvironmentVariableName = "SELTAVAN_CLIENTCORE_SENTRY";

        /// <summary>Tag / attribute key for the SHA-256 hex of the bearer token.</summary>
        public const string TokenHashAttributeKey = "seltavan.token_hash";

        /// <summary>Companion attribute: the scheme + host + port portion of the call's Base Address.</summary>
        public const string BaseAddressAttributeKey = "seltavan.base_address";

        /// <summary>Attribute/tag that identifies which component emitted the error event.</summary>
        public const string ComponentAttributeKey = "seltavan.component";

        /// <summary>Value of <see cref="ComponentAttributeKey"/> emitted by the MAUI desktop shell.</summary>
        public const string MauiComponentValue = "maui";

        /// <summary>Value of <see cref="ComponentAttributeKey"/> emitted by the server.</summary>
        public const string ServerComponentValue = "server";

        /// <summary>Value of <see cref="ComponentAttributeKey"/> emitted by the out-of-process .NET ClientCore subprocess.</summary>
        public const string ClientCoreComponentValue = "clientcore";

        /// <summary>Attribute/tag carrying the ClientCore operating mode.</summary>
        public const string ClientCoreModeAttributeKey = "seltavan.clientcore.mode";

        /// <summary>Value of <see cref="ClientCoreModeAttributeKey"/> for an XML post-processing launch (<c>/XML &lt;file&gt;</c>).</summary>
        public const string XmlModeValue = "xml";

        /// <summary>Value of <see cref="ClientCoreModeAttributeKey"/> for the no-user standby launch (<c>/NOUSER</c>).</summary>
        public const string StandbyModeValue = "standby";

        /// <summary>Attribute/tag carrying the ClientCore version.</summary>
        public const string ClientCoreVersionAttributeKey = "seltavan.clientcore.version";

        /// <summary>Attribute/tag carrying the database a ClientCore launch targets.</summary>
        public const string DatabaseAttributeKey = "seltavan.db";

        /// <summary>
        /// Any of these switches marks a launch as user-facing even when /XML or /NOUSER is also
        /// present.
        /// </summary>
        private static readonly string[] ExcludedModeSwitches =
        {
            "/JOB",
            "/BACKJOB",
            "/ABO",
            "/WATCHDOG",
            "/MENU",
            "/INITDB",
            "/LIC",
            "/LICVER",
            "/LICCLEAR",
            "/LICPC",
            "/DWG2PDF",
            "/DDCLEANUP",
        };

        /// <summary>Serializes settings to UTF-8 JSON, then Base64 (wire format consumed by <see cref="TryDecode"/>).</summary>
        /// <param name="settings">Must not be <c>null</c>.</param>
        public static string Encode(ClientCoreSentrySettings settings)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            // The JSON property names are the C# property names, so renaming a settings property
            // breaks decoding in a ClientCore built from older code.
            var json = JsonSerializer.Serialize(settings);
            var bytes = Encoding.UTF8.GetBytes(json);
            return Convert.ToBase64String(bytes);
        }

        /// <summary>Attempts <see cref="Encode"/>’s wire format; returns false if invalid.</summary>
        public static bool TryDecode(string? value, out ClientCoreSentrySettings? settings)
        {
            settings = null;
            // Null and empty both mean "no settings", so an unset environment variable reads as
            // not configured.
            if (string.IsNullOrEmpty(value)) return false;
            try
            {
                var bytes = Convert.FromBase64String(value);
                var json = Encoding.UTF8.GetString(bytes);
                settings = JsonSerializer.Deserialize<ClientCoreSentrySettings>(json);
                // A JSON literal null deserializes to null and is treated as a failed decode.
                return settings != null;
            }
            catch (Exception)
            {
                settings = null;
                return false;
            }
        }

        /// <summary>
        /// A value counts as enabled only when it begins with <c>T</c>, case-insensitive.
        /// </summary>
        public static bool IsEnabled(string? useSentry)
        {
            // "True", "t" and "TRUE" count as enabled; "1", "yes" and whitespace-led values do
            // not.
            return !string.IsNullOrEmpty(useSentry)
                && useSentry.StartsWith("T", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Classifies a ClientCore launch as headless (<c>/XML &lt;file&gt;</c> or the <c>/NOUSER</c> standby)
        /// versus user-facing; any of the excluded mode switches makes the launch user-facing.
        /// </summary>
        public static bool IsHeadlessLaunch(string[]? args)
        {
            if (args is null || args.Length == 0) return false;

            var hasXml = false;
            var hasNoUser = false;
            var hasExcludedMode = false;

            for (var i = 0; i < args.Length; i++)
            {
                // Null arguments become empty, and case and padding are ignored, so " /xml "
                // matches.
                var arg = (args[i] ?? string.Empty).Trim().ToUpperInvariant();
                // /XML counts only when a following argument exists to act as the file; a trailing
                // "/XML" alone is ignored.
                if (arg == "/XML" && i + 1 < args.Length)
                {
                    hasXml = true;
                }
                else if (arg == "/NOUSER")
                {
                    hasNoUser = true;
                }
                // This check runs separately from the /XML and /NOUSER branch, so an excluded
                // switch is caught wherever it appears.
                if (Array.IndexOf(ExcludedModeSwitches, arg) >= 0)
                {
                    hasExcludedMode = true;
                }
            }

            // For example, ["/XML", "a.xml", "/JOB"] is user-facing, while ["/NOUSER"] is
            // headless.
            return (hasXml || hasNoUser) && !hasExcludedMode;
        }

        /// <summary>SHA-256 of an input string (UTF-8) as uppercase hex without dashes. Used for the token-hash tag.</summary>
        public static string HashToken(string input)
        {
            if (input == null) throw new ArgumentNullException(nameof(input));
            using var sha = SHA256.Create();
            // The same token always gives the same 64-character hex string, so events can be
            // correlated without exposing the token.
            var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(input));
            // BitConverter.ToString emits the "XX-XX-..." form; strip dashes for a clean hex hash.
            return BitConverter.ToString(hash).Replace("-", string.Empty);
        }

        /// <summary>
        /// Reduces a call Base Address to its scheme + host + port so the optional
        /// <c>seltavan.base_address</c> attribute never carries deep API paths or query strings.
        /// Returns <c>null</c> when the value cannot be interpreted as an absolute HTTP(S) URL.
        /// </summary>
        public static string? NormalizeBaseAddress(string? baseAddress)
        {
            if (string.IsNullOrWhiteSpace(baseAddress)) return null;
            if (!Uri.TryCreate(baseAddress, UriKind.Absolute, out var uri)) return null;
            // Non-web schemes such as file: or ftp: are rejected, so only HTTP(S) origins are ever
            // tagged.
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return null;
            return uri.IsDefaultPort
                ? string.Concat(uri.Scheme, "://", uri.Host)
                : string.Concat(uri.Scheme, "://", uri.Host, ":", uri.Port.ToString());
        }

        /// <summary>Placeholder substituted over any credential or mail/message content.</summary>
        private const string RedactedCredentialPlaceholder = "[redacted]";

        /// <summary>
        /// Case-insensitive property-name fragments that mark a JSON value as secret-bearing.
        /// A value whose property name contains one of these fragments is replaced with
        /// <see cref="RedactedCredentialPlaceholder"/>.
        /// </summary>
        private static readonly string[] SecretJsonPropertyNameFragments =
        {
            "password",
            "passwort",
            "kennwort",
            "pwd",
            "secret",
        };

        /// <summary>
        /// Property names that must match a payload property <b>exactly</b> (case-insensitive) to be
        /// treated as secret-bearing, so names like "Codepage" survive.
        /// </summary>
        private static readonly string[] SecretJsonPropertyNamesExact =
        {
            "token",
            "tokendata",
            "code",
        };

        /// <summary>
        /// <c>token=</c> / <c>tokenId=</c> query values; the capture keeps the prefix so the
        /// surrounding text remains reproducible.
        /// </summary>
        private static readonly Regex TokenQueryValuePattern = new(
            @"([?&](?:token|tokenId)=)[^&#\s""']*",
            RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Three-segment <c>header.payload.signature</c> value (JWT shape). The prefix <c>eyJ</c> is the
        /// base64url encoding of the JSON header opener <c>{"</c>; the 5-char lower bounds keep ordinary
        /// dotted text from matching.
        /// </summary>
        private static readonly Regex JwtLikePattern = new(
            @"eyJ[A-Za-z0-9_-]{5,}\.[A-Za-z0-9_-]{5,}\.[A-Za-z0-9_-]{5,}",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// XML element whose name contains "password". The backreference keeps the opening and
        /// closing names in sync.
        /// </summary>
        private static readonly Regex XmlPasswordElementPattern = new(
            @"<(\w*password\w*)(\s[^>]*)?>[^<]*</\1>",
            RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// XML <c>&lt;Token&gt;</c>/<c>&lt;TokenData&gt;</c> element. Attributes are reproduced verbatim.
        /// </summary>
        private static readonly Regex XmlTokenElementPattern = new(
            @"<(Token|TokenData)(\s[^>]*)?>[^<]*</\1>",
            RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// ClientCore <c>&lt;SendMail&gt;</c> block incl. mail body/recipients. Must run before
        /// <see cref="XmlHtmlElementPattern"/> so an embedded <c>&lt;Html&gt;</c> body cannot
        /// truncate the block and leak its remainder.
        /// </summary>
        private static readonly Regex XmlSendMailElementPattern = new(
            @"<(SendMail)(\s[^>]*)?>.*?</\1>",
            RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);

        /// <summary>
        /// ClientCore <c>&lt;Html&gt;</c> element (mail body). The <c>$</c> alternative also covers
        /// text truncated before the close tag.
        /// </summary>
        private static readonly Regex XmlHtmlElementPattern = new(
            @"<(Html)(\s[^>]*)?>.*?(</\1>|$)",
            RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);

        /// <summary>
        /// Generic JSON-ish <c>"name": "value"</c> pair. Replaced only for names classified by
        /// <see cref="IsCredentialJsonPropertyName"/>, so unrelated quoted string values pass untouched.
        /// </summary>
        private static readonly Regex JsonPropertyValuePattern = new(
            @"""(?<name>(?:[^""\\]|\\.)*)""\s*:\s*""(?:[^""\\]|\\.)*""",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Decides whether a property name marks its value as secret-bearing: any
        /// <see cref="SecretJsonPropertyNameFragments"/> containment wins, otherwise an exact
        /// <see cref="SecretJsonPropertyNamesExact"/> match.
        /// </summary>
        public static bool IsCredentialJsonPropertyName(string? name)
        {
            // Containment is checked first, so "UserPassword" is secret; exact names follow so
            // "Codepage" or "TokenType" are not.
            if (string.IsNullOrEmpty(name)) return false;

            foreach (var fragment in SecretJsonPropertyNameFragments)
            {
                if (name.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }

            foreach (var exact in SecretJsonPropertyNamesExact)
            {
                if (string.Equals(name, exact, StringComparison.OrdinalIgnoreCase)) return true;
            }

            return false;
        }

        /// <summary>
        /// Redacts credential material and captured mail content from arbitrary text. Covers:
        /// 1. token query values (<c>?token=</c>/<c>&amp;tokenId=</c>);
        /// 2. three-segment JWT-shaped values;
        /// 3. XML elements whose name contains "password", and <c>&lt;Token&gt;</c>/<c>&lt;TokenData&gt;</c>;
        /// 4. <c>&lt;SendMail&gt;</c> and <c>&lt;Html&gt;</c> elements, <c>&lt;SendMail&gt;</c> first;
        /// 5. JSON values whose property name is secret-bearing (<see cref="IsCredentialJsonPropertyName"/>).
        /// Only the value is replaced — surrounding JSON/XML stays intact.
        /// </summary>
        public static string? RedactCredentials(string? text)
        {
            if (string.IsNullOrEmpty(text)) return text;

            // Fragments such as "?token=abc" become "?token=[redacted]"; the value ends at &, #,
            // whitespace or a quote.
            var redacted = TokenQueryValuePattern.Replace(text, "$1" + RedactedCredentialPlaceholder);
            redacted = JwtLikePattern.Replace(redacted, RedactedCredentialPlaceholder);
            // Password elements are handled before the JSON pass, so XML credentials are covered
            // even outside a JSON payload.
            redacted = XmlPasswordElementPattern.Replace(redacted, "<$1$2>" + RedactedCredentialPlaceholder + "</$1>");
            redacted = XmlTokenElementPattern.Replace(redacted, "<$1$2>" + RedactedCredentialPlaceholder + "</$1>");
            // SendMail runs before Html; if the order were reversed, Html's open-ended match could
            // swallow the SendMail close tag and leave the block unmatched.
            redacted = XmlSendMailElementPattern.Replace(redacted, "<$1$2>" + RedactedCredentialPlaceholder + "</$1>");
            // An unclosed <Html> redacts everything to the end of the text and then appends a
            // synthetic close tag.
            redacted = XmlHtmlElementPattern.Replace(redacted, "<$1$2>" + RedactedCredentialPlaceholder + "</$1>");
            // This runs last, so values already redacted by earlier passes are simply redacted
            // again with the same placeholder.
            redacted = JsonPropertyValuePattern.Replace(
                redacted,
                match =>
                {
                    var name = match.Groups["name"].Value;
                    return IsCredentialJsonPropertyName(name)
                        ? "\"" + name + "\": \"" + RedactedCredentialPlaceholder + "\""
                        : match.Value;
                });
            return redacted;
        }

        /// <summary>
        /// True when <see cref="RedactCredentials"/> would change the text, i.e. the text
        /// carried credentials.
        /// </summary>
        public static bool ContainsCredentials(string? text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            // Any redaction at all counts, including a replacement that happens to produce
            // identical text, which then reports false.
            return !string.Equals(RedactCredentials(text), text, StringComparison.Ordinal);
        }
    }
}
