using System.IO.Pipes;
using System.Text;
using PririDex.Common.Logging;
using Exception = System.Exception;
using PririDex.Common.Models.Identity;

namespace PririDex.ClientMaui.Platforms.Windows;

/// <summary>
/// Named pipe on which a second start of the client hands its deep link to this running process:
/// each connection sends one line with the link. The pipe name is per process and is published
/// through DevProcessRegistry. A received link is stored as <see cref="ConfigurationHelper.AppOnCreateData"/>,
/// which the main layout opens once and then clears.
/// </summary>
internal sealed class DeepLinkPipeServer : IDisposable
{
    private const int MaxLinkLength = 8192;
    private readonly CancellationTokenSource _stop = new();
    private NamedPipeServerStream? _firstServer;
    private int _disposed;

    public string PipeName { get; } = $"PririDex.DeepLink.{Environment.ProcessId}";

    /// <summary>Opens the pipe; false when it could not be created (e.g. the name is taken).</summary>
    public bool Start()
    {
        try
        {
            _firstServer = CreateServer();
        }
        catch (IOException)
        {
            return false;
        }

        _ = Task.Run(() => ListenAsync(_firstServer, _stop.Token));
        return true;
    }

    private NamedPipeServerStream CreateServer()
    {
        return new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
    }

    private async Task ListenAsync(NamedPipeServerStream server, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await using (server)
                {
                    await server.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
                    string? link = await ReadLinkAsync(server, cancellationToken).ConfigureAwait(false);
                    if (!string.IsNullOrWhiteSpace(link))
                    {
                        ConfigurationHelper.AppOnCreateData = link.Trim();
                        Log4NetLogger.Info(typeof(DeepLinkPipeServer), "[DeepLink] Link received over the pipe.");
                    }
                }

                server = CreateServer();
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                Log4NetLogger.Debug(typeof(DeepLinkPipeServer), "[DeepLink] Pipe connection failed.", ex);
                server = CreateServer();
            }
        }
    }

    private static async Task<string?> ReadLinkAsync(Stream stream, CancellationToken cancellationToken)
    {
        using var reader = new StreamReader(stream, Encoding.UTF8);
        char[] buffer = new char[MaxLinkLength];
        int length = await reader.ReadBlockAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false);
        string text = new(buffer, 0, length);
        int end = text.IndexOfAny(['\r', '\n']);
        return end >= 0 ? text[..end] : text;
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
        {
            return;
        }

        _stop.Cancel();
        _firstServer?.Dispose();
        _stop.Dispose();
    }
}
