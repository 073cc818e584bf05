/*
 * Holds the application configuration in memory and keeps it in step with a JSON file. The
 * constructor loads the file, writing default settings when the file does not exist. Readers take
 * the lock to get the current object or a copy of the stream list. Each stream add, remove or
 * update goes through UpdateConfiguration, which applies the change and saves the whole
 * configuration under the same lock.
 */
namespace AudioLogger.Core.Services;

using AudioLogger.Core.Models;
using Newtonsoft.Json;
using Serilog;

public class ConfigurationService
{
    private readonly string _configFilePath;
    private AppConfig _config;
    /// <summary>
    /// Guards both the _config reference and changes made through UpdateConfiguration.
    /// </summary>
    private readonly object _lock = new();

    public ConfigurationService(string configFilePath = "config.json")
    {
        _configFilePath = configFilePath;
        _config = new AppConfig();
        LoadConfiguration();
    }

    public AppConfig GetConfiguration()
    {
        lock (_lock)
        {
            // Returns the live object, not a copy; after a reload, callers still holding it see
            // the old settings.
            return _config;
        }
    }

    public string GetConfigFilePath()
    {
        return _configFilePath;
    }

    public void LoadConfiguration()
    {
        try
        {
            if (File.Exists(_configFilePath))
            {
                var json = File.ReadAllText(_configFilePath);
                var config = JsonConvert.DeserializeObject<AppConfig>(json);
                // A file that deserializes to null, or fails to parse, leaves the previous
                // configuration in place.
                if (config != null)
                {
                    lock (_lock)
                    {
                        _config = config;
                    }
                    Log.Information("Configuration chargée depuis {FilePath}", _configFilePath);
                }
            }
            else
            {
                Log.Warning("Fichier de configuration non trouvé : {FilePath}. Utilisation de la configuration par défaut.", _configFilePath);
                // Writes the defaults created in the constructor, so the file exists on the next
                // load.
                SaveConfiguration();
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erreur lors du chargement de la configuration");
        }
    }

    public void ReloadConfiguration()
    {
        LoadConfiguration();
    }

    public void SaveConfiguration()
    {
        try
        {
            lock (_lock)
            {
                var json = JsonConvert.SerializeObject(_config, Formatting.Indented);
                File.WriteAllText(_configFilePath, json);
                Log.Information("Configuration sauvegardée dans {FilePath}", _configFilePath);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erreur lors de la sauvegarde de la configuration");
        }
    }

    public void UpdateConfiguration(Action<AppConfig> updateAction)
    {
        lock (_lock)
        {
            // Monitor locks are re-entrant, so SaveConfiguration can take _lock again on this
            // thread; if saving fails it only logs, leaving the change in memory but not on disk.
            updateAction(_config);
            SaveConfiguration();
        }
    }

    public void AddAudioStream(AudioStreamConfig stream)
    {
        UpdateConfiguration(config =>
        {
            config.AudioStreams.Add(stream);
        });
    }

    public void RemoveAudioStream(string streamId)
    {
        UpdateConfiguration(config =>
        {
            // Removes every stream with that id, not just the first.
            config.AudioStreams.RemoveAll(s => s.Id == streamId);
        });
    }

    public void UpdateAudioStream(AudioStreamConfig stream)
    {
        UpdateConfiguration(config =>
        {
            var index = config.AudioStreams.FindIndex(s => s.Id == stream.Id);
            if (index >= 0)
            {
                // An unknown id changes nothing, though the file is still rewritten.
                stream.LastModified = DateTime.Now;
                config.AudioStreams[index] = stream;
            }
        });
    }

    public AudioStreamConfig? GetAudioStream(string streamId)
    {
        lock (_lock)
        {
            // Returns the first stream with a matching id; AddAudioStream does not check for
            // duplicate ids.
            return _config.AudioStreams.FirstOrDefault(s => s.Id == streamId);
        }
    }

    public List<AudioStreamConfig> GetAllAudioStreams()
    {
        lock (_lock)
        {
            // A new list, so callers can iterate it while streams are added or removed; the stream
            // objects themselves are shared.
            return new List<AudioStreamConfig>(_config.AudioStreams);
        }
    }
}
