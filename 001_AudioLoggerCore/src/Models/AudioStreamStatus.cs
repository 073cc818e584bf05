/*
 * Plain data models used to report on recording: the live status of one stream, with a health flag
 * derived from its state and error count, the license limits in force, and one recording session
 * whose duration is computed on each read.
 */
namespace AudioLogger.Core.Models;

/// <summary>
/// Statut actuel d'un flux d'enregistrement
/// </summary>
public class AudioStreamStatus
{
    public string StreamId { get; set; } = string.Empty;
    public string StreamName { get; set; } = string.Empty;
    public RecordingState State { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? LastActivityAt { get; set; }
    public string? CurrentFile { get; set; }
    public long CurrentFileSizeBytes { get; set; }
    public TimeSpan CurrentRecordingDuration { get; set; }
    public int ErrorCount { get; set; }
    public string? LastError { get; set; }
    public DateTime? LastErrorTime { get; set; }
    public long TotalBytesRecorded { get; set; }
    public double CurrentBitrateKbps { get; set; }
    /// <summary>
    /// True only while State is Recording and fewer than 5 errors are counted: Recording with
    /// ErrorCount 4 is healthy, with 5 it is not, and any other state is unhealthy whatever the
    /// count.
    /// </summary>
    public bool IsHealthy => State == RecordingState.Recording && ErrorCount < 5;
}

/// <summary>
/// Information sur la licence
/// </summary>
public class LicenseStatusInfo
{
    public bool IsLicensed { get; set; }
    /// <summary>
    /// An unlicensed instance starts as type "free" with MaxStreams and MaxRecordingMinutes at 0.
    /// </summary>
    public string LicenseType { get; set; } = "free";
    public int MaxStreams { get; set; }
    public int MaxRecordingMinutes { get; set; }
    public DateTime? ExpiresAt { get; set; }
}

/// <summary>
/// Session d'enregistrement
/// </summary>
public class RecordingSession
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string StreamId { get; set; } = string.Empty;
    public string StreamName { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public DateTime StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    /// <summary>
    /// While EndTime is null the current time is used, so the value grows on each read; a start at
    /// 10:00 and an end at 10:45 give a fixed 45 minutes.
    /// </summary>
    public TimeSpan Duration => (EndTime ?? DateTime.Now) - StartTime;
    public long FileSizeBytes { get; set; }
    public AudioFormat Format { get; set; }
    public int Bitrate { get; set; }
    public bool IsCompleted { get; set; }
    public string? ErrorMessage { get; set; }
}
