/*
 * Records one configured audio source into a series of files: a sound-card capture (MME, WASAPI
 * capture or WASAPI loopback, chosen from a prefix in the device name) goes through a WAV or MP3
 * writer, while an HTTP stream is copied byte for byte to disk on a background task. Start picks
 * the source under _lock, then arms a max-duration timer from the license limits, and the
 * sound-card paths also arm a rotation timer. Stop clears _isRecording, cancels the token,
 * disposes the timers and capture, and closes the current file under _writerLock. Rotation swaps
 * writers under both locks while OnDataAvailable writes buffers under _writerLock. Each finished
 * file is reported to AudioRecordingService as a RecordingSession, and progress and errors as
 * AudioStreamStatus.
 */
using System.IO;
using NAudio.Wave;
using NAudio.CoreAudioApi;
using NAudio.Lame;
using AudioLogger.Core.Models;
using Serilog;

namespace AudioLogger.Core.Services;

/// <summary>
/// One instance drives one configured stream. After Stop, _isRecording is false again, so Start can
/// be called once more and builds a new source, token and timers.
/// </summary>
public class AudioRecorder : IDisposable
{
    /// <summary>
    /// The configuration is changed in place: DetectStreamInfo rewrites Bitrate and LastModified
    /// when an MP3 stream announces a different bitrate.
    /// </summary>
    private readonly AudioStreamConfig _config;
    private readonly AudioRecordingService _service;
    
    /// <summary>
    /// Set only by the sound-card paths. StartNewRecordingFile reads its WaveFormat, so it must be
    /// assigned before the first file is created. Stop and a failed MME start reset it to null.
    /// </summary>
    private IWaveIn? _waveIn = null;
    /// <summary>
    /// Only one of the two writers is non-null at a time: StartNewRecordingFile closes both and
    /// then creates one, chosen by _config.Format.
    /// </summary>
    private WaveFileWriter? _waveWriter;
    private LameMP3FileWriter? _mp3Writer;
    /// <summary>
    /// Path of the file in progress. The HTTP loop sets it per connection and StartNewRecordingFile
    /// sets it per sound-card file. CloseCurrentFile clears it once the file has been reported.
    /// </summary>
    private string? _currentFilePath;
    /// <summary>
    /// Start of the current file. It is used as StartTime in the reported session and as the base
    /// for CurrentRecordingDuration in status updates.
    /// </summary>
    private DateTime _recordingStartTime;
    
    /// <summary>
    /// Periodic timer whose period is RecordingDurationMinutes; only the sound-card paths create
    /// it.
    /// </summary>
    private Timer? _rotationTimer;
    /// <summary>
    /// One-shot timer, created only when the license limits set a finite duration.
    /// </summary>
    private Timer? _maxDurationTimer;
    /// <summary>
    /// Written only under _lock, but the HTTP loop reads it without the lock between reads, so a
    /// Stop is seen at the next check.
    /// </summary>
    private bool _isRecording;
    /// <summary>
    /// A fresh source per Start; its token is passed to every read and write of the HTTP copy, so
    /// Stop can interrupt a blocked read.
    /// </summary>
    private CancellationTokenSource? _cancellationTokenSource;
    private readonly ConfigurationService _configService;
    private readonly LicenseService _licenseService;
    /// <summary>
    /// Serializes Start, Stop, rotation ticks and the max-duration callback. _writerLock is always
    /// taken inside it, never the other way round.
    /// </summary>
    private readonly object _lock = new object();
    /// <summary>
    /// Held while a buffer is written and while a writer is closed or swapped, so the capture
    /// thread never writes to a writer that rotation or Stop is disposing. Only taken after _lock.
    /// </summary>
    private readonly object _writerLock = new object();

    public AudioRecorder(AudioStreamConfig config, AudioRecordingService service, 
        ConfigurationService configService, LicenseService licenseService)
    {
        _config = config;
        _service = service;
        _configService = configService;
        _licenseService = licenseService;
    }

    /// <summary>
    /// Start does nothing if already recording. A failure while starting the source is caught here
    /// and turned into an Error status, not rethrown; _isRecording then stays false, so a later
    /// Start can try again.
    /// </summary>
    public void Start()
    {
        lock (_lock)
        {
            if (_isRecording) return;

            try
            {
                // A cancelled token source stays cancelled, so each run needs a new one before the
                // source starts.
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = new CancellationTokenSource();

                if (_config.SourceType == AudioSourceType.SoundCard)
                {
                    StartSoundCardRecording();
                }
                else if (_config.SourceType == AudioSourceType.Icecast || 
                         _config.SourceType == AudioSourceType.DirectUrl)
                {
                    // Returns at once; the download runs on the thread pool and waits on _lock
                    // until this method finishes.
                    StartStreamRecording();
                }

                // The flag is set only after the source has started. The HTTP loop runs on the
                // thread pool and checks this flag, but it cannot observe the flag before this
                // lock is released, because it takes the same lock before its first check.
                _isRecording = true;
                // The status goes out before the license timer is armed. If the source start
                // throws, neither happens, because control jumps to the catch below.
                UpdateStatus(RecordingState.Recording);
                
                // Timer pour arrêt automatique (mode gratuit : 45 minutes max)
                SetupMaxDurationTimer();
            }
            catch (Exception ex)
            {
                // The exception is logged and reported through UpdateStatus, which also forwards
                // the message to NotifyError.
                Log.Error(ex, "Erreur lors du démarrage de l'enregistrement pour {StreamName}", _config.Name);
                UpdateStatus(RecordingState.Error, ex.Message);
            }
        }
    }

    /// <summary>
    /// Routes by the tag at the front of DeviceName. "[WASAPI-LOOPBACK] Speakers" goes to loopback;
    /// "[WASAPI] Microphone" goes to capture. "[WASAPI-LOOPBACK]" does not start with "[WASAPI]"
    /// because a '-' follows "WASAPI", so the two tests never both match. Any other name, or an
    /// empty one, uses MME.
    /// </summary>
    private void StartSoundCardRecording()
    {
        try
        {
            // Déterminer le mode d'enregistrement basé sur le nom du périphérique
            bool isLoopbackMode = !string.IsNullOrEmpty(_config.DeviceName) && 
                                  _config.DeviceName.Contains("[WASAPI-LOOPBACK]");
            // Loopback is tested with Contains and capture with StartsWith, so a capture tag
            // elsewhere in the name falls through to MME.
            bool isCaptureMode = !string.IsNullOrEmpty(_config.DeviceName) && 
                                 _config.DeviceName.StartsWith("[WASAPI]");
            
            if (isLoopbackMode)
            {
                Log.Information("🔊 Mode LOOPBACK détecté - Enregistrement de la sortie audio : {DeviceName}", 
                    _config.DeviceName);
                // Each WASAPI path does its own setup and returns, so the MME setup below is
                // skipped.
                StartWasapiLoopbackRecording();
                return;
            }
            
            if (isCaptureMode)
            {
                Log.Information("🎤 Mode WASAPI Capture détecté - Enregistrement de l'entrée audio : {DeviceName}", 
                    _config.DeviceName);
                StartWasapiCaptureRecording();
                return;
            }
            
            // Mode MME classique
            Log.Information("🎤 Mode MME détecté - Enregistrement depuis carte son : {DeviceName}", 
                _config.DeviceName ?? "Device 0");
            
            // MME capture always records 44.1 kHz 16-bit stereo, set here rather than taken from
            // the device.
            var waveInEvent = new WaveInEvent();
            
            // Trouver le device ID depuis le nom
            int deviceNumber = ParseDeviceNumber(_config.DeviceName);
            // For example, "Device 3 (USB Audio)" selects device 3; a name without "Device n"
            // selects device 0.
            waveInEvent.DeviceNumber = deviceNumber;
            waveInEvent.WaveFormat = new WaveFormat(44100, 2);
            
            // Assigned before StartNewRecordingFile so the writer is created with this capture's
            // WaveFormat.
            _waveIn = waveInEvent;
            _waveIn.DataAvailable += OnDataAvailable;
            _waveIn.RecordingStopped += OnRecordingStopped;
            
            // The writer must exist before StartRecording, otherwise the first buffers would find
            // no writer and be dropped by OnDataAvailable.
            StartNewRecordingFile();
            _waveIn.StartRecording();
            
            // Armed only after capture has started; the first rotation comes one full interval
            // later.
            SetupRotationTimer();
        }
        catch (Exception ex)
        {
            // After cleanup the exception is rethrown to Start, which reports it as an Error
            // status.
            Log.Error(ex, "Erreur lors du démarrage de l'enregistrement depuis la carte son");
            // The capture already created and wired is released, so a new attempt makes its own.
            var capture = _waveIn;
            _waveIn = null;
            capture?.Dispose();
            throw;
        }
    }
    
    /// <summary>
    /// Finds the render endpoint whose name matches the configured one and records what it plays.
    /// Exceptions are logged and rethrown to Start.
    /// </summary>
    private void StartWasapiLoopbackRecording()
    {
        try
        {
            // Boucle retour, la sortie audio (Pavu Mix/Out)
            var enumerator = new MMDeviceEnumerator();
            // DeviceState.All also lists disabled or unplugged endpoints, so the match may not be
            // active; its State is logged for that reason.
            var devices = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.All);
            
            MMDevice? targetDevice = null;
            string deviceName = ExtractDeviceName(_config.DeviceName);
            
            // A match is a substring in either direction, and the first hit wins. An empty
            // extracted name matches the first endpoint, since every string contains the empty
            // string.
            foreach (var device in devices)
            {
                if (device.FriendlyName.Contains(deviceName) || 
                    deviceName.Contains(device.FriendlyName))
                {
                    targetDevice = device;
                    Log.Information("✅ Périphérique trouvé : {Name} (ID: {Id}, State: {State})", 
                        device.FriendlyName, 
                        device.ID,
                        device.State);
                    break;
                }
            }
            
            // Unlike the capture path, a missing loopback device is not an error; the default
            // multimedia render endpoint is used instead.
            if (targetDevice == null)
            {
                // Essayer le périphérique par défaut
                targetDevice = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                Log.Warning("⚠️ Périphérique non trouvé, utilisation du périphérique par défaut : {Name}", 
                    targetDevice.FriendlyName);
            }
            
            // Créer le WasapiLoopbackCapture avec le format natif du périphérique
            var loopbackCapture = new WasapiLoopbackCapture(targetDevice);
            // The capture keeps the endpoint's own mix format, and the writer is later created
            // with that same format, so no resampling happens between them.
            _waveIn = loopbackCapture;
            
            // Utiliser le format natif du périphérique (pas de conversion pour préserver la qualité)
            Log.Information("📊 Format audio natif WASAPI : {Format}", loopbackCapture.WaveFormat);
            Log.Information("   - Sample Rate: {Rate} Hz", loopbackCapture.WaveFormat.SampleRate);
            Log.Information("   - Bits per Sample: {Bits}", loopbackCapture.WaveFormat.BitsPerSample);
            Log.Information("   - Channels: {Channels}", loopbackCapture.WaveFormat.Channels);
            Log.Information("   - Encoding: {Encoding}", loopbackCapture.WaveFormat.Encoding);
            
            // Same handlers and same order as the MME path: writer first, then StartRecording,
            // then the rotation timer.
            _waveIn.DataAvailable += OnDataAvailable;
            _waveIn.RecordingStopped += OnRecordingStopped;
            
            StartNewRecordingFile();
            _waveIn.StartRecording();
            
            SetupRotationTimer();
            
            Log.Information("🎵 Enregistrement LOOPBACK démarré sur : {DeviceName}", targetDevice.FriendlyName);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erreur lors du démarrage de l'enregistrement WASAPI Loopback");
            throw;
        }
    }
    
    /// <summary>
    /// Same search as the loopback path, but on capture endpoints and with no default fallback: an
    /// unmatched name throws, and Start reports it as an error.
    /// </summary>
    private void StartWasapiCaptureRecording()
    {
        try
        {
            // Entrée microphone (WASAPI Capture)
            var enumerator = new MMDeviceEnumerator();
            var devices = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.All);
            
            MMDevice? targetDevice = null;
            string deviceName = ExtractDeviceName(_config.DeviceName);
            
            foreach (var device in devices)
            {
                if (device.FriendlyName.Contains(deviceName) || 
                    deviceName.Contains(device.FriendlyName))
                {
                    targetDevice = device;
                    Log.Information("✅ Périphérique trouvé : {Name} (ID: {Id}, State: {State})", 
                        device.FriendlyName, 
                        device.ID,
                        device.State);
                    break;
                }
            }
            
            if (targetDevice == null)
            {
                // The message carries the full configured name, tag included, rather than the
                // extracted part.
                throw new InvalidOperationException($"Impossible de trouver le périphérique de capture : {_config.DeviceName}");
            }
            
            // Créer le WasapiCapture avec le périphérique spécifique
            _waveIn = new WasapiCapture(targetDevice);
            _waveIn.DataAvailable += OnDataAvailable;
            _waveIn.RecordingStopped += OnRecordingStopped;
            
            StartNewRecordingFile();
            // WasapiCapture is not given a format, so StartNewRecordingFile takes whatever format
            // the capture reports.
            _waveIn.StartRecording();
            
            SetupRotationTimer();
            
            Log.Information("🎤 Enregistrement WASAPI Capture démarré sur : {DeviceName}", targetDevice.FriendlyName);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erreur lors du démarrage de l'enregistrement WASAPI Capture");
            throw;
        }
    }

    /// <summary>
    /// Takes the first "Device" followed by whitespace and digits. "Device 2 (USB)" gives 2. A null
    /// or empty name, no match, or digits too long for an int (TryParse fails) all give 0.
    /// </summary>
    private int ParseDeviceNumber(string? deviceName)
    {
        // Extraire le numéro de device depuis le nom (ex: "Device 0 (USB Audio)")
        if (string.IsNullOrEmpty(deviceName)) return 0;
        
        var match = System.Text.RegularExpressions.Regex.Match(deviceName, @"Device\s+(\d+)");
        if (match.Success && int.TryParse(match.Groups[1].Value, out int deviceNumber))
        {
            return deviceNumber;
        }
        
        return 0; // Device par défaut
    }
    
    /// <summary>
    /// Strips the tag and the trailing description so the rest can be matched against endpoint
    /// names. "[WASAPI] Microphone (USB Audio)" gives "Microphone". Only the part from the last '('
    /// is cut, so "A (B (C))" gives "A (B".
    /// </summary>
    private string ExtractDeviceName(string? fullDeviceName)
    {
        // Exemple : "[WASAPI-LOOPBACK] Pavu Mix (Drivers (High Definition Audio Device))"
        // N'en extraire que "Pavu Mix"
        if (string.IsNullOrEmpty(fullDeviceName)) return string.Empty;
        
        // Retirer les préfixes [WASAPI-LOOPBACK], [WASAPI], [MME]
        string name = fullDeviceName;
        
        // Retirer [MODE]
        int bracketEnd = name.IndexOf(']');
        // The test is > 0, so a ']' at position 0 is left in place; a normal tag like "[WASAPI]"
        // ends past position 0 and is removed.
        if (bracketEnd > 0)
        {
            name = name.Substring(bracketEnd + 1).Trim();
        }
        
        // Retirer "(Source Description)" ou "(Device Description)"
        int parenthesisStart = name.LastIndexOf('(');
        // A '(' at position 0 is not cut, so a name that begins with a parenthesis is kept whole.
        if (parenthesisStart > 0)
        {
            name = name.Substring(0, parenthesisStart).Trim();
        }
        
        // Retirer "[XXX]"
        int squareBracket = name.LastIndexOf('[');
        // Any '[' left after the other cuts, except at position 0, is removed along with
        // everything after it.
        if (squareBracket > 0)
        {
            name = name.Substring(0, squareBracket).Trim();
        }
        
        return name;
    }

    /// <summary>
    /// Fire-and-forget: the task is not awaited or stored. Failures inside are handled by
    /// RecordHttpStreamAsync's own catch blocks.
    /// </summary>
    private void StartStreamRecording()
    {
        // Démarrer l'enregistrement depuis un flux HTTP
        _ = Task.Run(async () =>
        {
            await RecordHttpStreamAsync();
        });
    }

    /// <summary>
    /// The outer loop makes one connection and one file per pass. The inner loop copies the body
    /// until Stop, until RecordingDurationMinutes have passed, or until the server ends the stream.
    /// While _isRecording stays true, each pass ends by reconnecting, either as a rotation or after
    /// an error.
    /// </summary>
    private async Task RecordHttpStreamAsync()
    {
        // Waits until Start, which holds the lock, has set _isRecording.
        lock (_lock) { }

        try
        {
            Log.Information("Démarrage de l'enregistrement HTTP pour {StreamName}", _config.Name);
            
            // One client serves every reconnect and is disposed when the loop ends.
            using var client = new HttpClient();
            client.Timeout = TimeSpan.FromSeconds(30);
            
            // Read without the lock; Stop's write is seen at the next check.
            while (_isRecording)
            {
                string? currentFile = null;
                try
                {
                    Log.Debug("Connexion au flux {Url}", _config.SourceUrl);
                    // ResponseHeadersRead returns as soon as the headers arrive, so the endless
                    // body of a live stream is read through the stream below instead of being
                    // buffered first.
                    using var response = await client.GetAsync(_config.SourceUrl, HttpCompletionOption.ResponseHeadersRead);
                    // A non-success status throws, and while recording this goes to the reconnect
                    // branch.
                    response.EnsureSuccessStatusCode();
                    
                    // Détecter les caractéristiques du flux
                    DetectStreamInfo(response);
                    
                    Log.Information("Connecté au flux avec succès");
                    
                    // Créer un nouveau fichier pour cet enregistrement
                    _recordingStartTime = DateTime.Now;
                    // A fresh timestamp per connection, so each reconnect or rotation gets its own
                    // file name.
                    var fileName = GenerateFileName(_recordingStartTime);
                    currentFile = Path.Combine(_config.OutputDirectory, fileName);
                    // Shared with UpdateStreamStatus and CloseCurrentFile; set before the file is
                    // opened, so status updates already carry the new path.
                    _currentFilePath = currentFile;
                    
                    Log.Information("Enregistrement dans : {FilePath}", currentFile);
                    
                    // Créer le dossier si nécessaire
                    var directory = Path.GetDirectoryName(currentFile);
                    // Only a missing folder is created; an empty directory part (a bare file name)
                    // skips this.
                    if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                    {
                        Log.Information("Création du dossier : {Directory}", directory);
                        Directory.CreateDirectory(directory);
                    }
                    
                    using var stream = await response.Content.ReadAsStreamAsync();
                    
                    // Enregistrer le flux dans un fichier avec écriture directe (Direct Write)
                    var buffer = new byte[8192];
                    // The rotation clock for this file; it is kept apart from _recordingStartTime,
                    // which feeds the reported StartTime.
                    var recordingStart = DateTime.Now;
                    long totalBytesWritten = 0;
                    
                    Log.Debug("Début de l'écriture dans le fichier");
                    
                    // FileMode.Create truncates the file. GenerateFileName keys names by the
                    // second the file starts, so each file gets its own name.
                    using (var fileStream = new FileStream(currentFile, FileMode.Create, FileAccess.Write, FileShare.Read))
                    {
                        // With RecordingDurationMinutes = 60, the loop stops once 60 minutes have
                        // passed. The file is then closed and reported, and after a 1-second pause
                        // the outer loop reconnects and opens the next file. The time is checked
                        // only between reads, so a blocked read can make a file run longer.
                        while (_isRecording && (DateTime.Now - recordingStart).TotalMinutes < _config.RecordingDurationMinutes)
                        {
                            // Vérification supplémentaire pour arrêt immédiat
                            if (!_isRecording)
                            {
                                Log.Information("⏸️ Arrêt demandé pendant la lecture du flux {StreamName}", _config.Name);
                                break;
                            }
                            
                            // Stop's Cancel ends a pending read with OperationCanceledException,
                            // which the filtered catch below handles as a user stop.
                            var bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, 
                                _cancellationTokenSource?.Token ?? CancellationToken.None);
                            
                            // Zero bytes means the server closed the body. The file is closed and
                            // reported like a rotation, and the outer loop reconnects if still
                            // recording.
                            if (bytesRead == 0)
                            {
                                Log.Warning("Aucune donnée reçue du flux, fin du stream");
                                break; // Fin du stream
                            }
                            
                            await fileStream.WriteAsync(buffer, 0, bytesRead, 
                                _cancellationTokenSource?.Token ?? CancellationToken.None);
                            
                            totalBytesWritten += bytesRead;
                            // A status update for every chunk read, at most 8192 bytes each.
                            UpdateStreamStatus(totalBytesWritten);
                        }
                        
                        Log.Debug("Sortie de la boucle de lecture - _isRecording={IsRecording}", _isRecording);
                        
                        // Flush avant fermeture
                        Log.Debug("Flush du fichier avant fermeture");
                        // Flushed inside the using block so every buffered byte is on disk before
                        // the file is closed and reported.
                        await fileStream.FlushAsync();
                        Log.Debug("Fichier écrit : {Size} bytes", totalBytesWritten);
                    }
                    
                    // Attendre que Windows libère le fichier
                    Log.Debug("FileStream fermé, attente de libération du fichier");
                    // A 300 ms pause after closing, before the file is reported.
                    await Task.Delay(300);
                    
                    Log.Debug("Appel de NotifyRecordingCompleted pour {FilePath}", currentFile);
                    // The size reported is the byte count written in this pass, not a size read
                    // back from disk.
                    NotifyRecordingCompleted(currentFile, totalBytesWritten);
                    
                    // Rotation toutes les X minutes (défaut: 60 minutes)
                    // Mais pas de rotation si arrêt demandée
                    if (_isRecording)
                    {
                        // The response is disposed at the end of this try block, so each rotation
                        // opens a new HTTP request.
                        Log.Information("Rotation automatique dans 1 seconde");
                        await Task.Delay(1000);
                    }
                    else
                    {
                        Log.Information("⏸️ Arrêt demandé, pas de rotation - Sortie de la boucle");
                        // A stop seen after a file closed normally ends the task here; that file
                        // has already been reported above.
                        break;
                    }
                }
                // Only a stop clears the flag; the client's 30-second timeout also ends in an
                // OperationCanceledException and goes to the reconnect branch below.
                catch (OperationCanceledException) when (!_isRecording)
                {
                    // The filter reads _isRecording when the exception is caught, so a
                    // cancellation counts as a user stop only once Stop has cleared the flag.
                    Log.Information("⏸️ Enregistrement annulé par l'utilisateur pour {StreamName}", _config.Name);
                    // The file in progress, already closed by its using block, is reported as completed.
                    if (currentFile != null)
                    {
                        // The byte counter is out of scope here, so the size is read from the file
                        // on disk.
                        NotifyRecordingCompleted(currentFile, new FileInfo(currentFile).Length);
                    }
                    break;
                }
                catch (Exception ex) when (_isRecording)
                {
                    // Any failure while still recording sets the Reconnecting status, waits
                    // ReconnectDelaySeconds and loops to reconnect.
                    Log.Error(ex, "Erreur lors de l'enregistrement du flux {StreamName}, reconnexion dans {Delay}s", 
                        _config.Name, _config.ReconnectDelaySeconds);
                    UpdateStatus(RecordingState.Reconnecting, ex.Message);
                    // The delay does not use the token, so a Stop during it takes effect when the
                    // delay ends and the while condition is checked again.
                    await Task.Delay(TimeSpan.FromSeconds(_config.ReconnectDelaySeconds));
                }
                catch (Exception) when (!_isRecording)
                {
                    // Exception capturée mais _isRecording est false = arrêt demandé, pas de rotation
                    Log.Information("⏸️ Exception capturée mais arrêt demandé, sortie normale pour {StreamName}", _config.Name);
                    // Any other exception after a stop ends the loop without a retry.
                    break;
                }
                
                // A stop that cancels a read mid-file reports the file from the catch above.
                currentFile = null;
            }
            
            // Reached when the loop ends, whether by a stop or by a break.
            Log.Information("Enregistrement HTTP terminé pour {StreamName}", _config.Name);
        }
        catch (Exception ex)
        {
            // Only exceptions outside the per-connection try reach here. They set the Error
            // status, and the task ends without retrying.
            Log.Error(ex, "Erreur fatale lors de l'enregistrement du flux {StreamName}", _config.Name);
            UpdateStatus(RecordingState.Error, ex.Message);
        }
    }
    
    /// <summary>
    /// HTTP counterpart of CompleteCurrentRecording. The size comes from the caller, and exceptions
    /// are logged and swallowed rather than rethrown.
    /// </summary>
    private void NotifyRecordingCompleted(string filePath, long fileSize)
    {
        try
        {
            Log.Debug("NotifyRecordingCompleted pour {FilePath}", filePath);
            // StartTime is the _recordingStartTime set when this file's connection was made.
            var session = new RecordingSession
            {
                StreamId = _config.Id,
                StreamName = _config.Name,
                FilePath = filePath,
                FileName = Path.GetFileName(filePath),
                StartTime = _recordingStartTime,
                EndTime = DateTime.Now,
                FileSizeBytes = fileSize,
                Format = _config.Format,
                Bitrate = _config.Bitrate,
                IsCompleted = true
            };
            
            _service.NotifyRecordingCompleted(session);
            // 5,242,880 bytes is logged as 5.00 MB.
            Log.Information("✓ Enregistrement complété : {FileName} ({SizeMB:F2} MB)", 
                session.FileName, session.FileSizeBytes / (1024.0 * 1024.0));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erreur dans NotifyRecordingCompleted");
        }
    }

    /// <summary>
    /// Runs on the capture thread for each buffer. If no writer exists, such as after Stop has
    /// closed the file, the buffer is dropped.
    /// </summary>
    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        if (e.BytesRecorded > 0)
        {
            // The status goes out once the lock is released: its handlers may wait for the UI
            // thread, which can itself be in Stop waiting for this lock.
            long? length = null;
            lock (_writerLock)
            {
                // Only one writer exists at a time, so this order only picks whichever one is
                // open.
                if (_waveWriter != null)
                {
                    _waveWriter.Write(e.Buffer, 0, e.BytesRecorded);
                    length = _waveWriter.Length;
                }
                else if (_mp3Writer != null)
                {
                    _mp3Writer.Write(e.Buffer, 0, e.BytesRecorded);
                    length = _mp3Writer.Length;
                }
            }
            // Reports the length the active writer returns after this write.
            if (length.HasValue) UpdateStreamStatus(length.Value);
        }
    }

    /// <summary>
    /// A normal stop passes a null exception and does nothing. A device error only sets the Error
    /// status; the flag and writer stay as they are until Stop.
    /// </summary>
    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        if (e.Exception != null)
        {
            Log.Error(e.Exception, "Enregistrement arrêté avec erreur pour {StreamName}", _config.Name);
            UpdateStatus(RecordingState.Error, e.Exception.Message);
        }
    }

    /// <summary>
    /// Called once by each sound-card start, with no writer open yet, and by each rotation tick.
    /// Each call closes and reports the previous file, then sets a new path and start time, creates
    /// the folder, and opens a writer. For HTTP sources it only sets the path and start time.
    /// </summary>
    private void StartNewRecordingFile()
    {
        Log.Debug("StartNewRecordingFile appelé - Type de source: {SourceType}", _config.SourceType);
        
        // Fermer l'ancien fichier si ouvert
        if (_config.SourceType == AudioSourceType.SoundCard)
        {
            if (_waveWriter != null)
            {
                try 
                { 
                    Log.Debug("Fermeture du WAV writer précédent");
                    // Disposing the writer finishes the file on disk before its size is measured
                    // below.
                    _waveWriter.Flush(); 
                    _waveWriter.Dispose();
                    _waveWriter = null;
                    
                    // Attendre que Windows libère le fichier
                    System.Threading.Thread.Sleep(100);
                    
                    // Notifier la fin de l'enregistrement précédent
                    if (_currentFilePath != null)
                    {
                        Log.Debug("Appel CompleteCurrentRecording pour: {FilePath}", _currentFilePath);
                        // Must run before _currentFilePath and _recordingStartTime are replaced
                        // below, so the session describes the file just closed.
                        CompleteCurrentRecording();
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Erreur lors de la fermeture du writer WAV");
                }
            }
            if (_mp3Writer != null)
            {
                try 
                { 
                    Log.Debug("Fermeture du MP3 writer précédent");
                    _mp3Writer.Flush(); 
                    _mp3Writer.Dispose();
                    _mp3Writer = null;
                    
                    // Attendre que Windows libère le fichier
                    System.Threading.Thread.Sleep(100);
                    
                    // Notifier la fin de l'enregistrement précédent
                    if (_currentFilePath != null)
                    {
                        Log.Debug("Appel CompleteCurrentRecording pour: {FilePath}", _currentFilePath);
                        CompleteCurrentRecording();
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Erreur lors de la fermeture du writer MP3");
                }
            }
        }

        // Créer un nouveau fichier
        _recordingStartTime = DateTime.Now;
        // Each file name carries its own start time, so each rotation writes to a new name.
        var fileName = GenerateFileName(_recordingStartTime);
        _currentFilePath = Path.Combine(_config.OutputDirectory, fileName);

        Log.Information("Création d'un nouveau fichier : {FilePath}", _currentFilePath);

        // Créer le dossier si nécessaire
        var directory = Path.GetDirectoryName(_currentFilePath);
        // Only a missing folder is created; an empty directory part skips this.
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            Log.Information("Création du dossier : {Directory}", directory);
            Directory.CreateDirectory(directory);
        }

        if (_config.SourceType == AudioSourceType.SoundCard)
        {
            // Utiliser le format natif du device pour ÉVITER les artefacts sonores
            WaveFormat targetFormat;
            
            // On start, _waveIn is assigned before this call, so the native format is used. The
            // 44.1 kHz stereo fallback applies only when no capture exists.
            if (_waveIn != null && _waveIn.WaveFormat != null)
            {
                // Utiliser le format natif du device (PAS DE CONVERSION = QUALITÉ PARFAITE)
                targetFormat = _waveIn.WaveFormat;
                Log.Information("📊 Utilisation du format natif du périphérique : {Format}", targetFormat);
                Log.Information("   - Sample Rate: {Rate} Hz, Bits: {Bits}, Channels: {Channels}, Encoding: {Encoding}", 
                    targetFormat.SampleRate, targetFormat.BitsPerSample, targetFormat.Channels, targetFormat.Encoding);
            }
            else
            {
                // Fallback sur format par défaut si device non initialisé
                targetFormat = new WaveFormat(44100, 2);
                Log.Warning("⚠️ Format natif non disponible, utilisation du format par défaut : {Format}", targetFormat);
            }
            
            try
            {
                if (_config.Format == AudioFormat.MP3)
                {
                    Log.Debug("Création du MP3 writer avec format natif");
                    // The MP3 encoder gets the capture's format and the configured Bitrate, which
                    // DetectStreamInfo never changes for sound-card sources.
                    _mp3Writer = new LameMP3FileWriter(_currentFilePath, targetFormat, _config.Bitrate);
                }
                else
                {
                    Log.Debug("Création du WAV writer avec format natif");
                    _waveWriter = new WaveFileWriter(_currentFilePath, targetFormat);
                }
                
                Log.Information("✅ Writer créé avec succès avec le format natif");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Erreur lors de la création du fichier {FilePath}", _currentFilePath);
                // Rethrown to the caller: Start's catch on startup, or the rotation tick.
                throw;
            }
        }
    }

    /// <summary>
    /// Stop's file-closing step, run under both locks. It returns early for HTTP sources, whose
    /// task closes and reports its own file. Exceptions are logged and not rethrown.
    /// </summary>
    private void CloseCurrentFile()
    {
        try
        {
            Log.Debug("CloseCurrentFile appelé - SourceType: {SourceType}", _config.SourceType);
            
            // Pour HTTP streams, pas de writer à fermer (écriture directe)
            if (_config.SourceType != AudioSourceType.SoundCard)
            {
                Log.Debug("Flux HTTP détecté, pas de fermeture de writer nécessaire");
                return;
            }
            
            // Fermer le writer et TOUJOURS notifier la fin d'enregistrement
            if (_waveWriter != null)
            {
                // Disposing finishes the WAV file on disk before it is measured.
                Log.Debug("Fermeture du WAV writer");
                _waveWriter.Flush();
                _waveWriter.Dispose();
                _waveWriter = null;
            }
            
            if (_mp3Writer != null)
            {
                Log.Debug("Fermeture du MP3 writer");
                _mp3Writer.Flush();
                _mp3Writer.Dispose();
                _mp3Writer = null;
            }
            
            // TOUJOURS notifier, même si les writers étaient null
            if (_currentFilePath != null)
            {
                // CompleteCurrentRecording runs only when a path is set, even if no writer was
                // open.
                Log.Debug("Attente 100ms puis appel CompleteCurrentRecording");
                // Petite pause pour laisser le système de fichiers finaliser l'écriture
                System.Threading.Thread.Sleep(100);
                // If this throws, the catch below logs it and _currentFilePath stays set.
                CompleteCurrentRecording();
                // Dispose after Stop, or a second Stop, then finds no file left to report.
                _currentFilePath = null;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erreur lors de la fermeture du fichier {FilePath}", _currentFilePath);
        }
    }
    
    /// <summary>
    /// Measures the current file and sends a completed session. Opens are tried up to 5 times: an
    /// IOException waits 150 ms before the next try, so at most 600 ms in all, and a fifth
    /// IOException is rethrown. A missing file is retried at once, and after five checks the
    /// session goes out with size 0.
    /// </summary>
    private void CompleteCurrentRecording()
    {
        if (_currentFilePath == null)
        {
            Log.Debug("CompleteCurrentRecording: _currentFilePath est null, rien à faire");
            return;
        }
        
        Log.Debug("CompleteCurrentRecording appelé pour: {FilePath}", _currentFilePath);
        
        try
        {
            long fileSize = 0;
            
            // Métadonnées du fichier - Retry avec délai si fichier verrouillé
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    Log.Debug("Tentative {Attempt}/5 de lecture du fichier {FilePath}", attempt + 1, _currentFilePath);
                    var fileInfo = new FileInfo(_currentFilePath);
                    if (fileInfo.Exists)
                    {
                        // Ouvrir en mode Partagé pour éviter les verrous
                        using (var stream = File.Open(_currentFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            fileSize = stream.Length;
                            Log.Debug("Fichier lu avec succès, taille: {Size} bytes", fileSize);
                        }
                        // The first successful read ends the retries.
                        break;
                    }
                    else
                    {
                        Log.Warning("Le fichier n'existe pas: {FilePath}", _currentFilePath);
                    }
                }
                catch (IOException ex)
                {
                    Log.Warning("Tentative {Attempt}/5 échouée: {Message}", attempt + 1, ex.Message);
                    if (attempt < 4)
                    {
                        System.Threading.Thread.Sleep(150);
                    }
                    else
                    {
                        Log.Error("Impossible d'accéder au fichier après 5 tentatives");
                        // Rethrown to the outer catch, which logs it and rethrows it to the
                        // caller.
                        throw;
                    }
                }
            }
            
            var session = new RecordingSession
            {
                StreamId = _config.Id,
                StreamName = _config.Name,
                FilePath = _currentFilePath,
                FileName = Path.GetFileName(_currentFilePath),
                StartTime = _recordingStartTime,
                EndTime = DateTime.Now,
                FileSizeBytes = fileSize,
                Format = _config.Format,
                Bitrate = _config.Bitrate,
                IsCompleted = true
            };
            
            // StartTime is the start of this file and EndTime is now, so the session covers from
            // file creation to the moment it is reported.
            _service.NotifyRecordingCompleted(session);
            Log.Information("✓ Enregistrement complété : {FileName} ({SizeMB:F2} MB)", 
                session.FileName, session.FileSizeBytes / (1024.0 * 1024.0));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "❌ Erreur dans CompleteCurrentRecording pour {FilePath}", _currentFilePath);
            // StartNewRecordingFile and CloseCurrentFile both catch this and only log it.
            throw;
        }
    }

    /// <summary>
    /// The first tick comes one interval after Start, then one every interval: with 60 minutes,
    /// ticks come at 60, 120, 180 minutes and so on. Callbacks run on the thread pool.
    /// </summary>
    private void SetupRotationTimer()
    {
        var rotationInterval = TimeSpan.FromMinutes(_config.RecordingDurationMinutes);
        // Created for sound-card sources only; Stop disposes it.
        _rotationTimer = new Timer(OnRotationTick, null, rotationInterval, rotationInterval);
    }

    private void OnRotationTick(object? state)
    {
        // Takes _lock then _writerLock, the same order as Stop, so the two cannot each hold one
        // lock while waiting for the other.
        lock (_lock)
        {
            // A tick that runs after Stop finds _isRecording false and does nothing.
            if (_isRecording && _config.SourceType == AudioSourceType.SoundCard)
            {
                Log.Information("Rotation du fichier pour {StreamName}", _config.Name);
                // The capture thread waits on _writerLock in OnDataAvailable until the new
                // writer is in place, so no buffer goes to a closed writer.
                lock (_writerLock)
                {
                    StartNewRecordingFile();
                }
            }
        }
    }

    /// <summary>
    /// Timer pour arrêter automatiquement l'enregistrement après 45 minutes (mode gratuit)
    /// </summary>
    private void SetupMaxDurationTimer()
    {
        // Limits are read on each Start, so a license change applies from the next start.
        var limits = _licenseService.GetCurrentLimits();
        
        // Mode premium: pas de limite
        if (limits.MaxRecordingMinutes >= 999999)
        {
            // A limit of 999999 minutes or more counts as unlimited, and no timer is created.
            Log.Debug("Licence premium détectée - Enregistrement illimité pour {StreamName}", _config.Name);
            return;
        }
        
        // Mode gratuit: limite à 45 minutes
        var maxDuration = TimeSpan.FromMinutes(limits.MaxRecordingMinutes);
        Log.Warning("⏱️ MODE GRATUIT - Enregistrement limité à {Minutes} minutes pour {StreamName}", 
            limits.MaxRecordingMinutes, _config.Name);
        
        // Fires once, MaxRecordingMinutes after Start, no matter how many rotations happen
        // meanwhile: with 45 it fires 45 minutes after Start.
        _maxDurationTimer = new Timer(OnMaxDurationReached, null, maxDuration, Timeout.InfiniteTimeSpan);
    }
    
    /// <summary>
    /// Appelé quand la limite d'enregistrement mode gratuit est atteinte
    /// </summary>
    private void OnMaxDurationReached(object? state)
    {
        // Stop takes _lock again on this same thread, which is allowed because C# locks are
        // re-entrant.
        lock (_lock)
        {
            if (_isRecording)
            {
                Log.Warning("⚠️ LIMITE GRATUITE ATTEINTE - Arrêt automatique de l'enregistrement après 45 minutes pour {StreamName}", _config.Name);
                Log.Warning("💎 Pour enregistrer sans limite, activez une licence Premium : https://audiorecorder.example");
                
                // Stop disposes this timer from inside its own callback and closes the current
                // file.
                Stop();
                
                // Sent after Stop, so this Stopped status with its message is the last status
                // sent.
                UpdateStatus(RecordingState.Stopped, 
                    "Limite de 45 minutes atteinte (mode gratuit). Activez une licence pour enregistrer sans limite.");
            }
        }
    }

    /// <summary>
    /// Reads the bitrate announced in the response headers: icy-br first, then ice-audio-info. Any
    /// failure is only logged, so detection never stops the recording.
    /// </summary>
    private void DetectStreamInfo(HttpResponseMessage response)
    {
        try
        {
            // Vérifier le type de contenu
            var contentType = response.Content.Headers.ContentType?.MediaType;
            Log.Information("📡 Type de contenu détecté : {ContentType}", contentType ?? "inconnu");
            
            // Essayer de détecter le bitrate depuis les headers
            int? detectedBitrate = null;
            
            // Pour Icecast : "icy-br" ou "ice-audio-info"
            if (response.Headers.TryGetValues("icy-br", out var icyBrValues))
            {
                // Only the first icy-br value is used; a non-numeric value leaves the bitrate
                // undetected.
                if (int.TryParse(icyBrValues.FirstOrDefault(), out int bitrate))
                {
                    detectedBitrate = bitrate;
                }
            }
            
            // Alternative pour ice-audio-info
            if (!detectedBitrate.HasValue && response.Headers.TryGetValues("ice-audio-info", out var audioInfoValues))
            {
                var audioInfo = audioInfoValues.FirstOrDefault();
                if (audioInfo != null && audioInfo.Contains("bitrate="))
                {
                    // An example value "ice-samplerate=44100;ice-bitrate=128;ice-channels=2"
                    // yields "ice-bitrate=128", then "128", then 128.
                    var bitrateStr = audioInfo.Split(';')
                        .FirstOrDefault(x => x.Contains("bitrate="))
                        ?.Split('=')[1];
                    if (int.TryParse(bitrateStr, out int bitrate))
                    {
                        detectedBitrate = bitrate;
                    }
                }
            }
            
            if (detectedBitrate.HasValue)
            {
                Log.Warning("⚠️ Bitrate source détecté : {SourceBitrate} kbps | Bitrate configuré : {ConfigBitrate} kbps", 
                    detectedBitrate.Value, _config.Bitrate);
                
                // Only a differing bitrate on an MP3 content type changes the configuration; for
                // other content types the difference is just logged.
                if (detectedBitrate != _config.Bitrate)
                {
                    // Si la source est un MP3 et que les bitrates différent, MISE À JOUR AUTOMATIQUE
                    if (contentType?.Contains("audio/mpeg") == true || contentType?.Contains("audio/mp3") == true)
                    {
                        Log.Warning("🔧 MISE À JOUR AUTOMATIQUE : Ajustement du bitrate de {OldBitrate} kbps vers {NewBitrate} kbps pour préserver la qualité", 
                            _config.Bitrate, detectedBitrate.Value);
                        
                        // Mettre à jour la configuration en mémoire
                        _config.Bitrate = detectedBitrate.Value;
                        _config.LastModified = DateTime.Now;
                        
                        // Sauvegarder la configuration mise à jour
                        Task.Run(() =>
                        {
                            try
                            {
                                _configService.UpdateAudioStream(_config);
                                Log.Information("✅ Configuration sauvegardée avec le nouveau bitrate optimal");
                            }
                            catch (Exception ex)
                            {
                                Log.Error(ex, "Erreur lors de la sauvegarde de la configuration mise à jour");
                            }
                        });
                    }
                    else
                    {
                        Log.Information("ℹ️ Le flux sera converti de {SourceBitrate} kbps vers {ConfigBitrate} kbps", 
                            detectedBitrate.Value, _config.Bitrate);
                    }
                }
                else
                {
                    Log.Information("✅ Bitrate optimal : source et configuration correspondent ({Bitrate} kbps)", detectedBitrate.Value);
                }
            }
            else
            {
                Log.Information("ℹ️ Bitrate source non détecté, utilisation du bitrate configuré : {Bitrate} kbps", _config.Bitrate);
            }
            
            // Vérifier si c'est vraiment un MP3
            if (contentType?.Contains("audio/mpeg") == true || contentType?.Contains("audio/mp3") == true)
            {
                Log.Information("✅ Flux source en MP3 détecté - Copie directe sans ré-encodage (qualité préservée)");
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Impossible de détecter les informations du flux");
        }
    }

    /// <summary>
    /// Characters not allowed in file names become "_": a Name of "Radio:FM" with format MP3 gives
    /// "Radio_FM_yyyy-MM-dd_HH-mm-ss.mp3", filled in from the timestamp.
    /// </summary>
    private string GenerateFileName(DateTime timestamp)
    {
        // Invalid file-name characters become "_", for example "Radio:FM" becomes "Radio_FM". The
        // name carries the start time down to the second.
        var safeName = string.Join("_", _config.Name.Split(Path.GetInvalidFileNameChars()));
        // The extension is the enum name in lower case, for example AudioFormat.MP3 gives "mp3".
        var extension = _config.Format.ToString().ToLower();
        return $"{safeName}_{timestamp:yyyy-MM-dd}_{timestamp:HH-mm-ss}.{extension}";
    }

    /// <summary>
    /// Called from the capture thread and from the HTTP task, outside any lock. A file started ten
    /// minutes ago reports a CurrentRecordingDuration of ten minutes.
    /// </summary>
    private void UpdateStreamStatus(long currentSize)
    {
        var status = new AudioStreamStatus
        {
            StreamId = _config.Id,
            StreamName = _config.Name,
            State = RecordingState.Recording,
            StartedAt = _recordingStartTime,
            LastActivityAt = DateTime.Now,
            CurrentFile = _currentFilePath,
            CurrentFileSizeBytes = currentSize,
            CurrentRecordingDuration = DateTime.Now - _recordingStartTime
        };
        
        // Always sends the Recording state together with the current path and size.
        _service.UpdateStatus(status);
    }

    /// <summary>
    /// With an error message, the error fields are set and NotifyError is called before the status
    /// itself is sent.
    /// </summary>
    private void UpdateStatus(RecordingState state, string? error = null)
    {
        var status = new AudioStreamStatus
        {
            StreamId = _config.Id,
            StreamName = _config.Name,
            State = state,
            LastActivityAt = DateTime.Now
        };
        
        if (error != null)
        {
            status.LastError = error;
            status.LastErrorTime = DateTime.Now;
            status.ErrorCount++;
            _service.NotifyError(_config.Id, error);
        }
        
        _service.UpdateStatus(status);
    }

    /// <summary>
    /// Cuts in this order: flag, token, timers, capture, file. A second call finds the capture null
    /// and, for a sound card, no file left, so repeated calls are harmless.
    /// </summary>
    public void Stop()
    {
        Log.Information("⏸️ Stop() appelé pour le flux : {StreamName} (ID: {StreamId})", _config.Name, _config.Id);
        // These logs read _isRecording before the lock is taken, so they can show a value that is
        // about to change.
        Log.Information("État avant arrêt - _isRecording={IsRecording}, SourceType={SourceType}", _isRecording, _config.SourceType);
        
        lock (_lock)
        {
            _isRecording = false;
            Log.Information("Flag _isRecording mis à false pour {StreamName}", _config.Name);
            
            // Utiliser le cancellation token pour arrêter immédiatement les processus
            try 
            { 
                // Cancelling interrupts a pending HTTP read or write at once; a sound-card source
                // has nothing waiting on the token.
                _cancellationTokenSource?.Cancel(); 
                Log.Information("Cancellation token activé pour {StreamName}", _config.Name);
            }
            catch (Exception ex)
            { 
                Log.Warning(ex, "Erreur lors de l'annulation du token");
            }
            
            // Arrêter les timers immédiatement
            _rotationTimer?.Dispose();
            // Disposing does not wait for a callback already running; such a callback waits on
            // _lock, then finds _isRecording false.
            _maxDurationTimer?.Dispose();
            
            // Arrêter la capture audio immédiatement
            if (_waveIn != null)
            {
                Log.Debug("Arrêt de la capture WaveIn");
                // Capture is stopped and disposed before the writer is closed.
                _waveIn.StopRecording();
                _waveIn.Dispose();
                _waveIn = null;
            }
            
            // Fermer le fichier en cours
            lock (_writerLock)
            {
                // Holding _writerLock makes a buffer being written finish before the writer is
                // disposed.
                CloseCurrentFile();
            }
            
            Log.Information("✓ Flux arrêté complètement : {StreamName}", _config.Name);
        }
    }

    /// <summary>
    /// Same as Stop, so calling Dispose after Stop does no extra work.
    /// </summary>
    public void Dispose()
    {
        Stop();
    }
}
