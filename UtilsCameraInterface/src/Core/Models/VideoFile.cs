namespace Utils.CameraInterface.Core.Models;

using System;

/// <summary>
/// Exposes a clean, vendor-agnostic Data Transfer Object for video files.
/// </summary>
public class VideoFile
{
    /// <summary>
    /// The full remote file path on the camera (e.g. /home/bravo/media0/DCIM/100CANON/IMG_0001.MP4).
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Gets or sets file start time.
    /// </summary>
    public DateTime StartTime { get; set; }
    /// <summary>
    /// Gets or sets file end time.
    /// </summary>
    public DateTime EndTime { get; set; }

    /// <summary>
    /// Gets or sets file size in bytes.
    /// </summary>
    public long SizeBytes { get; set; }

    /// <summary>
    /// The source stream quality evaluated during enumeration (e.g. "Main", "Sub").
    /// </summary>
    public string StreamType { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="VideoFile"/> class.
    /// </summary>
    public VideoFile() { }
}
