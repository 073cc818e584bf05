/*
 * Pushes changes in two shared files to connected WebSocket clients while the host runs.
 * StartAsync sets up three sources: a watcher on the status file, a watcher on the config file and
 * a two-second poll timer. The status watcher and the timer both read the status list and
 * broadcast it as a stream status update. A config change makes ConfigurationService reload, and
 * its streams are then broadcast as a config_update message. Each handler catches its own
 * exceptions, so a failed read does not stop the service, and Dispose releases all three sources.
 */
using AudioLogger.Core.Models;
using AudioLogger.Core.Services;

namespace AudioLogger.Web.Services;

public class StatusWatcherService : IHostedService, IDisposable
{
    private readonly WebSocketService _webSocketService;
    private readonly ConfigurationService _configService;
    private FileSystemWatcher? _statusWatcher;
    private FileSystemWatcher? _configWatcher;
    private Timer? _pollTimer;
    private bool _disposed = false;

    public StatusWatcherService(
        WebSocketService webSocketService,
        ConfigurationService configService)
    {
        _webSocketService = webSocketService;
        _configService = configService;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Surveiller status.json
            var statusPath = StatusSyncService.GetStatusFilePath() ?? "status.json";
            // GetDirectoryName returns null only for a root path, and the fallback then watches
            // the current directory. A relative default such as "status.json" resolves against the
            // current directory as well.
            var statusDir = Path.GetDirectoryName(Path.GetFullPath(statusPath)) ?? Environment.CurrentDirectory;
            // The file name is used as the watcher filter, so only events for that exact file
            // reach the handler.
            var statusFileName = Path.GetFileName(statusPath);
            // Le watcher exige que le dossier existe, l'hôte des enregistreurs ne l'a peut-être pas encore créé
            Directory.CreateDirectory(statusDir);

            _statusWatcher = new FileSystemWatcher(statusDir, statusFileName)
            {
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size | NotifyFilters.CreationTime,
                EnableRaisingEvents = true
            };

            _statusWatcher.Changed += OnStatusFileChanged;
            // Created is handled too, so a status file that first appears after startup is still
            // picked up.
            _statusWatcher.Created += OnStatusFileChanged;

            Serilog.Log.Information("StatusWatcherService: Surveillance de {StatusFile}", statusPath);

            // Surveiller config.json
            var configPath = _configService.GetConfigFilePath();
            var configDir = Path.GetDirectoryName(Path.GetFullPath(configPath)) ?? Environment.CurrentDirectory;
            var configFileName = Path.GetFileName(configPath);

            // Any exception from this point on, such as the watcher constructor rejecting a
            // missing directory, jumps to the catch. In that case the poll timer set up below is
            // not created.
            _configWatcher = new FileSystemWatcher(configDir, configFileName)
            {
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size,
                EnableRaisingEvents = true
            };

            // Only Changed is subscribed for the config file, so a config file created after
            // startup broadcasts nothing until it is next written.
            _configWatcher.Changed += OnConfigFileChanged;

            Serilog.Log.Information("StatusWatcherService: Surveillance de {ConfigFile}", configPath);

            // Timer de backup pour polling s'il y a des problèmes avec FileSystemWatcher
            _pollTimer = new Timer(PollStatusFile, null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));
        }
        catch (Exception ex)
        {
            // Start failures are logged and swallowed, and the task still completes, so the web
            // host carries on starting without file watching.
            Serilog.Log.Error(ex, "Erreur lors du démarrage de StatusWatcherService");
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Watcher events arrive on thread-pool threads, and the sleep blocks one of them. A single
    /// save often raises several Changed events, and each one reads and broadcasts the file again.
    /// A null list is not sent, but an empty list is, unlike in PollStatusFile.
    /// </summary>
    private void OnStatusFileChanged(object sender, FileSystemEventArgs e)
    {
        try
        {
            // Attendre un peu pour s'assurer que le fichier est complètement écrit
            Thread.Sleep(100);

            var statuses = StatusSyncService.ReadStatus();
            if (statuses != null)
            {
                Serilog.Log.Debug("status.json modifié, diffusion via WebSocket ({Count} statuts)", statuses.Count);
                var message = new WebSocketMessage
                {
                    Type = WebSocketMessageTypes.StreamStatusUpdate,
                    Data = new { streams = statuses }
                };
                _webSocketService.BroadcastMessage(message);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Erreur lors de la lecture de status.json");
        }
    }

    private void OnConfigFileChanged(object sender, FileSystemEventArgs e)
    {
        try
        {
            // Attendre un peu pour s'assurer que le fichier est complètement écrit
            Thread.Sleep(200);

            Serilog.Log.Information("config.json modifié, rechargement et diffusion via WebSocket");

            // Recharger la configuration
            _configService.ReloadConfiguration();

            // The streams are read after the reload, so the broadcast reflects the new file. If
            // the reload throws, the catch below logs it and nothing is sent.
            var streams = _configService.GetAllAudioStreams();
            // The type is a literal string rather than a WebSocketMessageTypes constant, so
            // clients must match "config_update" exactly.
            var message = new WebSocketMessage
            {
                Type = "config_update",
                Data = new { streams = streams }
            };
            _webSocketService.BroadcastMessage(message);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Erreur lors de la lecture de config.json");
        }
    }

    /// <summary>
    /// Runs every two seconds, starting two seconds after StartAsync. It broadcasts the whole list
    /// whether or not it changed, so clients still get refreshed when a watcher event is missed. A
    /// null or empty list sends nothing. Ticks can coincide with watcher events, so clients may get
    /// the same list twice in quick succession.
    /// </summary>
    private void PollStatusFile(object? state)
    {
        try
        {
            var statuses = StatusSyncService.ReadStatus();
            if (statuses != null && statuses.Any())
            {
                var message = new WebSocketMessage
                {
                    Type = WebSocketMessageTypes.StreamStatusUpdate,
                    Data = new { streams = statuses }
                };
                _webSocketService.BroadcastMessage(message);
            }
        }
        catch
        {
            // Ignorer les erreurs de polling
        }
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        Dispose();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        // Both StopAsync and the container's disposal of this singleton can call Dispose; the flag
        // turns the second call into a no-op.
        if (!_disposed)
        {
            _statusWatcher?.Dispose();
            _configWatcher?.Dispose();
            _pollTimer?.Dispose();
            _disposed = true;
            Serilog.Log.Information("StatusWatcherService disposé");
        }
    }
}
