namespace AudioLogger.Core.Models;

/// <summary>
/// Configuration de l'application
/// </summary>
public class AppConfig
{
    public AppSettings AppSettings { get; set; } = new();
    public WebServerConfig WebServer { get; set; } = new();
    public WebSocketConfig WebSocket { get; set; } = new();
    public AuthenticationConfig Authentication { get; set; } = new();
    public LoggingConfig Logging { get; set; } = new();
    public List<AudioStreamConfig> AudioStreams { get; set; } = new();
}

/// <summary>
/// Paramètres généraux de l'application
/// </summary>
public class AppSettings
{
    public string BasePath { get; set; } = @"C:\AudioRecordings";
    /// <summary>
    /// Number of days recordings are kept when EnableAutoCleanup is on.
    /// </summary>
    public int RetentionDays { get; set; } = 30;
    public int DefaultRecordingDurationMinutes { get; set; } = 60;
    public string DefaultAudioFormat { get; set; } = "MP3";
    public int DefaultBitrate { get; set; } = 128;
    public bool EnableCompression { get; set; } = false;
    public bool EnableAutoCleanup { get; set; } = true;
    public bool AutoStartWebServer { get; set; } = false;
    /// <summary>
    /// Hour of the day, 0 to 23, at which cleanup runs; 3 means 03:00.
    /// </summary>
    public int CleanupHour { get; set; } = 3; // Heure du nettoyage automatique (3h du matin)
}

/// <summary>
/// Configuration du serveur Web (API REST et tableau de bord)
/// </summary>
public class WebServerConfig
{
    public int Port { get; set; } = 5000;
}

/// <summary>
/// Configuration de l'authentification
/// </summary>
public class AuthenticationConfig
{
}

/// <summary>
/// Configuration de la journalisation
/// </summary>
public class LoggingConfig
{
}

/// <summary>
/// Configuration du serveur WebSocket
/// </summary>
public class WebSocketConfig
{
    public int Port { get; set; } = 5001;
    /// <summary>
    /// With "localhost", only clients on the same machine can reach the socket.
    /// </summary>
    public string BindAddress { get; set; } = "localhost";
}

/// <summary>
/// Configuration d'un flux audio individuel
/// </summary>
public class AudioStreamConfig
{
    /// <summary>
    /// A new GUID is assigned on construction; deserialisation overwrites it when the stored value
    /// is present.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = string.Empty;
    public AudioSourceType SourceType { get; set; }
    public string SourceUrl { get; set; } = string.Empty;
    /// <summary>
    /// Used for SoundCard sources; SourceUrl serves the network source types.
    /// </summary>
    public string? DeviceName { get; set; }
    public int Bitrate { get; set; } = 128;
    public int RecordingDurationMinutes { get; set; } = 60;
    public AudioFormat Format { get; set; } = AudioFormat.MP3;
    public string OutputDirectory { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public bool AutoReconnect { get; set; } = true;
    public int ReconnectDelaySeconds { get; set; } = 30;
    /// <summary>
    /// Local time, not UTC.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime? LastModified { get; set; }
}
