/*
 * Reloads the configuration whenever the watched config file is written or changes size, then
 * raises ConfigurationChanged so listeners can read the new settings.
 */
namespace AudioLogger.Core.Services;

using Serilog;

/// <summary>
/// Service pour surveiller les changements du fichier config.json
/// et recharger automatiquement la configuration
/// </summary>
public class ConfigWatcherService : IDisposable
{
    private readonly FileSystemWatcher _watcher;
    private readonly ConfigurationService _configService;
    private bool _disposed = false;

    public event EventHandler? ConfigurationChanged;

    public ConfigWatcherService(ConfigurationService configService, string configPath = "config.json")
    {
        _configService = configService;
        
        // A relative path is resolved against the current directory at construction, and only that
        // one file name is watched.
        var directory = Path.GetDirectoryName(Path.GetFullPath(configPath)) ?? Environment.CurrentDirectory;
        var filename = Path.GetFileName(configPath);

        _watcher = new FileSystemWatcher(directory, filename)
        {
            NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size,
            EnableRaisingEvents = true
        };

        // FileSystemWatcher may raise Changed several times for one save, and each event causes
        // its own reload.
        _watcher.Changed += OnConfigFileChanged;
        
        Log.Information("ConfigWatcherService initialisé pour surveiller {ConfigPath}", configPath);
    }

    /// <summary>
    /// Runs on a thread-pool thread; the 200 ms sleep blocks that thread before the reload.
    /// </summary>
    private void OnConfigFileChanged(object sender, FileSystemEventArgs e)
    {
        try
        {
            // Petit délai pour s'assurer que le fichier est complètement écrit
            Thread.Sleep(200);
            
            Log.Information("Fichier de configuration modifié, rechargement...");
            // LoadConfiguration logs its own errors and keeps the previous settings, so
            // ConfigurationChanged is raised even when the new file could not be read.
            _configService.ReloadConfiguration();
            ConfigurationChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erreur lors du rechargement de la configuration");
        }
    }

    public void Dispose()
    {
        if (!_disposed)
        {
            _watcher?.Dispose();
            _disposed = true;
            Log.Information("ConfigWatcherService disposé");
        }
    }
}
