// Remplacement de Fleck (paquet non servi par NuGet ici) : un serveur WebSocket réel, construit sur
// System.Net.WebSockets, avec seulement les membres qu'appelle WebSocketService : le serveur
// (adresse ws://hôte:port, Start, Dispose) et la connexion (OnOpen, OnClose, OnMessage, OnError,
// ConnectionInfo.Id, IsAvailable, Send, Close).
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Fleck;

public interface IWebSocketConnectionInfo
{
    Guid Id { get; }
}

public interface IWebSocketConnection
{
    Action OnOpen { get; set; }
    Action OnClose { get; set; }
    Action<string> OnMessage { get; set; }
    Action<Exception> OnError { get; set; }
    IWebSocketConnectionInfo ConnectionInfo { get; }
    bool IsAvailable { get; }
    Task Send(string message);
    void Close();
}

public class WebSocketServer : IDisposable
{
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stopping = new();

    /// <param name="location">Adresse d'écoute, par exemple ws://0.0.0.0:5001.</param>
    /// <param name="supportDualStack">Avec l'adresse 0.0.0.0, écoute aussi en IPv6.</param>
    public WebSocketServer(string location, bool supportDualStack = true)
    {
        var uri = new Uri(location);
        var address = IPAddress.TryParse(uri.Host, out var ip) ? ip : Dns.GetHostAddresses(uri.Host)[0];
        if (supportDualStack && address.Equals(IPAddress.Any) && Socket.OSSupportsIPv6)
        {
            _listener = new TcpListener(IPAddress.IPv6Any, uri.Port);
            _listener.Server.DualMode = true;
        }
        else
        {
            _listener = new TcpListener(address, uri.Port);
        }
    }

    /// <summary>
    /// Starts listening; <paramref name="config"/> receives each new connection before its handshake,
    /// so that its handlers are set when OnOpen fires.
    /// </summary>
    public void Start(Action<IWebSocketConnection> config)
    {
        _listener.Start();
        _ = AcceptLoopAsync(config);
    }

    private async Task AcceptLoopAsync(Action<IWebSocketConnection> config)
    {
        while (!_stopping.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(_stopping.Token);
            }
            catch (Exception) when (_stopping.IsCancellationRequested)
            {
                return;
            }

            var connection = new WebSocketConnection(client);
            config(connection);
            _ = connection.RunAsync(_stopping.Token);
        }
    }

    public void Dispose()
    {
        _stopping.Cancel();
        _listener.Stop();
    }
}

internal sealed record WebSocketConnectionInfo(Guid Id) : IWebSocketConnectionInfo;

internal sealed class WebSocketConnection : IWebSocketConnection
{
    private const string HandshakeGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
    private readonly TcpClient _client;
    // Broadcasts come from timers on several threads: one send at a time per connection.
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private WebSocket? _socket;

    public WebSocketConnection(TcpClient client)
    {
        _client = client;
    }

    public Action OnOpen { get; set; } = () => { };
    public Action OnClose { get; set; } = () => { };
    public Action<string> OnMessage { get; set; } = _ => { };
    public Action<Exception> OnError { get; set; } = _ => { };
    public IWebSocketConnectionInfo ConnectionInfo { get; } = new WebSocketConnectionInfo(Guid.NewGuid());
    public bool IsAvailable => _socket?.State == WebSocketState.Open;

    public async Task RunAsync(CancellationToken stopping)
    {
        try
        {
            var stream = _client.GetStream();
            var key = await ReadHandshakeKeyAsync(stream, stopping);
            if (key == null)
            {
                return;
            }

            var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + HandshakeGuid)));
            // The 101 reply never names a subprotocol in this stub, unlike Fleck, where the server
            // can pick one from its SupportedSubProtocols.
            var response = "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                           $"Sec-WebSocket-Accept: {accept}\r\n\r\n";
            await stream.WriteAsync(Encoding.ASCII.GetBytes(response), stopping);

            _socket = WebSocket.CreateFromStream(stream, isServer: true, subProtocol: null, keepAliveInterval: TimeSpan.FromSeconds(30));
            OnOpen();

            var buffer = new byte[4096];
            using var message = new MemoryStream();
            while (_socket.State == WebSocketState.Open)
            {
                var result = await _socket.ReceiveAsync(buffer, stopping);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    if (_socket.State == WebSocketState.CloseReceived)
                    {
                        await CloseAsync();
                    }
                    break;
                }

                message.Write(buffer, 0, result.Count);
                if (result.EndOfMessage)
                {
                    if (result.MessageType == WebSocketMessageType.Text)
                    {
                        // In this stub, only text messages reach a handler and a completed binary
                        // message is discarded, unlike Fleck, which passes it to the connection's
                        // OnBinary.
                        OnMessage(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                    }
                    message.SetLength(0);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            OnError(ex);
        }
        finally
        {
            _client.Dispose();
            if (_socket != null)
            {
                OnClose();
            }
        }
    }

    /// <summary>
    /// Reads the HTTP upgrade request and returns its Sec-WebSocket-Key, or null when the request is
    /// not a WebSocket handshake.
    /// </summary>
    private static async Task<string?> ReadHandshakeKeyAsync(NetworkStream stream, CancellationToken token)
    {
        var request = new StringBuilder();
        var buffer = new byte[1024];
        while (!request.ToString().Contains("\r\n\r\n"))
        {
            var read = await stream.ReadAsync(buffer, token);
            if (read == 0 || request.Length > 16384)
            {
                return null;
            }
            request.Append(Encoding.ASCII.GetString(buffer, 0, read));
        }

        var match = Regex.Match(request.ToString(), @"^Sec-WebSocket-Key:\s*(\S+)", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[1].Value : null;
    }

    public async Task Send(string message)
    {
        await _sendLock.WaitAsync();
        try
        {
            if (IsAvailable)
            {
                await _socket!.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
            }
        }
        catch (Exception ex)
        {
            OnError(ex);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    public void Close()
    {
        _ = CloseAsync();
    }

    private async Task CloseAsync()
    {
        await _sendLock.WaitAsync();
        try
        {
            if (_socket?.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            }
        }
        catch (Exception ex)
        {
            OnError(ex);
        }
        finally
        {
            _sendLock.Release();
        }
    }
}
