using Newtonsoft.Json;
using Serilog;

namespace AudioLogger.Core.Services;

/// <summary>
/// Service pour traiter les commandes envoyées par l'API via un fichier commands.json
/// </summary>
public class CommandQueueService : IDisposable
{
    private readonly string _commandsFilePath;
    private readonly AudioRecordingService _recordingService;
    /// <summary>
    /// The timer callback can start again before the previous run has finished, for example while
    /// StopAll is waiting; _isProcessing makes such a tick return at once.
    /// </summary>
    private readonly System.Threading.Timer _processTimer;
    private int _isProcessing;
    private bool _disposed = false;

    public CommandQueueService(AudioRecordingService recordingService, string commandsFilePath = "commands.json")
    {
        _recordingService = recordingService;
        _commandsFilePath = commandsFilePath;
        
        // Vérifier les commandes toutes les 1 seconde
        _processTimer = new System.Threading.Timer(ProcessCommands, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        
        Log.Information("CommandQueueService initialisé avec {FilePath}", _commandsFilePath);
    }

    /// <summary>
    /// Traiter les commandes en attente
    /// </summary>
    private void ProcessCommands(object? state)
    {
        // One batch at a time: a tick during a batch longer than a second returns at once.
        if (Interlocked.Exchange(ref _isProcessing, 1) == 1) return;

        try
        {
            // The file doubles as the queue: it is present only while commands are waiting.
            if (!File.Exists(_commandsFilePath))
            {
                // Pas de commandes en attente
                return;
            }

            // Attendre un peu pour s'assurer que le fichier est complètement écrit
            Thread.Sleep(100);

            // The whole file is one batch. It is moved aside before it is read, so a command added
            // by QueueCommand during the run goes into a new file, read on a later tick.
            var batchPath = _commandsFilePath + ".processing";
            File.Move(_commandsFilePath, batchPath, true);
            var json = File.ReadAllText(batchPath);
            var commandData = JsonConvert.DeserializeObject<CommandData>(json);

            if (commandData?.Commands == null || commandData.Commands.Count == 0)
            {
                return;
            }

            Log.Information("Traitement de {Count} commande(s)", commandData.Commands.Count);

            foreach (var command in commandData.Commands.ToList())
            {
                try
                {
                    Log.Information("Traitement de la commande: {Action} pour flux {StreamId}", command.Action, command.StreamId);

                    // Actions are matched without regard to case; unknown or null actions are
                    // logged and skipped.
                    switch (command.Action?.ToLower())
                    {
                        case "start":
                            // A missing stream id becomes an empty string, which finds no
                            // configuration and fails.
                            var startResult = _recordingService.StartStream(command.StreamId ?? string.Empty);
                            Log.Information("Résultat Start: {Result}", startResult);
                            break;

                        case "stop":
                            var stopResult = _recordingService.StopStream(command.StreamId ?? string.Empty);
                            Log.Information("Résultat Stop: {Result}", stopResult);
                            break;

                        case "startall":
                            _recordingService.StartAll();
                            break;

                        case "stopall":
                            _recordingService.StopAll();
                            break;

                        default:
                            Log.Warning("Action inconnue: {Action}", command.Action);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // One failing command does not stop the others in the batch.
                    Log.Error(ex, "Erreur lors du traitement de la commande {Action}", command.Action);
                }
            }

            // Supprimer le fichier de commandes après traitement
            try
            {
                File.Delete(batchPath);
                Log.Debug("Fichier de commandes supprimé");
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Impossible de supprimer le fichier de commandes");
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erreur lors du traitement des commandes");
        }
        finally
        {
            Volatile.Write(ref _isProcessing, 0);
        }
    }

    /// <summary>
    /// Classe pour sérialiser les commandes
    /// </summary>
    private class CommandData
    {
        public List<Command>? Commands { get; set; }
    }

    private class Command
    {
        public string? Action { get; set; }
        public string? StreamId { get; set; }
        public DateTime Timestamp { get; set; }
    }

    /// <summary>
    /// When set, this path overrides the path passed to QueueCommand.
    /// </summary>
    private static string? _globalCommandsFilePath;

    /// <summary>
    /// Définit le chemin global du fichier de commandes (à appeler au démarrage)
    /// </summary>
    public static void SetCommandsFilePath(string commandsFilePath)
    {
        _globalCommandsFilePath = commandsFilePath;
        Log.Information("Chemin global du fichier de commandes défini : {FilePath}", commandsFilePath);
    }

    /// <summary>
    /// Créer une commande (utilisé par l'API)
    /// </summary>
    public static void QueueCommand(string action, string? streamId = null, string? commandsFilePath = null)
    {
        try
        {
            // Utiliser le chemin global si défini
            var actualPath = _globalCommandsFilePath ?? commandsFilePath ?? "commands.json";
            
            CommandData commandData;

            // The file is read, changed and written back without a lock, so two writers at once
            // can lose a command.
            if (File.Exists(actualPath))
            {
                var json = File.ReadAllText(actualPath);
                commandData = JsonConvert.DeserializeObject<CommandData>(json) ?? new CommandData { Commands = new List<Command>() };
            }
            else
            {
                commandData = new CommandData { Commands = new List<Command>() };
            }

            // A file holding {} or "Commands": null deserializes with a null list.
            if (commandData.Commands == null)
            {
                commandData.Commands = new List<Command>();
            }

            commandData.Commands.Add(new Command
            {
                Action = action,
                StreamId = streamId,
                Timestamp = DateTime.Now
            });

            var outputJson = JsonConvert.SerializeObject(commandData, Formatting.Indented);
            File.WriteAllText(actualPath, outputJson);

            Log.Information("Commande ajoutée dans {FilePath}: {Action} pour flux {StreamId}", actualPath, action, streamId);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erreur lors de l'ajout de la commande");
        }
    }

    public void Dispose()
    {
        if (!_disposed)
        {
            _processTimer?.Dispose();
            _disposed = true;
            Log.Information("CommandQueueService disposé");
        }
    }
}
