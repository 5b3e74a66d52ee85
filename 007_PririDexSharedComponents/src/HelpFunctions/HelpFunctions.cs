/*
 * Static helpers for error reporting and server API calls. FormatException turns an exception into
 * message-plus-stack-trace text and can report it to Sentry and the BaCop task log. That text
 * becomes the body of the support mailto link. The QR-login calls share one posting helper, which
 * turns non-success replies into a QrLoginRequestException carrying a user-facing message.
 */
using Telerik.SvgIcons;

using PririDex.Common.Requests;
using PririDex.Common.Serialization;
using PririDex.SharedComponents.Logging;
using PririDex.SharedComponents.Services;
using PririDex.Common.Identity;
using PririDex.Common.Logging;
using Sentry;
using PririDex.Common.BaCop;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using PririDex.Common.Requests.QrLogin;
using Exception = System.Exception;

namespace PririDex.SharedComponents.HelpFunctions;

public class HelpFunctions
{
	/// <summary>
	/// Passes log false, so building the link does not report the exception again. UrlEncode turns
	/// spaces into '+'.
	/// </summary>
	public static string FormatExceptionEMail(Exception ex)
	{
		string mail = "mailto:support@helpdesk.example?subject=" +
			System.Web.HttpUtility.UrlEncode("Problem: " + ex.Message)
			+ "&body=" +
				System.Web.HttpUtility.UrlEncode(
					FormatException(ex, false));

		return mail;
	}

	public static string FormatException(System.Exception ex, bool log = true, IAccountManagement stateProvider = null, MemoryLogger logger = null)
	{
		if (log)
		{
			// Only exceptions thrown synchronously by these calls are swallowed. The BaCop task is
			// discarded, so its own failure is not observed here.
			try
			{
				SentrySdk.CaptureException(ex);
				_ = BaCopTaskTableLogger.LogExceptionAsync(ex);
			}
			catch
			{
				//do nothing
			}
		}

		string result = ex.Message + Environment.NewLine + ex.StackTrace;

		return result;
	}

	private static async Task<string> GetVersionsAsync(HttpClient client)
	{
		string route = "GetVersions";

		string result = string.Empty;

		var reply = await client.GetAsync(client.BaseAddress?.ToString() + route);

		if (reply.IsSuccessStatusCode)
		{
			var replyCheckString = await reply.Content.ReadAsStringAsync();
			if (!string.IsNullOrEmpty(replyCheckString))
			{
				result = replyCheckString;
			}
		}

		return result;
	}

	public static async Task<LoginConfigurationResponse?> GetLoginConfigurationAsync(HttpClient client, CancellationToken cancellationToken = default)
	{
		using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		timeoutSource.CancelAfter(TimeSpan.FromSeconds(2));

		try
		{
			using var response = await client.GetAsync(client.BaseAddress?.ToString() + "GetLoginConfiguration", timeoutSource.Token);
			if (!response.IsSuccessStatusCode)
				return null;

			return await response.Content.ReadFromJsonAsync<LoginConfigurationResponse>(timeoutSource.Token);
		}
		catch (Exception)
		{
			// Any error ends here as null, the same result as a non-success status. That includes
			// the two-second timeout, network errors and unreadable JSON.
			return null;
		}
	}

	public static Task<QrLoginCreateResponse> CreateQrLoginAsync(HttpClient client, string token, string? targetLogin = null, CancellationToken cancellationToken = default) =>
		SendQrLoginAsync<QrLoginCreateResponse>(client, "QrLogin/Create", new QrLoginCreateRequest(token, targetLogin), cancellationToken);

	public static Task<QrLoginUserInfo[]> GetQrLoginUsersAsync(HttpClient client, string token, CancellationToken cancellationToken = default) =>
		SendQrLoginAsync<QrLoginUserInfo[]>(client, "QrLogin/Users", new QrLoginUsersRequest(token), cancellationToken);

	/// <summary>Postet eine Anfrage auf die QR-Login-API und übersetzt HTTP-Fehler in eine Exception mit Nutzertext.</summary>
	private static async Task<TResponse> SendQrLoginAsync<TResponse>(HttpClient client, string route, object request, CancellationToken cancellationToken)
	{
		using var response = await client.PostAsJsonAsync(route, request, StandardSerializerOptions.GetOptions(), cancellationToken);
		if (!response.IsSuccessStatusCode)
		{
			var message = await ReadQrLoginErrorAsync(response, cancellationToken);
			throw new QrLoginRequestException(response.StatusCode, message);
		}

		var result = await response.Content.ReadFromJsonAsync<TResponse>(StandardSerializerOptions.GetOptions(), cancellationToken);
		// A body that deserializes to null, such as the JSON literal null, counts as a failure
		// even when the status is a success.
		return result ?? throw new QrLoginRequestException(response.StatusCode, "Der Server hat keine gültige Antwort gesendet.");
	}

	private static async Task<string> ReadQrLoginErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
	{
		var raw = await response.Content.ReadAsStringAsync(cancellationToken);
		if (string.IsNullOrWhiteSpace(raw))
			return "Die QR-Code-Anfrage ist fehlgeschlagen.";

		try
		{
			// The server message is expected as a JSON string, so the body "Code expired" with its
			// quotes returns Code expired. A JSON null gives the generic text.
			return JsonSerializer.Deserialize<string>(raw) ?? "Die QR-Code-Anfrage ist fehlgeschlagen.";
		}
		catch (JsonException)
		{
			// A body that is not a JSON string, such as an object, is shown raw only when it was
			// sent as text/plain.
			return string.Equals(response.Content.Headers.ContentType?.MediaType, "text/plain", StringComparison.OrdinalIgnoreCase)
				? raw.Trim()
				: "Die QR-Code-Anfrage ist fehlgeschlagen.";
		}
	}

	/// <summary>Sucht den Mandanten-Eintrag, dessen API-URL zum QR-Zielserver gehört. Die URL wird absolut verglichen, damit Ports und Hosts nicht vermischt werden.</summary>
	public static string? FindDatabaseSelectionForOrigin(IEnumerable<string> entries, Uri apiBase)
	{
		if (entries is null || apiBase is null || !apiBase.IsAbsoluteUri)
			return null;

		var targetOrigin = apiBase.GetLeftPart(UriPartial.Authority);
		foreach (var entry in entries)
		{
			// The URL is the second pipe-separated field. Entries that lack it or do not hold an
			// absolute URL are skipped, and the first match is returned whole.
			var parts = entry?.Split('|') ?? Array.Empty<string>();
			if (parts.Length < 2 || !Uri.TryCreate(parts[1].Trim(), UriKind.Absolute, out var entryUri))
				continue;

			if (string.Equals(entryUri.GetLeftPart(UriPartial.Authority), targetOrigin, StringComparison.OrdinalIgnoreCase))
				return entry;
		}

		return null;
	}

	public static async Task<bool> CheckCurrentVersionAsync(HttpClient client)
	{
		// The check passes unless the reply has exactly four pipe-separated fields and the
		// versions differ. An empty reply therefore counts as current.
		bool result = true;

		var versions = await GetVersionsAsync(client);
		var versionItems = versions.Split("|");
		if (versionItems.Length == 4)
		{
			string clientVersion = PririDex.Common.Constants.Version.Value;
			if (versionItems[0] != clientVersion)
			{
				// A mismatch is still accepted when field 2 is set, is not (LEER) and is a prefix
				// of the client version, e.g. client 5.2.1-3 with field 2 5.2.1. Fields 1 and 3
				// are not read.
				if (versionItems[2].Trim().ToUpper() != "(LEER)" && !string.IsNullOrWhiteSpace(versionItems[2]) && PririDex.Common.Constants.Version.Value.StartsWith(versionItems[2]))
				{
					//a version can start with a database version and continue with -x (test version)
				}
				else
				{
					result = false;
				}
			}
		}

		return result;
	}
}
