/*
 * Holds one TCP connection to localhost on the given port, sends UTF-8 strings over it and
 * collects the reply text. Events raised by the TCP client set the connected flag and append
 * received data to a buffer. Every read and write of that state takes the same lock. Send empties
 * the buffer first, so a caller sends a request and then reads LastMessage to get whatever has
 * arrived since.
 */
using System.Text;
using TcpSharp;

namespace PririDex.Server.WebApi.Communication
{
    public class TcpXMLClientHandler
    {
        private int _port;
        private bool _connected;
        private TcpSharpSocketClient _client;
        private string _lastMessage = string.Empty;
        /// <summary>
        /// Because the string is interned, every instance in the process locks on the same object,
        /// so all handlers share one lock.
        /// </summary>
        private static readonly string LockString = string.Intern("e362349b-001d-4cb2-bf55-a71606a3e36f");

        public TcpXMLClientHandler(int port) 
        {
            _port = port;
            _client = new TcpSharpSocketClient("localhost", port);
            // Handlers are attached before Connect so the connected event can set the flag.
            _client.OnDisconnected += Client_OnDisconnected;
            _client.OnDataReceived += Client_OnDataReceived;
            _client.OnConnected += Client_OnConnected;
            _client.Connect();
        }

        public void Dispose() 
        {
            // Unsubscribing before Disconnect keeps the disconnect event from reaching
            // Client_OnDisconnected.
            _client.OnDisconnected -= Client_OnDisconnected;
            _client.OnDataReceived -= Client_OnDataReceived;
            _client.OnConnected -= Client_OnConnected;
            _client.Disconnect();
        }

        public bool Send(string message) 
        {
            lock (LockString) 
            {
                // The buffer is cleared even when the send is refused, so a false return also
                // discards any earlier reply.
                _lastMessage = string.Empty;
                if (_connected) 
                {
                    _client.SendString(message, Encoding.UTF8);
                    return true;
                }
                return false;
            }
        }

        public bool IsConnected 
        {
            get
            {
                lock(LockString) return _connected;
            }
            set
            {
                lock (LockString) _connected = value;
            }
        }

        public string LastMessage 
        {
            get
            {
                lock(LockString) return _lastMessage;
            }
            set
            {
                lock (LockString) _lastMessage = value;
            }
        }

        private void Client_OnConnected(object? sender, OnClientConnectedEventArgs e) 
        { 
            lock(LockString) 
                _connected = true; 
        }

        private void Client_OnDataReceived(object? sender, OnClientDataReceivedEventArgs e) 
        { 
            lock(LockString) 
                _lastMessage += Encoding.UTF8.GetString(e.Data); 
        }

        private void Client_OnDisconnected(object? sender, OnClientDisconnectedEventArgs e) 
        { 
            lock(LockString) 
                _connected = false; 
        }
    }
}
