/*
 * Relays events raised by the recording and cleanup services to every WebSocket client. StartAsync
 * starts the socket server before subscribing, and StopAsync unsubscribes before stopping it, so
 * no handler broadcasts outside the server's lifetime. Each handler wraps its event payload in a
 * WebSocketMessage of the matching type and hands it to the WebSocketService singleton, which
 * StatusWatcherService also broadcasts through.
 */
using AudioLogger.Core.Models;
using AudioLogger.Core.Services;

namespace AudioLogger.Web.Services;

public class WebSocketHostedService : IHostedService
{
    private readonly WebSocketService _webSocketService;
    private readonly AudioRecordingService _recordingService;
    private readonly CleanupService _cleanupService;

    public WebSocketHostedService(
        WebSocketService webSocketService,
        AudioRecordingService recordingService,
        CleanupService cleanupService)
    {
        _webSocketService = webSocketService;
        _recordingService = recordingService;
        _cleanupService = cleanupService;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Démarrer le serveur WebSocket
        _webSocketService.Start();

        // S'abonner aux événements
        _recordingService.StatusChanged += OnStatusChanged;
        _recordingService.RecordingCompleted += OnRecordingCompleted;
        _recordingService.ErrorOccurred += OnErrorOccurred;
        _cleanupService.CleanupCompleted += OnCleanupCompleted;

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Se désabonner des événements
        _recordingService.StatusChanged -= OnStatusChanged;
        _recordingService.RecordingCompleted -= OnRecordingCompleted;
        _recordingService.ErrorOccurred -= OnErrorOccurred;
        _cleanupService.CleanupCompleted -= OnCleanupCompleted;

        // Arrêter le serveur WebSocket
        _webSocketService.Stop();

        return Task.CompletedTask;
    }

    /// <summary>
    /// Data here is a single stream's status, whereas StatusWatcherService sends the same message
    /// type with a streams list. Clients that receive this type must therefore handle either shape.
    /// </summary>
    private void OnStatusChanged(object? sender, AudioStreamStatus status)
    {
        var message = new WebSocketMessage
        {
            Type = WebSocketMessageTypes.StreamStatusUpdate,
            Data = status
        };
        _webSocketService.BroadcastMessage(message);
    }

    private void OnRecordingCompleted(object? sender, RecordingSession session)
    {
        var message = new WebSocketMessage
        {
            Type = WebSocketMessageTypes.RecordingComplete,
            Data = session
        };
        _webSocketService.BroadcastMessage(message);
    }

    /// <summary>
    /// A value tuple loses its element names at runtime, so Newtonsoft.Json would write it as Item1
    /// and Item2. Copying it into an anonymous object gives JSON fields named streamName and error.
    /// </summary>
    private void OnErrorOccurred(object? sender, (string streamName, string error) error)
    {
        var message = new WebSocketMessage
        {
            Type = WebSocketMessageTypes.StreamError,
            Data = new { error.streamName, error.error }
        };
        _webSocketService.BroadcastMessage(message);
    }

    private void OnCleanupCompleted(object? sender, CleanupResult result)
    {
        var message = new WebSocketMessage
        {
            Type = WebSocketMessageTypes.CleanupComplete,
            Data = result
        };
        _webSocketService.BroadcastMessage(message);
    }
}
