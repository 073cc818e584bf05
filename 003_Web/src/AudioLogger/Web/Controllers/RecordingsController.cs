/*
 * Exposes authenticated HTTP endpoints that list, stream, delete and summarise the audio files
 * kept in each configured stream's output directory. Stream settings come from the injected
 * ConfigurationService, and files are read from disk on every request, so nothing is cached
 * between calls. Listing and stats share the static extension list. Listing also filters by
 * creation time and estimates each file's duration from its size and the stream's bitrate.
 */
using System.IO;
using AudioLogger.Core.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace AudioLogger.Web.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public class RecordingsController : ControllerBase
{
    private readonly ConfigurationService _configService;
    /// <summary>
    /// Compared against lower-cased extensions, so ".MP3" also matches.
    /// </summary>
    private static readonly string[] AudioExtensions = { ".mp3", ".wav", ".aac" };

    public RecordingsController(ConfigurationService configService)
    {
        _configService = configService;
    }

    [HttpGet]
    public IActionResult GetAll(
        [FromQuery] string? streamId = null,
        [FromQuery] DateTime? startDate = null,
        [FromQuery] DateTime? endDate = null)
    {
        // An unknown id gives null, which the filter drops, so the response is an empty list
        // rather than an error.
        var streams = streamId != null 
            ? new[] { _configService.GetAudioStream(streamId) }.Where(s => s != null).ToList()
            : _configService.GetAllAudioStreams();

        var recordings = new List<object>();

        foreach (var stream in streams)
        {
            if (stream == null || !Directory.Exists(stream.OutputDirectory))
                continue;

            // The search covers subdirectories too, and the filter runs once per stream directory.
            var files = Directory.GetFiles(stream.OutputDirectory, "*.*", SearchOption.AllDirectories)
                .Select(f => new FileInfo(f))
                .Where(f => AudioExtensions.Contains(f.Extension.ToLower()))
                .Where(f => !startDate.HasValue || f.CreationTime >= startDate.Value)
                .Where(f => !endDate.HasValue || f.CreationTime <= endDate.Value)
                .Select(f => new {
                    StreamId = stream.Id,
                    StreamName = stream.Name,
                    FileName = f.Name,
                    FilePath = f.FullName,
                    Size = f.Length,
                    SizeMB = Math.Round(f.Length / 1048576.0, 2),
                    CreatedAt = f.CreationTime,
                    Duration = GetEstimatedDuration(f, stream.Bitrate)
                })
                .ToList();

            recordings.AddRange(files);
        }

        // The items are anonymous objects, so the sort reads CreatedAt through dynamic binding,
        // newest first.
        return Ok(recordings.OrderByDescending(r => ((dynamic)r).CreatedAt));
    }

    [HttpGet("{streamId}/{fileName}")]
    // JWT requis comme partout ; HTML5 Audio, qui ne peut pas envoyer d'en-tête, le passe en ?access_token=
    public IActionResult GetFile(string streamId, string fileName)
    {
        var stream = _configService.GetAudioStream(streamId);
        if (stream == null)
            return NotFound("Flux non trouvé");

        // Path.GetFileName keeps only the last path segment, so a name with directory parts cannot
        // reach outside OutputDirectory.
        var filePath = Path.Combine(stream.OutputDirectory, Path.GetFileName(fileName));
        if (!System.IO.File.Exists(filePath))
            return NotFound("Fichier non trouvé");

        try
        {
            // FileShare.ReadWrite lets the file open while another writer still holds it. The
            // FileStreamResult disposes the stream after the response is sent.
            var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var contentType = GetContentType(Path.GetExtension(fileName));
            // Range processing answers partial requests, which lets players seek within the file.
            return File(fileStream, contentType, fileName, enableRangeProcessing: true);
        }
        catch (Exception ex)
        {
            return BadRequest(new { message = "Erreur lors de la lecture du fichier : " + ex.Message });
        }
    }

    [HttpDelete("{streamId}/{fileName}")]
    [Authorize(Roles = "Admin")]
    public IActionResult DeleteFile(string streamId, string fileName)
    {
        var stream = _configService.GetAudioStream(streamId);
        if (stream == null)
            return NotFound("Flux non trouvé");

        // Same name handling as GetFile, so deletion is confined to the stream's top-level
        // directory.
        var filePath = Path.Combine(stream.OutputDirectory, Path.GetFileName(fileName));
        if (!System.IO.File.Exists(filePath))
            return NotFound("Fichier non trouvé");

        try
        {
            System.IO.File.Delete(filePath);
            return Ok(new { message = "Fichier supprimé" });
        }
        catch (Exception ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    [HttpGet("stats")]
    public IActionResult GetStats()
    {
        var streams = _configService.GetAllAudioStreams();
        var totalFiles = 0;
        long totalSize = 0;

        foreach (var stream in streams)
        {
            if (Directory.Exists(stream.OutputDirectory))
            {
                // Seuls les fichiers audio comptent, comme dans la liste des enregistrements
                var files = Directory.GetFiles(stream.OutputDirectory, "*.*", SearchOption.AllDirectories)
                    .Where(f => AudioExtensions.Contains(Path.GetExtension(f).ToLower())).ToArray();
                totalFiles += files.Length;
                // Each file is stat'ed a second time here to get its length.
                totalSize += files.Sum(f => new FileInfo(f).Length);
            }
        }

        return Ok(new
        {
            totalRecordings = totalFiles,
            totalSize,
            totalSizeGB = Math.Round(totalSize / 1073741824.0, 2),
            streamsCount = streams.Count
        });
    }

    private TimeSpan GetEstimatedDuration(FileInfo file, int bitrate)
    {
        // The bitrate is treated as kilobits per second. For example, 128 gives 16,000 bytes per
        // second, so a 1,920,000-byte file gives 120 seconds.
        var durationSeconds = file.Length / (bitrate * 1000.0 / 8.0);
        return TimeSpan.FromSeconds(durationSeconds);
    }

    private string GetContentType(string extension)
    {
        // Unlisted extensions fall back to a generic binary type.
        return extension.ToLower() switch
        {
            ".mp3" => "audio/mpeg",
            ".aac" => "audio/aac",
            ".wav" => "audio/wav",
            _ => "application/octet-stream"
        };
    }
}
