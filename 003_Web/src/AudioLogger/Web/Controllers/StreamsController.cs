/*
 * Exposes the configured audio streams over an authenticated REST API, with every write action
 * limited to the Admin role. Reads join each configuration from ConfigurationService with the
 * status snapshot returned by StatusSyncService.ReadStatus. Start and stop are not performed here:
 * they are queued through CommandQueueService. License limits come straight from the status JSON
 * file, and a default of 2 streams in "free" mode applies when it can't be read. Create checks the
 * number of configured streams against that limit, while Start checks the number of streams that
 * are recording or starting.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using AudioLogger.Core.Models;
using AudioLogger.Core.Services;
using Newtonsoft.Json;
using System.IO;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AudioLogger.Web.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public class StreamsController : ControllerBase
{
    private readonly ConfigurationService _configService;
    private readonly AudioRecordingService _recordingService;

    public StreamsController(ConfigurationService configService, AudioRecordingService recordingService)
    {
        _configService = configService;
        _recordingService = recordingService;
    }

    [HttpGet]
    public IActionResult GetAll()
    {
        var configs = _configService.GetAllAudioStreams();
        // A null snapshot becomes an empty list, so every config is still returned, with a null
        // Status.
        var statuses = StatusSyncService.ReadStatus() ?? new List<AudioStreamStatus>();

        // Each config takes the first status whose StreamId matches its Id, and statuses with no
        // matching config are dropped.
        var result = configs.Select(s => new
        {
            Config = s,
            Status = statuses.FirstOrDefault(st => st.StreamId == s.Id)
        });

        return Ok(result);
    }

    [HttpGet("{id}")]
    public IActionResult GetById(string id)
    {
        var config = _configService.GetAudioStream(id);
        if (config == null)
            return NotFound();

        var statuses = StatusSyncService.ReadStatus() ?? new List<AudioStreamStatus>();
        var status = statuses.FirstOrDefault(s => s.StreamId == id);

        return Ok(new { Config = config, Status = status });
    }

    [HttpPost]
    [Authorize(Roles = "Admin")]
    public IActionResult Create([FromBody] AudioStreamConfig stream)
    {
        try
        {
            // Vérifier les limites selon la licence actuelle
            int currentCount = _configService.GetAllAudioStreams().Count;
            var (maxLimit, currentLicenseType) = GetCurrentLicenseLimits();
            
            // The check counts configured streams, not running ones: with a limit of 2 and 2
            // streams already configured, the request is rejected even if none is running.
            if (currentCount >= maxLimit)
            {
                return BadRequest(new { Error = $"Limite atteinte : {maxLimit} flux maximum en mode {currentLicenseType}", IsLimitError = true, Max = maxLimit, Type = currentLicenseType });
            }

            // Définir le chemin de sortie par défaut si non renseigné
            if (string.IsNullOrWhiteSpace(stream.OutputDirectory))
            {
                var appConfig = _configService.GetConfiguration();
                var basePath = appConfig.AppSettings.BasePath;
                // Splitting on invalid file-name characters and rejoining with "_" replaces each
                // such character, so "News/FM" gives "News_FM". A null Name throws here and is
                // returned as a 400.
                var folderName = string.Join("_", stream.Name.Split(Path.GetInvalidFileNameChars()));
                
                stream.OutputDirectory = System.IO.Path.Combine(basePath, folderName);
            }

            _configService.AddAudioStream(stream);
            // The 201 response's Location points to GetById, using stream.Id as it stands after
            // AddAudioStream.
            return CreatedAtAction(nameof(GetById), new { id = stream.Id }, stream);
        }
        catch (Exception ex)
        {
            return BadRequest(new { Error = ex.Message });
        }
    }

    /// <summary>
    /// Parses the status file as untyped JSON and reads License.MaxStreams and License.LicenseType.
    /// Missing values fall back to 2 and "free". Any failure, such as an unreadable file, malformed
    /// JSON or a failed conversion, is swallowed and gives the same fallback.
    /// </summary>
    private (int Max, string Type) GetCurrentLicenseLimits()
    {
        try 
        {
            var statusFile = StatusSyncService.GetStatusFilePath() ?? System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "status.json");
            
            if (System.IO.File.Exists(statusFile))
            {
                var json = System.IO.File.ReadAllText(statusFile);
                dynamic status = JsonConvert.DeserializeObject(json);
                if (status?.License != null)
                {
                    int max = (int)(status.License.MaxStreams ?? 2);
                    string type = (string)(status.License.LicenseType ?? "free");
                    return (max, type);
                }
            }
        }
        catch { }
        
        return (2, "free"); // Fallback
    }

    [HttpPut("{id}")]
    [Authorize(Roles = "Admin")]
    public IActionResult Update(string id, [FromBody] AudioStreamConfig stream)
    {
        try
        {
            var existing = _configService.GetAudioStream(id);
            if (existing == null)
                return NotFound();

            // The route id overrides any Id in the body, so the update always targets the stream
            // named in the path.
            stream.Id = id;
            _configService.UpdateAudioStream(stream);
            return Ok(stream);
        }
        catch (Exception ex)
        {
            return BadRequest(new { Error = ex.Message });
        }
    }

    [HttpDelete("{id}")]
    [Authorize(Roles = "Admin")]
    public IActionResult Delete(string id)
    {
        try
        {
            var existing = _configService.GetAudioStream(id);
            if (existing == null)
                return NotFound();

            // The stream is stopped before its configuration is removed: the recorder host carries
            // out the queued stop.
            CommandQueueService.QueueCommand("stop", id);
            _configService.RemoveAudioStream(id);
            return NoContent();
        }
        catch (Exception ex)
        {
            return BadRequest(new { Error = ex.Message });
        }
    }

    [HttpPost("{id}/start")]
    [Authorize(Roles = "Admin")]
    public IActionResult Start(string id)
    {
        try
        {
            // Vérifier le nombre de flux actifs par rapport à la licence actuelle
            var statusFile = StatusSyncService.GetStatusFilePath() ?? System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "status.json");
            
            // When the status file does not exist, the limit check is skipped entirely and the
            // start is queued.
            if (System.IO.File.Exists(statusFile))
            {
                var json = System.IO.File.ReadAllText(statusFile);
                dynamic status = JsonConvert.DeserializeObject(json);
                int activeCount = 0;
                if (status?.Statuses != null)
                {
                    foreach (dynamic item in (System.Collections.IEnumerable)status.Statuses)
                    {
                        // Entries with no StateValue count as 0. With a limit of 2, one Recording
                        // entry plus one Starting entry gives activeCount 2, which is rejected.
                        if ((int)(item.StateValue ?? 0) == (int)RecordingState.Recording || (int)(item.StateValue ?? 0) == (int)RecordingState.Starting)
                            activeCount++;
                    }
                }

                int max = 2;
                string type = "free";
                // Uses the same defaults as GetCurrentLicenseLimits, but here a malformed file
                // reaches the catch below and returns a 400.
                if (status?.License != null)
                {
                    max = (int)(status.License.MaxStreams ?? 2);
                    type = (string)(status.License.LicenseType ?? "free");
                }

                if (activeCount >= max)
                {
                    // On retourne une erreur spécifique que le client (Web/MAUI) peut interpréter
                    return BadRequest(new { Error = $"Limite de {max} flux atteinte en mode {type}", IsLimitError = true, Max = max, Current = activeCount, Type = type });
                }
            }

            // The id is not checked against the configuration. A 200 only means the command was
            // queued.
            CommandQueueService.QueueCommand("start", id);
            return Ok(new { Message = "Commande de démarrage envoyée" });
        }
        catch (Exception ex)
        {
            return BadRequest(new { Error = ex.Message });
        }
    }

    [HttpPost("{id}/stop")]
    [Authorize(Roles = "Admin")]
    public IActionResult Stop(string id)
    {
        // Queues the command without checking that the stream exists and without a try/catch, so
        // errors from the queue propagate.
        CommandQueueService.QueueCommand("stop", id);
        return Ok(new { Message = "Commande d'arrêt envoyée" });
    }

    [HttpGet("{id}/status")]
    public IActionResult GetStatus(string id)
    {
        var statuses = StatusSyncService.ReadStatus() ?? new List<AudioStreamStatus>();
        var status = statuses.FirstOrDefault(s => s.StreamId == id);

        // A configured stream with no entry in the snapshot still returns 404.
        if (status == null)
            return NotFound();

        return Ok(status);
    }
}
