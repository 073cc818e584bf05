/*
 * Runs one recorder per configured audio stream, keyed by stream id, and keeps the last known
 * status of each stream. StartStream reads the stream settings from ConfigurationService and
 * refuses a stream that is already recording or would exceed the license's stream limit. Otherwise
 * it registers an AudioRecorder and a Starting status, then starts the recorder. StopStream
 * removes the recorder, stops and disposes it, and marks the status Stopped. Recorders are given
 * this service, and its internal UpdateStatus, NotifyRecordingCompleted and NotifyError methods
 * raise the public StatusChanged, RecordingCompleted and ErrorOccurred events. Statuses outlive
 * their recorders, so GetAllStatuses also lists stopped or failed streams.
 */
namespace AudioLogger.Core.Services;

using AudioLogger.Core.Models;
using Serilog;
using System.Collections.Concurrent;

public class AudioRecordingService : IDisposable
{
    /// <summary>
    /// Holds active recorders only; its Count is what StartStream compares with the license's
    /// MaxStreams, and TryRemove in StopStream lets only one caller take a recorder to stop it.
    /// </summary>
    private readonly ConcurrentDictionary<string, AudioRecorder> _recorders = new();
    /// <summary>
    /// Last status per stream id; entries are replaced but never removed here, so a stream keeps
    /// its Stopped or Error status after its recorder is gone.
    /// </summary>
    private readonly ConcurrentDictionary<string, AudioStreamStatus> _statuses = new();
    private readonly ConfigurationService _configService;
    private readonly LicenseService _licenseService;
    private bool _isRunning;

    public event EventHandler<AudioStreamStatus>? StatusChanged;
    public event EventHandler<RecordingSession>? RecordingCompleted;
    public event EventHandler<(string streamId, string error)>? ErrorOccurred;

    public AudioRecordingService(ConfigurationService configService, LicenseService? licenseService = null)
    {
        _configService = configService;
        _licenseService = licenseService ?? new LicenseService("https://api.licensing.example", ""); // Fallback
    }

    public void StartAll()
    {
        _isRunning = true;
        // Disabled streams are skipped; a stream already recording, or one over the license limit,
        // is refused by StartStream and only logged, and the loop goes on with the next stream.
        var streams = _configService.GetAllAudioStreams().Where(s => s.Enabled);
        
        foreach (var stream in streams)
        {
            StartStream(stream.Id);
        }
        
        Log.Information("Tous les flux actifs ont été démarrés");
    }

    public async Task StopAllAsync()
    {
        _isRunning = false;
        // Keys are copied first because each StopStream removes its entry from the dictionary
        // while the loop runs.
        var streamIds = _recorders.Keys.ToList();
        
        Log.Information("Arrêt de {Count} flux en cours", streamIds.Count);
        
        foreach (var streamId in streamIds)
        {
            try
            {
                Log.Information("Arrêt du flux : {StreamId}", streamId);
                var result = StopStream(streamId);
                Log.Information("Résultat arrêt flux {StreamId}: {Result}", streamId, result);
                // With N streams the loop takes at least N × 100 ms, e.g. about 1 s for 10
                // streams.
                await Task.Delay(100); // Petit délai entre chaque arrêt
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Erreur lors de l'arrêt du flux {StreamId}", streamId);
            }
        }
        
        Log.Information("Tous les flux ont été arrêtés");
    }

    public void StopAll()
    {
        // Blocks the caller until every stream in the snapshot has been stopped, including the 100
        // ms pauses.
        StopAllAsync().GetAwaiter().GetResult();
    }

    public bool StartStream(string streamId)
    {
        try
        {
            var config = _configService.GetAudioStream(streamId);
            if (config == null)
            {
                Log.Error("Configuration de flux introuvable : {StreamId}", streamId);
                return false;
            }

            // Only an id with a registered recorder counts as running; a stream whose last start
            // failed has been removed from _recorders and can be started again.
            if (_recorders.ContainsKey(streamId))
            {
                Log.Warning("Le flux {StreamName} est déjà en cours d'enregistrement", config.Name);
                return false;
            }

            // VÉRIFICATION DES LIMITES DE LICENCE
            var limits = _licenseService.GetCurrentLimits();
            var currentActiveStreams = _recorders.Count;

            // Example: with MaxStreams 2 and two recorders registered, Count 2 >= 2 refuses a
            // third start; the validity check below only chooses the wording of the message.
            if (currentActiveStreams >= limits.MaxStreams)
            {
                var licenseType = _licenseService.IsLicenseValid() ? "premium" : "gratuit";
                Log.Warning("⚠️ LIMITE ATTEINTE - Impossible de démarrer le flux {StreamName} : {ActiveCount}/{MaxStreams} flux actifs (mode {LicenseType})", 
                    config.Name, currentActiveStreams, limits.MaxStreams, licenseType);
                
                // Notifier l'utilisateur via l'événement d'erreur
                ErrorOccurred?.Invoke(this, (streamId, $"Limite de {limits.MaxStreams} flux atteinte en mode {licenseType}. Activez une licence pour enregistrer plus de flux."));
                
                return false;
            }

            // CreateDirectory also creates any missing parent folders of the output path.
            if (!Directory.Exists(config.OutputDirectory))
            {
                Directory.CreateDirectory(config.OutputDirectory);
            }

            var recorder = new AudioRecorder(config, this, _configService, _licenseService);
            // The recorder is registered before Start. Start logs a failure and sets the Error
            // status instead of throwing; the entry is then removed below and frees its slot.
            _recorders[streamId] = recorder;

            var status = new AudioStreamStatus
            {
                StreamId = streamId,
                StreamName = config.Name,
                State = RecordingState.Starting,
                StartedAt = DateTime.Now
            };
            // The Starting status is stored before recorder.Start, so the check after Start finds
            // an entry for this stream even if UpdateStatus replaced it during Start.
            _statuses[streamId] = status;

            recorder.Start();

            // The stored entry is read rather than the local status object because it may have
            // been replaced during Start; on Error the status stays recorded while the recorder is
            // removed and disposed.
            if (GetStreamStatus(streamId)?.State == RecordingState.Error)
            {
                _recorders.TryRemove(streamId, out _);
                recorder.Dispose();
                return false;
            }
            
            Log.Information("Flux démarré : {StreamName} ({StreamId})", config.Name, streamId);
            OnStatusChanged(status);
            
            return true;
        }
        catch (Exception ex)
        {
            // Exceptions from any step, including the config lookup and directory creation, are
            // logged, raised through ErrorOccurred and turned into false.
            Log.Error(ex, "Erreur lors du démarrage du flux {StreamId}", streamId);
            OnError(streamId, ex.Message);
            return false;
        }
    }

    public bool StopStream(string streamId)
    {
        try
        {
            // TryRemove does the lookup and removal in one step, so of two concurrent stops for
            // the same id only one gets the recorder and the other returns false.
            if (!_recorders.TryRemove(streamId, out var recorder))
            {
                Log.Warning("Tentative d'arrêt d'un flux non actif : {StreamId}", streamId);
                return false;
            }

            recorder.Stop();
            recorder.Dispose();

            if (_statuses.TryGetValue(streamId, out var status))
            {
                // The status object is changed in place, so anyone holding it sees Stopped.
                status.State = RecordingState.Stopped;
                OnStatusChanged(status);
            }

            Log.Information("Flux arrêté : {StreamId}", streamId);
            return true;
        }
        catch (Exception ex)
        {
            // A failure in Stop or Dispose is logged and returns false; the recorder has already
            // left _recorders, so its slot is free.
            Log.Error(ex, "Erreur lors de l'arrêt du flux {StreamId}", streamId);
            return false;
        }
    }

    public AudioStreamStatus? GetStreamStatus(string streamId)
    {
        return _statuses.TryGetValue(streamId, out var status) ? status : null;
    }

    public List<AudioStreamStatus> GetAllStatuses()
    {
        return _statuses.Values.ToList();
    }

    internal void UpdateStatus(AudioStreamStatus status)
    {
        // Adds the entry if the stream has none, otherwise replaces it, then raises StatusChanged.
        _statuses[status.StreamId] = status;
        OnStatusChanged(status);
    }

    internal void NotifyRecordingCompleted(RecordingSession session)
    {
        RecordingCompleted?.Invoke(this, session);
    }

    internal void NotifyError(string streamId, string error)
    {
        OnError(streamId, error);
    }

    private void OnStatusChanged(AudioStreamStatus status)
    {
        StatusChanged?.Invoke(this, status);
    }

    private void OnError(string streamId, string error)
    {
        ErrorOccurred?.Invoke(this, (streamId, error));
    }

    public void Dispose()
    {
        // Disposing stops every stream synchronously.
        StopAll();
    }
}
