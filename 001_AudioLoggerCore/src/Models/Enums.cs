namespace AudioLogger.Core.Models;

/// <summary>
/// Format audio supporté
/// </summary>
public enum AudioFormat
{
    /// <summary>
    /// If the values are stored as numbers, reordering or inserting members changes the meaning of
    /// saved configuration.
    /// </summary>
    MP3,
    AAC,
    WAV
}

/// <summary>
/// Source audio
/// </summary>
public enum AudioSourceType
{
    SoundCard,
    Icecast,
    DirectUrl
}

/// <summary>
/// Niveau de log
/// </summary>
public enum LogLevel
{
    Debug,
    Information,
    Warning,
    Error,
    Critical
}

/// <summary>
/// État d'enregistrement
/// </summary>
public enum RecordingState
{
    Stopped,
    Starting,
    Recording,
    Paused,
    Error,
    Reconnecting
}
