namespace Utils.CameraInterface.Core;

using global::Utils.CameraInterface.Core.Models;

/// <summary>
/// Defines an abstract interface for camera client operations (NetSDK and other providers).
/// </summary>
public interface ICameraClient
{
    
    /// <summary>
    /// Connects and authenticates to the camera.
    /// </summary>
    /// <returns>A Task resolving to an error string, or null on success.</returns>
    Task<string> ConnectAsync(string ip, string username, string password, CancellationToken cancellationToken = default);

    /// <summary>
    /// Streamlined search that authenticates, logs in, and enumerates camera records within a specified UTC window.
    /// </summary>
    /// <returns>A Task resolving to a tuple containing the mapped list of found files and an error string, or null on success.</returns>
    Task<(IList<VideoFile> Files, string Error)> SearchAsync(DateTime start, DateTime end, CancellationToken cancellationToken = default);

    /// <summary>
    /// Streamlined download task executing authentication, login, search, and direct transfer.
    /// </summary>
    /// <param name="progress">Reports progress.</param>
    /// <returns>A Task resolving to an error string, or null on success.</returns>
    Task<string> DownloadAsync(IList<VideoFile> files, string destinationDirectory, IProgress<ProgressInfo> progress = null, CancellationToken cancellationToken = default);

    
    /// <summary>
    /// Captures one current JPEG frame from the camera's video stream resources.
    /// </summary>
    /// <returns>A Task resolving to a tuple containing the JPEG byte array and an error string, or null on success.</returns>
    Task<(byte[] Image, string Error)> TakeLiveSnapshotAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Extracts a middle frame from a saved video file stream into a JPEG and saves it to the local path.
    /// </summary>
    /// <param name="file">The saved video file on the camera.</param>
    /// <returns>A Task resolving to an error string, or null on success.</returns>
    Task<string> SaveVideoSnapshotAsync(VideoFile file, string outputImagePath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks whether the camera currently has schedule recording (Timing table) set to active on all days.
    /// </summary>
    /// <returns>A Task resolving to a tuple containing whether recording is currently enabled, and an error string, or null on success.</returns>
    Task<(bool IsRecording, string Error)> IsRecordingEnabledAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Enables or disables schedule recording on the camera.
    /// </summary>
    /// <returns>A Task resolving to an error string, or null on success.</returns>
    Task<string> SetRecordingEnabledAsync(bool enable, CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves dynamic video playback or download URL for a specific file.
    /// </summary>
    /// <param name="file">The remote video file metadata.</param>
    /// <param name="outputFileName">The local destination file path for download URLs.</param>
    /// <returns>A Task resolving to a tuple containing the video URL and an error string, or null on success.</returns>
    Task<(string Url, string Error)> GetVideoUrlAsync(VideoFile file, string outputFileName = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves dynamic live stream URL (e.g. for VLC or preview).
    /// </summary>
    /// <returns>A Task resolving to a tuple containing the live stream URL and an error string, or null on success.</returns>
    Task<(string LiveUrl, string Error)> GetLiveStreamUrlAsync(CancellationToken cancellationToken = default);
}
