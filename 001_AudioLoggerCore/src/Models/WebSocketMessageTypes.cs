/*
 * String names for the kinds of WebSocket messages; a receiver has to compare against these exact
 * lowercase snake_case values, since any other spelling is a different type.
 */
namespace AudioLogger.Core.Models;

/// <summary>
/// Types de messages WebSocket
/// </summary>
public static class WebSocketMessageTypes
{
    public const string StreamStatusUpdate = "stream_status_update";
    public const string StreamStarted = "stream_started";
    public const string StreamStopped = "stream_stopped";
    public const string StreamError = "stream_error";
    public const string RecordingComplete = "recording_complete";
    public const string LogMessage = "log_message";
    public const string SystemStatus = "system_status";
    public const string CleanupComplete = "cleanup_complete";
}
