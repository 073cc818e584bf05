/*
 * Publishes a snapshot of every recording stream and of the current license state to a JSON file
 * every two seconds, and lets other code read the stream part back. A timer started in the
 * constructor drives SyncStatus. That method gathers statuses from AudioRecordingService, builds
 * license data from LicenseService or from free defaults, and replaces the file through a
 * temporary copy. The static ReadStatus needs no instance; it prefers the path set by
 * SetStatusFilePath over its own argument and rebuilds AudioStreamStatus objects from the numeric
 * state value. Dispose stops the timer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AudioLogger.Core.Models;
using Newtonsoft.Json;
using Serilog;

namespace AudioLogger.Core.Services;

/// <summary>
/// Service de synchronisation du statut entre Core Service et Status Service
/// Écrit périodiquement le statut dans un fichier partagé
/// </summary>
public class StatusSyncService : IDisposable
{
    /// <summary>
    /// The relative default status.json resolves against the process working directory; the static
    /// global path is separate, and the constructor does not set it.
    /// </summary>
    private readonly string _statusFilePath;
    /// <summary>
    /// Fires one second after construction and then every two seconds, on thread-pool threads.
    /// </summary>
    private readonly System.Threading.Timer _syncTimer;
    private readonly AudioRecordingService _recordingService;
    private readonly LicenseService? _licenseService;
    private bool _disposed;

    // Chemin global partagé entre tous les services (statique pour être accessible partout)
    private static string? _globalStatusFilePath;

    /// <summary>
    /// Obtient le chemin global du fichier de statut
    /// </summary>
    public static string? GetStatusFilePath()
    {
        return _globalStatusFilePath;
    }

    public StatusSyncService(AudioRecordingService recordingService, string statusFilePath = "status.json", LicenseService? licenseService = null)
    {
        _recordingService = recordingService;
        _statusFilePath = statusFilePath;
        _licenseService = licenseService;

        // Synchronisation toutes les 2 secondes
        _syncTimer = new System.Threading.Timer(SyncStatus, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2));
        
        Log.Information("StatusSyncService initialisé avec {FilePath}", _statusFilePath);
    }

    private void SyncStatus(object? state)
    {
        try
        {
            var statuses = _recordingService.GetAllStatuses();
            LicenseStatusInfo licenseStatus;

            // 🔄 RE-VÉRIFIER la licence dynamiquement (au cas où elle aurait été activée entre-temps)
            if (_licenseService != null)
            {
                // Forcer la re-vérification en appelant GetCurrentLimits ET IsLicenseValid
                // ce qui va déclencher la re-vérification périodique si nécessaire
                var currentLimits = _licenseService.GetCurrentLimits();
                // GetCurrentLimits, called just before, may start LicenseService's background
                // recheck; that runs asynchronously, so its result shows up in a later tick, not
                // this one.
                var isValid = _licenseService.IsLicenseValid();
                var cachedLicense = _licenseService.GetCachedLicense();

                // LicenseType falls back to "free" when no license is cached, for example after a
                // recheck has cleared it.
                licenseStatus = new LicenseStatusInfo
                {
                    IsLicensed = isValid,
                    MaxStreams = currentLimits.MaxStreams,
                    MaxRecordingMinutes = currentLimits.MaxRecordingMinutes,
                    LicenseType = cachedLicense?.Type ?? "free",
                    ExpiresAt = cachedLicense?.ExpiresAt
                };
            }
            else
            {
                // Pas de LicenseService disponible - utiliser les limites FREE par défaut
                licenseStatus = new LicenseStatusInfo
                {
                    IsLicensed = false,
                    MaxStreams = 2,
                    MaxRecordingMinutes = 45,
                    LicenseType = "free",
                    ExpiresAt = null
                };
            }

            // State is written twice: as the enum name for human readers and as its integer, which
            // ReadStatus uses to rebuild the enum.
            var syncData = new
            {
                Timestamp = DateTime.Now,
                License = licenseStatus,
                Statuses = statuses.Select(s => new
                {
                    s.StreamId,
                    s.StreamName,
                    State = s.State.ToString(),
                    StateValue = (int)s.State,
                    s.CurrentFile,
                    s.CurrentFileSizeBytes,
                    s.StartedAt,
                    s.LastError
                }).ToList()
            };

            var json = JsonConvert.SerializeObject(syncData, Formatting.Indented);
            
            // Écrire dans un fichier temporaire puis renommer (atomic write)
            var tempPath = _statusFilePath + ".tmp";
            // The full JSON goes to a .tmp sibling first and is then moved over the target, so
            // readers get the previous file or the complete new one rather than a half-written
            // one.
            File.WriteAllText(tempPath, json);
            File.Move(tempPath, _statusFilePath, overwrite: true);
        }
        catch (Exception ex)
        {
            // Errors are logged and that tick is dropped; the timer keeps running, and the next
            // tick tries again.
            Log.Error(ex, "Erreur lors de la synchronisation du statut");
        }
    }

    /// <summary>
    /// Définit le chemin du fichier de statut partagé
    /// </summary>
    public static void SetStatusFilePath(string statusFilePath)
    {
        // Affects every later ReadStatus call in the process and takes precedence over any path
        // argument.
        _globalStatusFilePath = statusFilePath;
        Log.Information("Chemin global du fichier de statut défini : {FilePath}", statusFilePath);
    }

    /// <summary>
    /// Lit le statut depuis le fichier partagé
    /// </summary>
    public static List<AudioStreamStatus>? ReadStatus(string? statusFilePath = null)
    {
        try
        {
            // The global path wins, then the argument, then status.json; for example, with a
            // global path set, ReadStatus("other.json") still reads the global file.
            var path = _globalStatusFilePath ?? statusFilePath ?? "status.json";
            if (!File.Exists(path))
            {
                Log.Warning("Fichier de statut non trouvé : {FilePath}", path);
                return null;
            }

            var json = File.ReadAllText(path);
            var statusData = JsonConvert.DeserializeObject<StatusData>(json);

            // Only Statuses is used to build the result; the License section and the Timestamp in
            // the file are ignored here.
            if (statusData?.Statuses == null)
                return null;

            // A null stream id or name becomes an empty string; StateValue is cast to
            // RecordingState with no range check, so an unknown number yields an unnamed enum
            // value.
            return statusData.Statuses.Select(s => new AudioStreamStatus
            {
                StreamId = s.StreamId ?? string.Empty,
                StreamName = s.StreamName ?? string.Empty,
                State = (RecordingState)s.StateValue,
                CurrentFile = s.CurrentFile,
                CurrentFileSizeBytes = s.CurrentFileSizeBytes,
                StartedAt = s.StartedAt,
                LastError = s.LastError
            }).ToList();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erreur lors de la lecture du statut");
            return null;
        }
    }

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (!_disposed)
        {
            _syncTimer?.Dispose();
            _disposed = true;
            Log.Information("StatusSyncService disposé");
        }
    }

    /// <summary>
    /// Private mirror of the anonymous object written by SyncStatus; its property names must stay
    /// in step with that object for the read to fill them.
    /// </summary>
    private class StatusData
    {
        public DateTime Timestamp { get; set; }
        public List<StatusItem>? Statuses { get; set; }
    }

    private class StatusItem
    {
        public string? StreamId { get; set; }
        public string? StreamName { get; set; }
        public string? State { get; set; }
        public int StateValue { get; set; }
        public string? CurrentFile { get; set; }
        public long CurrentFileSizeBytes { get; set; }
        public DateTime? StartedAt { get; set; }
        public string? LastError { get; set; }
    }
}
