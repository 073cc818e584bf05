/*
 * Runs a Fleck WebSocket server outside the HTTP pipeline and pushes JSON messages to the clients
 * it has accepted. The callbacks set in Start add each socket to a concurrent map when it opens
 * and remove it when it closes. BroadcastMessage and SendToClient read that map, and Stop closes
 * and forgets every socket before disposing the server. Messages sent by clients are only logged.
 */
using Fleck;
using AudioLogger.Core.Models;
using System.Collections.Concurrent;
using Newtonsoft.Json;

namespace AudioLogger.Web.Services;

public class WebSocketService : IDisposable
{
    private WebSocketServer? _server;
    private readonly string _bindAddress;
    /// <summary>
    /// Keyed by Fleck's per-connection Guid. It is concurrent because socket callbacks, watcher
    /// events and timers all reach it from different threads.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, IWebSocketConnection> _connections = new();

    /// <summary>
    /// Program passes an address built from its own --ws-port value, so this default is not used
    /// there.
    /// </summary>
    public WebSocketService(string bindAddress = "ws://0.0.0.0:5001")
    {
        _bindAddress = bindAddress;
    }

    public void Start()
    {
        try
        {
            _server = new WebSocketServer(_bindAddress, true);

            _server.Start(socket =>
            {
                socket.OnOpen = () =>
                {
                    _connections[socket.ConnectionInfo.Id] = socket;
                    Serilog.Log.Information("Client WebSocket connecté : {ClientId}", socket.ConnectionInfo.Id);
                };

                socket.OnClose = () =>
                {
                    _connections.TryRemove(socket.ConnectionInfo.Id, out _);
                    Serilog.Log.Information("Client WebSocket déconnecté : {ClientId}", socket.ConnectionInfo.Id);
                };

                socket.OnMessage = message =>
                {
                    Serilog.Log.Debug("Message WebSocket reçu : {Message}", message);
                };

                socket.OnError = exception =>
                {
                    Serilog.Log.Error(exception, "Erreur WebSocket pour le client {ClientId}", socket.ConnectionInfo.Id);
                };
            });

            Serilog.Log.Information("Serveur WebSocket démarré sur {Address}", _bindAddress);
        }
        catch (Exception ex)
        {
            // A failure to start, such as the port being in use, is only logged. Later broadcasts
            // then reach no one, because no socket is ever added to the map.
            Serilog.Log.Error(ex, "Erreur lors du démarrage du serveur WebSocket");
        }
    }

    public void Stop()
    {
        try
        {
            foreach (var connection in _connections.Values)
            {
                connection.Close();
            }
            // Clearing right away means later broadcasts send nothing, even if some OnClose
            // callbacks have not run yet.
            _connections.Clear();

            _server?.Dispose();
            Serilog.Log.Information("Serveur WebSocket arrêté");
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Erreur lors de l'arrêt du serveur WebSocket");
        }
    }

    public void BroadcastMessage(WebSocketMessage message)
    {
        var json = JsonConvert.SerializeObject(message);

        // The JSON is serialized once for all clients. ToList fixes the set of recipients, so
        // sockets opening or closing during the loop do not change it. The per-client try keeps
        // one failing socket from stopping delivery to the rest.
        foreach (var connection in _connections.Values.ToList())
        {
            try
            {
                if (connection.IsAvailable)
                {
                    connection.Send(json);
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Erreur lors de l'envoi du message WebSocket");
            }
        }
    }

    public void SendToClient(Guid clientId, WebSocketMessage message)
    {
        // An unknown or already removed id sends nothing and logs nothing.
        if (_connections.TryGetValue(clientId, out var connection))
        {
            try
            {
                var json = JsonConvert.SerializeObject(message);
                connection.Send(json);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Erreur lors de l'envoi du message au client {ClientId}", clientId);
            }
        }
    }

    public int GetConnectedClientsCount() => _connections.Count;

    public void Dispose()
    {
        Stop();
    }
}
