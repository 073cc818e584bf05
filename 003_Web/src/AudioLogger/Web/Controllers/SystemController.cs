/*
 * Serves an authenticated HTTP API under api/System for reading runtime status, configuration and
 * license limits, plus admin-only actions that edit configuration, run cleanup, and start or stop
 * all streams. Status and license data come from a status file written by a separate service and
 * read through StatusSyncService. Start and stop are not performed here: they are queued through
 * CommandQueueService for that service to execute. Configuration is read and changed through the
 * injected ConfigurationService. In the admin actions, an exception becomes a 400 response
 * carrying its message.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using AudioLogger.Core.Services;
using AudioLogger.Core.Models;

namespace AudioLogger.Web.Controllers
{
    
    /// <summary>
    /// Gives the two limits snake_case JSON names, but only under System.Text.Json; Newtonsoft
    /// ignores these attributes.
    /// </summary>
    public class LicenseLimitsBackend
    {
        [System.Text.Json.Serialization.JsonPropertyName("max_streams")]
        public int MaxStreams { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("max_recording_minutes")]
        public int MaxRecordingMinutes { get; set; }
    }

    [ApiController]
    [Route("api/[controller]")]
    [Authorize]
    public class SystemController : ControllerBase
    {
        private readonly ConfigurationService _configService;
        private readonly AudioRecordingService _recordingService;
        private readonly CleanupService _cleanupService;

        public SystemController(
            ConfigurationService configService, 
            AudioRecordingService recordingService,
            CleanupService cleanupService)
        {
            _configService = configService;
            _recordingService = recordingService;
            _cleanupService = cleanupService;
        }

        [HttpGet("status")]
        public IActionResult GetStatus()
        {
            var config = _configService.GetConfiguration();
            
            // Lire les données de recording depuis le fichier status.json du service
            var recordingData = StatusSyncService.ReadStatus();
            
            // Uptime uses Environment.TickCount64, the milliseconds since the machine started, so
            // it is system uptime, not process uptime. ActiveRecordings counts only streams in the
            // Recording state and is 0 when no status could be read.
            var status = new
            {
                Version = "1.0.0",
                Uptime = TimeSpan.FromMilliseconds(Environment.TickCount64),
                ActiveRecordings = recordingData?.Count(s => s.State == RecordingState.Recording) ?? 0,
                TotalStreams = config.AudioStreams.Count,
                Settings = new
                {
                    config.AppSettings.BasePath,
                    config.AppSettings.RetentionDays,
                    config.AppSettings.EnableAutoCleanup,
                    WebServerPort = config.WebServer.Port,
                    WebSocketPort = config.WebSocket.Port
                }
            };
            
            return Ok(status);
        }

        [HttpGet("config")]
        public IActionResult GetConfig()
        {
            var config = _configService.GetConfiguration();
            return Ok(config);
        }

        [HttpPut("config")]
        [Authorize(Roles = "Admin")]
        public IActionResult UpdateConfig([FromBody] object configUpdate)
        {
            try
            {
                // Les champs présents dans le corps remplacent les valeurs actuelles, les autres gardent les leurs
                var update = Newtonsoft.Json.Linq.JObject.Parse(configUpdate.ToString() ?? "{}");
                _configService.UpdateConfiguration(config =>
                {
                    // Round-trips the current configuration through a JObject so the partial
                    // update can be merged field by field rather than replacing the whole object.
                    var merged = Newtonsoft.Json.Linq.JObject.FromObject(config);
                    // Property names match case-insensitively, and any array in the update
                    // replaces the stored array whole. For example,
                    // {"appSettings":{"retentionDays":30}} changes only RetentionDays, while
                    // sending audioStreams with one entry leaves exactly that one stream.
                    merged.Merge(update, new Newtonsoft.Json.Linq.JsonMergeSettings
                    {
                        MergeArrayHandling = Newtonsoft.Json.Linq.MergeArrayHandling.Replace,
                        PropertyNameComparison = StringComparison.OrdinalIgnoreCase
                    });
                    // Replace makes nested objects and lists be rebuilt from the merged JSON;
                    // under Newtonsoft's default reuse, existing lists would have merged items
                    // appended to them.
                    Newtonsoft.Json.JsonConvert.PopulateObject(merged.ToString(), config,
                        new Newtonsoft.Json.JsonSerializerSettings { ObjectCreationHandling = Newtonsoft.Json.ObjectCreationHandling.Replace });
                });
                
                return Ok(new { Message = "Configuration mise à jour" });
            }
            catch (Exception ex)
            {
                return BadRequest(new { Message = ex.Message });
            }
        }

        [HttpPost("cleanup")]
        [Authorize(Roles = "Admin")]
        public IActionResult RunCleanup()
        {
            try
            {
                // Runs synchronously within the request, and the service's result object is
                // returned unchanged.
                var result = _cleanupService.CleanupOldRecordings();
                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(new { Message = ex.Message });
            }
        }

        [HttpPost("start-all")]
        [Authorize(Roles = "Admin")]
        public IActionResult StartAll()
        {
            try
            {
                // Ajouter la commande à la queue pour que le service l'exécute
                CommandQueueService.QueueCommand("startall");
                return Ok(new { Message = "Commande de démarrage envoyée pour tous les flux" });
            }
            catch (Exception ex)
            {
                return BadRequest(new { Message = ex.Message });
            }
        }

        [HttpPost("stop-all")]
        [Authorize(Roles = "Admin")]
        public IActionResult StopAll()
        {
            try
            {
                // Ajouter la commande à la queue pour que le service l'exécute
                CommandQueueService.QueueCommand("stopall");
                return Ok(new { Message = "Commande d'arrêt envoyée pour tous les flux" });
            }
            catch (Exception ex)
            {
                return BadRequest(new { Message = ex.Message });
            }
        }

        [HttpGet("license-limits")]
        public IActionResult GetLicenseLimits()
        {
            try
            {
                // Récupérer les limites de licence depuis le service via status.json
                var statusFilePath = StatusSyncService.GetStatusFilePath() ?? 
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "status.json");
                
                if (System.IO.File.Exists(statusFilePath))
                {
                    var statusJson = System.IO.File.ReadAllText(statusFilePath);
                    // With dynamic, missing members read as null, so each field below falls back
                    // to its own default: not licensed, 2 streams, 45 minutes, "free". ExpiresAt
                    // stays null.
                    var statusData = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(statusJson);
                    
                    if (statusData?.License != null)
                    {
                        return Ok(new { 
                            IsLicensed = (bool)(statusData.License.IsLicensed ?? false),
                            MaxStreams = (int)(statusData.License.MaxStreams ?? 2),
                            MaxRecordingMinutes = (int)(statusData.License.MaxRecordingMinutes ?? 45),
                            LicenseType = (string)(statusData.License.LicenseType ?? "free"),
                            ExpiresAt = (DateTime?)statusData.License.ExpiresAt
                        });
                    }
                }
                
                // Fallback par défaut
                return Ok(new { 
                    IsLicensed = false, 
                    MaxStreams = 2, 
                    MaxRecordingMinutes = 45,
                    LicenseType = "free"
                });
            }
            catch (Exception ex)
            {
                // Read or parse errors still return 200 with the free defaults, plus the error
                // text, so callers always receive usable limits.
                return Ok(new { 
                    IsLicensed = false, 
                    MaxStreams = 2, 
                    MaxRecordingMinutes = 45,
                    LicenseType = "free",
                    Error = ex.Message
                });
            }
        }
    }

    /// <summary>
    /// Same shape and JSON names as LicenseLimitsBackend.
    /// </summary>
    public class LicenseLimits
    {
        [System.Text.Json.Serialization.JsonPropertyName("max_streams")]
        public int MaxStreams { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("max_recording_minutes")]
        public int MaxRecordingMinutes { get; set; }
    }
}
