using PririDex.Infrastructure.LlmSetup;

namespace PririDex.ClientMaui;

/// <summary>
/// Finds an installed LLM desktop application among the candidate paths a locator gathered: the
/// first candidate (in the given order) that is an existing file. Without one the result carries an
/// empty path. Nothing is started.
/// </summary>
public sealed class WindowsLlmApplicationDiscovery : ILlmApplicationDiscovery
{
    public Task<LlmDiscoveredApplication> FindAsync(LlmApplicationDiscoveryRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        foreach (string candidate in request.ExecutablePaths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(candidate))
            {
                continue;
            }

            try
            {
                string path = Path.GetFullPath(Environment.ExpandEnvironmentVariables(candidate.Trim().Trim('"')));
                if (File.Exists(path))
                {
                    return Task.FromResult(new LlmDiscoveredApplication(request.ClientId, request.DisplayName, path));
                }
            }
            catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
            {
                // A malformed candidate is skipped; the next one may still match.
            }
        }

        return Task.FromResult(new LlmDiscoveredApplication(request.ClientId, request.DisplayName, string.Empty));
    }
}
