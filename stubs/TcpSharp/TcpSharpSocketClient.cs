// Stand-in for the TcpSharp package, which no registry here serves: a small TCP client on
// System.Net.Sockets with the members PririDex.Server.WebApi calls.
using System.Net.Sockets;
using System.Text;

namespace TcpSharp;

public class OnClientConnectedEventArgs : EventArgs
{
}

public class OnClientDisconnectedEventArgs : EventArgs
{
}

public class OnClientDataReceivedEventArgs : EventArgs
{
    public OnClientDataReceivedEventArgs(byte[] data) => Data = data;

    /// <summary>The bytes of one receive, as they arrived.</summary>
    public byte[] Data { get; }
}

/// <summary>
/// TCP client: Connect opens the socket and raises OnConnected, a background loop raises
/// OnDataReceived for every chunk read, and OnDisconnected is raised once when the peer closes the
/// connection, a read fails or Disconnect is called.
/// </summary>
public class TcpSharpSocketClient
{
    private readonly object _sync = new();
    private TcpClient? _client;
    private NetworkStream? _stream;
    private bool _connected;

    public TcpSharpSocketClient(string host, int port)
    {
        Host = host;
        Port = port;
    }

    public string Host { get; }
    public int Port { get; }
    public int ReceiveBufferSize { get; set; } = 8192;

    public bool Connected
    {
        get { lock (_sync) return _connected; }
    }

    public event EventHandler<OnClientConnectedEventArgs>? OnConnected;
    public event EventHandler<OnClientDataReceivedEventArgs>? OnDataReceived;
    public event EventHandler<OnClientDisconnectedEventArgs>? OnDisconnected;

    /// <summary>Connects to Host:Port; a refused or unreachable peer throws a SocketException.</summary>
    public void Connect()
    {
        var client = new TcpClient { NoDelay = true };
        try
        {
            client.Connect(Host, Port);
        }
        catch
        {
            client.Dispose();
            throw;
        }
        NetworkStream stream = client.GetStream();
        lock (_sync)
        {
            _client = client;
            _stream = stream;
            _connected = true;
        }
        OnConnected?.Invoke(this, new OnClientConnectedEventArgs());
        _ = Task.Run(() => ReceiveLoopAsync(client, stream));
    }

    public long SendBytes(byte[] bytes)
    {
        NetworkStream stream;
        lock (_sync)
        {
            if (!_connected || _stream == null)
                throw new InvalidOperationException("The client is not connected.");
            stream = _stream;
        }
        stream.Write(bytes, 0, bytes.Length);
        stream.Flush();
        return bytes.Length;
    }

    public long SendString(string data, Encoding encoding) => SendBytes(encoding.GetBytes(data));

    public void Disconnect() => Close(null);

    private async Task ReceiveLoopAsync(TcpClient client, NetworkStream stream)
    {
        var buffer = new byte[ReceiveBufferSize];
        try
        {
            while (true)
            {
                int read = await stream.ReadAsync(buffer).ConfigureAwait(false);
                if (read <= 0)
                    break;
                OnDataReceived?.Invoke(this, new OnClientDataReceivedEventArgs(buffer.AsSpan(0, read).ToArray()));
            }
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
        Close(client);
    }

    /// <summary>Closes the given client (or the current one) and raises OnDisconnected once.</summary>
    private void Close(TcpClient? expected)
    {
        TcpClient? client;
        lock (_sync)
        {
            if (!_connected || (expected != null && !ReferenceEquals(expected, _client)))
                return;
            client = _client;
            _client = null;
            _stream = null;
            _connected = false;
        }
        client?.Dispose();
        OnDisconnected?.Invoke(this, new OnClientDisconnectedEventArgs());
    }
}
