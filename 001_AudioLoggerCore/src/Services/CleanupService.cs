/*
 * Deletes old recordings from each configured stream's output directory, once a day at the
 * configured hour or whenever CleanupOldRecordings is called. Start reads the settings once and
 * does nothing when auto-cleanup is off. Otherwise it schedules a timer whose callback runs
 * CleanupOldRecordings and raises CleanupCompleted with the resulting CleanupResult. Stop disposes
 * that timer, after which Start can schedule it again.
 */
namespace AudioLogger.Core.Services;

using Serilog;

public class CleanupService : IDisposable
{
    private readonly ConfigurationService _configService;
    private Timer? _cleanupTimer;
    private bool _isRunning;

    public event EventHandler<CleanupResult>? CleanupCompleted;

    public CleanupService(ConfigurationService configService)
    {
        _configService = configService;
    }

    public void Start()
    {
        // Repeated Start calls are ignored until Stop clears the flag.
        if (_isRunning) return;

        var config = _configService.GetConfiguration();
        
        if (!config.AppSettings.EnableAutoCleanup)
        {
            Log.Information("Nettoyage automatique désactivé");
            return;
        }

        _isRunning = true;

        var now = DateTime.Now;
        var nextCleanup = now.Date.AddHours(config.AppSettings.CleanupHour);
        // Example: at 14:30 with CleanupHour 3, today 03:00 has passed, so the first run is
        // tomorrow at 03:00, 12 h 30 min away; at exactly 03:00 the <= also moves it to the next
        // day.
        if (nextCleanup <= now)
        {
            nextCleanup = nextCleanup.AddDays(1);
        }

        var timeUntilCleanup = nextCleanup - now;
        // After the first run the timer repeats every 24 h; a changed CleanupHour takes effect
        // only when Start is called again after Stop.
        var dayInterval = TimeSpan.FromDays(1);

        _cleanupTimer = new Timer(
            PerformCleanup,
            null,
            timeUntilCleanup,
            dayInterval
        );

        Log.Information("Service de nettoyage automatique démarré. Prochaine exécution : {NextRun}", nextCleanup);
    }

    public void Stop()
    {
        _isRunning = false;
        // Disposing the timer stops future callbacks but does not wait for one already running.
        _cleanupTimer?.Dispose();
        _cleanupTimer = null;
        Log.Information("Service de nettoyage automatique arrêté");
    }

    /// <summary>
    /// Runs on a thread-pool thread, so CleanupCompleted handlers are called there.
    /// </summary>
    private void PerformCleanup(object? state)
    {
        Log.Information("Démarrage du nettoyage automatique");
        
        var result = CleanupOldRecordings();
        CleanupCompleted?.Invoke(this, result);
        
        Log.Information("Nettoyage terminé : {FilesDeleted} fichiers supprimés, {SpaceFreed} MB libérés", 
            result.FilesDeleted, result.SpaceFreedMB);
    }

    public CleanupResult CleanupOldRecordings()
    {
        var result = new CleanupResult { StartTime = DateTime.Now };

        try
        {
            var config = _configService.GetConfiguration();
            // Example: RetentionDays 30 deletes files created more than 30 days before this
            // moment; RetentionDays 0 makes every file created before now eligible.
            var retentionDate = DateTime.Now.AddDays(-config.AppSettings.RetentionDays);

            // Every configured stream is cleaned, enabled or not; a missing output directory is
            // skipped.
            foreach (var stream in config.AudioStreams)
            {
                if (!Directory.Exists(stream.OutputDirectory)) continue;

                // Files of any extension in all subfolders are matched by creation time, not last
                // write time.
                var files = Directory.GetFiles(stream.OutputDirectory, "*.*", SearchOption.AllDirectories)
                    .Where(f => File.GetCreationTime(f) < retentionDate)
                    .ToList();

                foreach (var file in files)
                {
                    try
                    {
                        var fileInfo = new FileInfo(file);
                        // The size is read before deletion so it can be added to the freed total.
                        var fileSize = fileInfo.Length;

                        File.Delete(file);
                        result.FilesDeleted++;
                        result.SpaceFreedBytes += fileSize;
                        
                        Log.Debug("Fichier supprimé : {FilePath} ({Size} bytes)", file, fileSize);
                    }
                    catch (Exception ex)
                    {
                        // A file that cannot be deleted is recorded and skipped; it does not
                        // change Success.
                        result.Errors.Add($"Erreur lors de la suppression de {file}: {ex.Message}");
                        Log.Error(ex, "Erreur lors de la suppression du fichier {FilePath}", file);
                    }
                }
            }

            result.Success = true;
        }
        catch (Exception ex)
        {
            // Only an error outside the per-file handler, such as failing to list a directory,
            // ends the whole run and sets Success to false; streams after it are not cleaned.
            result.Success = false;
            result.Errors.Add($"Erreur générale : {ex.Message}");
            Log.Error(ex, "Erreur lors du nettoyage automatique");
        }
        finally
        {
            // Set in finally so Duration is valid whether or not the run failed.
            result.EndTime = DateTime.Now;
        }

        return result;
    }

    public void Dispose()
    {
        Stop();
    }
}

public class CleanupResult
{
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public TimeSpan Duration => EndTime - StartTime;
    public int FilesDeleted { get; set; }
    public long SpaceFreedBytes { get; set; }
    /// <summary>
    /// Example: 5,242,880 bytes gives 5.0 MB.
    /// </summary>
    public double SpaceFreedMB => SpaceFreedBytes / (1024.0 * 1024.0);
    public bool Success { get; set; }
    public List<string> Errors { get; set; } = new();
}
