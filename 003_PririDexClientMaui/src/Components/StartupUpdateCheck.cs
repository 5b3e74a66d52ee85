using System.Net.Http;
using System.Text.Json;
using PririDex.Common.Requests;

namespace PririDex.ClientMaui.Components;

/// <summary>
/// The outcome mapping and the time budget of the awaited startup update
/// check. Framework-free: it takes a plain <see cref="HttpClient"/> and
/// returns a value.
/// </summary>
internal static class StartupUpdateCheck
{
    /// <summary>
    /// The startup check's hard wall-clock budget.
    /// </summary>
    internal static readonly TimeSpan Budget = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The four mutually exclusive startup outcomes:
    /// <list type="bullet">
    /// <item><see cref="Outcome.UpdateAvailable"/> — a success status with a
    ///   <see cref="UpdateResponse"/> whose <c>CurrentVersion</c> and
    ///   <c>VersionPath</c> are set and whose <c>CurrentVersion</c> differs from
    ///   the running build's;</item>
    /// <item><see cref="Outcome.NoUpdate"/> — a non-success status, a success
    ///   without a complete response, or the running build's version is
    ///   current;</item>
    /// <item><see cref="Outcome.NotConfigured"/> — configuration is required or
    ///   no address is set;</item>
    /// <item><see cref="Outcome.Unavailable"/> — the request failed, the budget
    ///   expired, or the body could not be read.</item>
    /// </list>
    /// </summary>
    internal enum Outcome
    {
        UpdateAvailable,
        Update = UpdateAvailable,
        NoUpdate,
        NotConfigured,
        Unavailable,
    }

    /// <summary>The outcome of one startup check; <see cref="Response"/> is the
    /// deserialized response when one was read; <see cref="Failure"/> is the
    /// exception when <see cref="Kind"/> is <see cref="Outcome.Unavailable"/>
    /// (null for a non-exceptional outcome).</summary>
    internal sealed record Result(
        Outcome Kind,
        UpdateResponse? Response,
        Exception? Failure);

    /// <summary>
    /// Runs the awaited startup update check against the GetUpdate endpoint.
    /// The request and the body read are cancelled once the budget expires,
    /// and the response is disposed on every exit.
    /// </summary>
    internal static Result Run(
        HttpClient http,
        string apiAddress,
        bool requiresConfiguration,
        string runningVersion,
        TimeSpan budget)
    {
        // A configuration requirement wins over any address, so no request is sent until both
        // checks pass.
        if (requiresConfiguration || string.IsNullOrEmpty(apiAddress))
        {
            return new Result(Outcome.NotConfigured, null, null);
        }

        using (CancellationTokenSource source = new(budget))
        {
            try
            {
                using HttpRequestMessage request = new(HttpMethod.Get, new Uri(apiAddress + "GetUpdate"));

                // Headers-only completion returns before the body arrives, so the body read below
                // still runs under the same token and budget.
                HttpResponseMessage response = http.Send(request, HttpCompletionOption.ResponseHeadersRead, source.Token);

                using (response)
                {
                    // A non-success status is not a failure of reachability, so it reports
                    // NoUpdate rather than Unavailable.
                    if (response.IsSuccessStatusCode == false)
                    {
                        return new Result(Outcome.NoUpdate, null, null);
                    }

                    // Passing the token keeps a slow body inside the budget; expiry surfaces as
                    // OperationCanceledException and maps to Unavailable.
                    Task<string> read = response.Content.ReadAsStringAsync(source.Token);

                    // Blocking wait keeps Run synchronous; an exception from the read rethrows
                    // unwrapped here, so the filter below still sees its type.
                    string raw = read.GetAwaiter().GetResult();

                    // Camel-case naming matches JSON keys like "currentVersion" to CurrentVersion;
                    // a literal "null" body gives null and so NoUpdate.
                    UpdateResponse? update = JsonSerializer.Deserialize<UpdateResponse>(raw, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });

                    // Any inequality counts as an update, so a server version older than the
                    // running one also yields UpdateAvailable.
                    Outcome kind = update is not null
                                  && string.IsNullOrEmpty(update.CurrentVersion) == false
                                  && string.IsNullOrEmpty(update.VersionPath) == false
                                  && update.CurrentVersion != runningVersion
                        ? Outcome.UpdateAvailable
                        : Outcome.NoUpdate;

                    return new Result(kind, update, null);
                }
            }
            catch (Exception exception) when (
                exception is HttpRequestException or OperationCanceledException or IOException or JsonException)
            {
                return new Result(Outcome.Unavailable, null, exception);
            }
        }
    }
}
