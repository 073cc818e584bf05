namespace AudioLogger.Core.Models;

/// <summary>
/// Message diffusé aux clients WebSocket ; Type prend l'une des valeurs de WebSocketMessageTypes.
/// </summary>
public class WebSocketMessage
{
    public string Type { get; set; } = string.Empty;
    public object? Data { get; set; }
}
