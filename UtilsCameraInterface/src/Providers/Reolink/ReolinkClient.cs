/*
 * Implements ICameraClient for Reolink cameras by handing each call to helper objects.
 * ConnectAsync creates an authenticator and, only if its login check succeeds, builds the
 * searcher, downloader and utils objects around that same authenticator. Until then every
 * operation returns a "not connected" error instead of throwing. Snapshot extraction from a
 * recording combines two helpers: the downloader produces the file URL and the utils object reads
 * the image from it.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Nornevia;
using Utils.CameraInterface.Core;
using Utils.CameraInterface.Core.Models;

namespace Utils.CameraInterface.Providers.Reolink;

public class ReolinkClient : ICameraClient
{
    /// <summary>
    /// All four stay null until a ConnectAsync call succeeds, and each public method checks the
    /// helper it needs against null.
    /// </summary>
    private ReolinkAuthenticator? _auth;
    private ReolinkSearcher? _searcher;
    private ReolinkDownloader? _downloader;
    private ReolinkUtils? _utils;

    /// <summary>
    /// These values are read when ConnectAsync builds the downloader; changing them later does not
    /// affect a downloader that already exists.
    /// </summary>
    private int _maxConcurrency = 1;
    private bool _useFFmpeg = true;

    public ReolinkClient()
    {
    }

    /// <summary>
    /// Gets the authenticator instance used for authentication.
    /// </summary>
    public ReolinkAuthenticator? Authenticator => _auth;
    public ReolinkSearcher? Searcher => _searcher;
    public ReolinkDownloader? Downloader => _downloader;
    public ReolinkUtils? Utils => _utils;

    public async Task<string?> ConnectAsync(string ip, string username, string password, CancellationToken cancellationToken = default)
    {
        // Each call replaces the authenticator; the helpers below are rebuilt only if the new
        // login check succeeds.
        _auth = new ReolinkAuthenticator(ip, username, password);

        var authErrorString = await _auth.ConnectAsync(cancellationToken);

        cancellationToken.ThrowIfCancellationRequested();

        if (authErrorString != null)
        {
            return authErrorString;
        }

        // All three helpers share one authenticator and therefore one HttpClient and one set of
        // credentials.
        _downloader = new ReolinkDownloader(_auth, maxConcurrency: _maxConcurrency, useFFmpeg: _useFFmpeg);
        _searcher = new ReolinkSearcher(_auth);
        _utils = new ReolinkUtils(_auth);

        return null;
    }

    public Task<(IList<VideoFile>, string?)> SearchAsync(DateTime start, DateTime end, CancellationToken cancellationToken = default)
    {
        if (_searcher == null)
        {
            // On this path the list is null, so callers must check the error string before using
            // the list.
            return Task.FromResult<(IList<VideoFile>, string?)>((null!, "Client not connected. Call ConnectAsync first."));
        }
        return _searcher.SearchAsync(start, end, cancellationToken);
    }

    public Task<string?> DownloadAsync(IList<VideoFile> files, string destinationDirectory,
            IProgress<ProgressInfo>? progress = null, CancellationToken cancellationToken = default)
    {
        if (_downloader == null)
        {
            return Task.FromResult<string?>("Client not connected. Call ConnectAsync first.");
        }
        return _downloader.DownloadAsync(files, destinationDirectory, progress, cancellationToken);
    }

    /// <summary>
    /// Takes a snapshot from the camera's live stream.
    /// </summary>
    public Task<(byte[]?, string?)> TakeLiveSnapshotAsync(CancellationToken cancellationToken = default)
    {
        if (_utils == null)
        {
            return Task.FromResult<(byte[]?, string?)>((null, "Client not connected. Call ConnectAsync first."));
        }
        return _utils.TakeLiveSnapshotAsync(cancellationToken);
    }

    /// <summary>
    /// Extracts an image from the recording itself.
    /// </summary>
    public async Task<string?> SaveVideoSnapshotAsync(VideoFile file, string outputImagePath, CancellationToken cancellationToken = default)
    {
        // Both helpers are required: the downloader builds the recording URL and the utils object
        // extracts the image.
        if (_utils == null || _downloader == null)
        {
            return "Client not connected. Call ConnectAsync first.";
        }

        // Passing null as the output file name leaves that choice to the downloader's URL builder.
        var (url, fileError) = await GetVideoUrlAsync(file, null, cancellationToken);

        if (fileError != null)
        {
            return fileError;
        }

        return await _utils.SaveVideoSnapshotAsync(url!, outputImagePath, cancellationToken);
    }

    public Task<(bool, string?)> IsRecordingEnabledAsync(CancellationToken cancellationToken = default)
    {
        if (_utils == null)
        {
            return Task.FromResult<(bool, string?)>((false, "Client not connected. Call ConnectAsync first."));
        }
        return _utils.IsRecordingEnabledAsync(cancellationToken);
    }

    public Task<string?> SetRecordingEnabledAsync(bool enable, CancellationToken cancellationToken = default)
    {
        if (_utils == null)
        {
            return Task.FromResult<string?>("Client not connected. Call ConnectAsync first.");
        }
        return _utils.SetRecordingEnabledAsync(enable, cancellationToken);
    }

    /// <summary>
    /// Client-side access to generate a URL for a single file.
    /// Useful for external processing pipelines (e.g. FFmpeg scripts).
    /// </summary>
    public Task<(string?, string?)> GetVideoUrlAsync(VideoFile file, string? outputFileName = null, CancellationToken cancellationToken = default)
    {
        if (_downloader == null)
        {
            return Task.FromResult<(string?, string?)>((null, "Client not connected. Call ConnectAsync first."));
        }
        // The URL is built synchronously and wrapped in a completed task. Cancellation is checked
        // only after the work is done.
        var (url, err) = _downloader.GetVideoUrl(file, outputFileName);
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult((url, err));
    }

    public Task<(string?, string?)> GetLiveStreamUrlAsync(CancellationToken cancellationToken = default)
    {
        if (_utils == null)
        {
            return Task.FromResult<(string?, string?)>((null, "Client not connected. Call ConnectAsync first."));
        }
        // Like GetVideoUrlAsync, this is a synchronous call wrapped in a completed task, and the
        // token is checked afterwards.
        var (url, err) = _utils.GetLiveStreamUrl();
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult((url, err));
    }
}
