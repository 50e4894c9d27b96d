/*
 * Downloads recordings found by a search from the camera into a local directory, in one of two
 * modes chosen at construction. DownloadAsync checks its arguments, sorts the files by start time,
 * and then either passes every playback URL to FFmpegUtils to fetch and join into one output file,
 * or fetches each file over HTTP in parallel tasks capped by a semaphore, retrying each file on
 * its own. Both modes build their URLs with GetVideoUrl and send requests through the
 * authenticator's HttpClient. Errors come back as a message string, with null meaning success,
 * while cancellation is rethrown. Each mode writes to a temporary file and only moves it to its
 * final name once the whole download has finished.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Nornevia;
using Utils.CameraInterface.Core.Models;

namespace Utils.CameraInterface.Providers.Reolink;

public class ReolinkDownloader
{
	private readonly ReolinkAuthenticator _auth;
	private readonly HttpClient _http;
	/// <summary>
	/// Used only in HTTP mode, where it sets the semaphore count, i.e. how many files download at
	/// once.
	/// </summary>
	private readonly int _maxConcurrency;
	/// <summary>
	/// Picks the path in DownloadAsync: true joins all files through FFmpegUtils, false saves each
	/// file on its own over HTTP.
	/// </summary>
	private bool _useFFmpeg;

	public ReolinkDownloader(ReolinkAuthenticator auth, int maxConcurrency = 1, bool useFFmpeg = true)
	{
		_auth = auth ?? throw new ArgumentNullException(nameof(auth));
		_http = auth.HttpClient;
		_maxConcurrency = maxConcurrency;
		_useFFmpeg = useFFmpeg;
	}

	/// <summary>
	/// Returns null on success or an error message; bad arguments are reported this way rather than
	/// thrown, but OperationCanceledException propagates.
	/// </summary>
	public async Task<string?> DownloadAsync(
		IList<VideoFile> files,
		string destinationDirectory,
		IProgress<ProgressInfo>? progress = null,
		CancellationToken cancellationToken = default)
	{
		if (files == null)
		{
			return "Argument error in DownloadAsync: File list is null.";
		}

		if (string.IsNullOrEmpty(destinationDirectory))
		{
			return "Argument error in DownloadAsync: Destination directory is required.";
		}

		Directory.CreateDirectory(destinationDirectory);

		// Copies into a new list, so the caller's list keeps its order; the FFmpeg path combines
		// parts in this order and names its output from the first and last entries.
		files = files.OrderBy(f => f.StartTime).ToList();
		if (_useFFmpeg)
		{
			return await DownloadUsingFFmpegAsync(files, destinationDirectory, progress, cancellationToken)
				.ConfigureAwait(false)
				;
		}

		return await DownloadOverHttpAsync(files, destinationDirectory, progress, cancellationToken, _maxConcurrency)
			.ConfigureAwait(false)
			;
	}

	/// <summary>
	/// Builds a Playback URL without any network call; e.g. remote name "/a/b/clip.mp4" with no
	/// output name gives output "clip.mp4".
	/// </summary>
	public (string? Url, string? Error) GetVideoUrl(
		VideoFile file,
		string? outputFileName = null)
	{
		if (file == null)
		{
			return (null, "Argument error in GetVideoUrl: File is null.");
		}

		string remoteFile = file.Name;
		string outName = string.IsNullOrEmpty(outputFileName) ? Path.GetFileName(remoteFile) : outputFileName;

		// Use Reolink CGI API: cmd=Playback&source=<remote path from camera>&output=<name of file camera should create output with>
		var url = _auth.BaseUrl + "?cmd=Playback"
			+ $"&source={Uri.EscapeDataString(remoteFile)}" // Reolink docs says: filename with path from search, starts with "/mnt/..."
			+ $"&output={Uri.EscapeDataString(outName)}"	// Reolink docs says: filename just for the output - строка формата utf8, не длиннее 64 байтов, указывает имя загружаемого файла
			+ _auth.GetAuthQueryParameters()
			;
		return (url, null);
	}

	private async Task<string?> DownloadUsingFFmpegAsync(
		IList<VideoFile> files,
		string destinationDirectory,
		IProgress<ProgressInfo>? progress,
		CancellationToken cancellationToken)
	{
		// With one file the output keeps that file's name; with several it is named from the first
		// start and last end time; with none it stays empty, but the empty URL list returns an
		// error before the name is used.
		string outputFileName = string.Empty;
		if (files.Count == 1)
		{
			outputFileName = Path.GetFileName(files.First().Name);
		}
		else if (files.Count > 1)
		{
			var firstStart = files.First().StartTime.ToString("yyyyMMdd_HHmmss");
			var lastEndTime = files.Last().EndTime.ToString("yyyyMMdd_HHmmss");
			outputFileName = $"Reolink_WA_{firstStart}_to_{lastEndTime}.mp4";
		}

		var outputFilePath = Path.Combine(destinationDirectory, outputFileName);

		// The whole job is reported as one file whose total is the sum of the searched sizes.
		long overallTotalBytes = files.Sum(f => f.SizeBytes);
		var currentProgressInfo = new ProgressInfo(totalFiles: 1, totalBytes: overallTotalBytes);

		// Each report sends a fresh copy, so the receiver never sees the shared instance change
		// under it; Progress<T> runs this callback on the captured synchronization context or the
		// thread pool.
		IProgress<long> ffmpegByteProgress = new Progress<long>(bytesCompleted =>
		{
			currentProgressInfo.BytesCompleted = bytesCompleted;
			var clonedInfo = new ProgressInfo(currentProgressInfo.TotalFiles, currentProgressInfo.TotalBytes)
			{
				BytesCompleted = currentProgressInfo.BytesCompleted,
				FilesCompleted = currentProgressInfo.FilesCompleted,
				FilesFailed = currentProgressInfo.FilesFailed
			};
			progress?.Report(clonedInfo);
		});

		var urls = files.Select(f => GetVideoUrl(f, Path.GetFileName(f.Name)).Url!).ToList();

		if(urls.Count == 0)
		{
			return "Unexpected error in DownloadUsingFFmpegAsync: No urls found.";
		}

		// Path.GetTempFileName creates an empty file in the system temp folder, which then holds
		// the URL list that FFmpegUtils reads.
		var tempPartsFilePath = Path.GetTempFileName();

		// The temporary output sits in the destination directory and keeps the final extension, so
		// the later move stays within one directory.
		var tempOutputFileName = $"{Guid.NewGuid():N}.tmp{Path.GetExtension(outputFileName)}";
		var tempOutputPath = Path.Combine(destinationDirectory, tempOutputFileName);

		try
		{
			await FFmpegUtils.CreatePartsFileAsync(urls, tempPartsFilePath, cancellationToken).ConfigureAwait(false);
			cancellationToken.ThrowIfCancellationRequested();

			IProgress<string> logProgress = new Progress<string>(logLine =>
			{
				Console.WriteLine("[FFMPEG]: " + logLine);
			});
			var ffmpegError = await FFmpegUtils.DownloadAndCombineAsync(
				tempPartsFilePath,
				tempOutputPath,
				ffmpegByteProgress,
				logProgress,
				cancellationToken
				).ConfigureAwait(false);

			// Any non-empty string from FFmpegUtils counts as failure, and the temporary output is
			// deleted in finally.
			if (!string.IsNullOrEmpty(ffmpegError))
			{
				currentProgressInfo.FilesFailed = 1;
				return ffmpegError.Trim();
			}

			// Overwrites any existing file with the same name; after the move the temporary path
			// no longer exists, so the cleanup below skips it.
			File.Move(tempOutputPath, outputFilePath, true);
			currentProgressInfo.FilesCompleted = 1;
			return null;
		}
		catch (OperationCanceledException)
		{
			// Propagate specific cancellation
			throw;
		}
		catch (Exception ex)
		{
			currentProgressInfo.FilesFailed = 1;
			return ex.Message.Trim();
		}
		finally
		{
			// On success the byte count is forced to the total, so the last report shows
			// completion even if the final byte report lagged or the real size differed from the
			// searched sizes.
			if (currentProgressInfo.FilesCompleted == 1)
			{
				currentProgressInfo.BytesCompleted = currentProgressInfo.TotalBytes;
			}
			var finalReportInfo = new ProgressInfo(currentProgressInfo.TotalFiles, currentProgressInfo.TotalBytes)
			{
				BytesCompleted = currentProgressInfo.BytesCompleted,
				FilesCompleted = currentProgressInfo.FilesCompleted,
				FilesFailed = currentProgressInfo.FilesFailed
			};
			progress?.Report(finalReportInfo);

			if (System.IO.File.Exists(tempPartsFilePath))
			{
				try
				{
					System.IO.File.Delete(tempPartsFilePath);
				}
				catch
				{ /* ignore cleanup error */
				}
			}
			if (System.IO.File.Exists(tempOutputPath)) // Cleanup by-product
			{
				try
				{
					System.IO.File.Delete(tempOutputPath);
				}
				catch
				{ /* ignore cleanup error */
				}
			}
		}
	}

	/// <summary>
	/// Starts one task per file at once, but the semaphore lets only maxConcurrency of them
	/// download at a time; e.g. 10 files with 2 give five rounds of two. One file failing does not
	/// stop the others, and the first failure message is returned.
	/// </summary>
	private async Task<string?> DownloadOverHttpAsync(
		IList<VideoFile> files,
		string destinationDirectory,
		IProgress<ProgressInfo>? progress,
		CancellationToken cancellationToken,
		int maxConcurrency)
	{
		// The total byte count is 0 here, so only file counts are tracked in this mode.
		var currentProgressInfo = new ProgressInfo(files.Count, 0);
		progress?.Report(currentProgressInfo);

		var semaphore = new SemaphoreSlim(maxConcurrency);
		var downloadTasks = new List<Task>();
		string? firstError = null;

		// throttle and wait - kind of wait all but runs maxConcurrency in parallel
		foreach (var file in files)
		{
			// If the token is already cancelled, Task.Run does not start the delegate and the task
			// ends as cancelled.
			downloadTasks.Add(Task.Run(async () =>
			{
				try
				{
					await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);

					// Each file is saved under the last part of its remote name, so two remote
					// files with the same name would end up at one path.
					var destinationPath = Path.Combine(destinationDirectory, Path.GetFileName(file.Name));
					await DownloadAsyncWithRetry(
						file,
						destinationPath,
						cancellationToken
					).ConfigureAwait(false);

					// Increment after successful download.
					lock (currentProgressInfo)
					{
						currentProgressInfo.FilesCompleted++;
					}
				}
				catch (OperationCanceledException)
				{
					lock (currentProgressInfo)
					{
						currentProgressInfo.FilesFailed++;
					}
					throw; // Re-throw to let caller know the operation was cancelled.
				}
				catch (Exception ex)
				{
					lock (currentProgressInfo)
					{
						currentProgressInfo.FilesFailed++;
						// Kept under the lock so that only the earliest failure message survives.
						firstError ??= ex.Message.Trim();
					}
				}
				finally
				{
					semaphore.Release();
					// Reports the shared instance itself, not a copy as in the FFmpeg path.
					progress?.Report(currentProgressInfo); // Report after each file attempt (progress or failed)
				}
			}, cancellationToken));
		}

		// Other errors are caught inside each task, so WhenAll throws only when a task was
		// cancelled.
		await Task.WhenAll(downloadTasks).ConfigureAwait(false);

		// Final progress report is handled within the loop or in finally blocks of each task.
		// If cancellation occurs midway, some files might be marked as failed.

		return firstError;
	}

	/// <summary>
	/// Tries up to 5 times; an HttpRequestException, including a non-success status from
	/// EnsureSuccessStatusCode, on attempts 1 to 4 waits 5, 10, 20, then 40 seconds before trying
	/// again; on attempt 5 it propagates, as does any other exception.
	/// </summary>
	private async Task DownloadAsyncWithRetry(VideoFile file, string destinationPath,
		CancellationToken cancellationToken)
	{
		var delay = TimeSpan.FromSeconds(5);

		var url = GetVideoUrl(file, Path.GetFileName(destinationPath)).Url;

		for (int attempt = 1; attempt <= 5; attempt++)
		{
			try
			{
				// ResponseHeadersRead streams the body to disk instead of buffering the whole
				// video in memory.
				using var resp = await _http.GetAsync(url!, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
				resp.EnsureSuccessStatusCode();

				var tempFilePath = Path.Combine(Path.GetDirectoryName(destinationPath) !, Guid.NewGuid().ToString() + ".tmp");

				try
				{
					await using (var fs = new FileStream(tempFilePath, FileMode.Create, FileAccess.Write, FileShare.None,
						       bufferSize: 4096, useAsync: true))
					using (var networkStream = await resp.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
					{
						await networkStream.CopyToAsync(fs, 81920, cancellationToken).ConfigureAwait(false);
					}

					// Runs after the file stream is closed, so the temporary file is complete and
					// free to move.
					File.Move(tempFilePath, destinationPath, true);
					break; // Success, exit retry loop
				}
				finally
				{
					// After a successful move the temporary file is gone, so only a partial
					// download left by a failure is deleted.
					if (File.Exists(tempFilePath))
					{
						try
						{
							File.Delete(tempFilePath);
						}
						catch
						{
							// Ignore errors during cleanup
						}
					}
				}
			}
			catch (HttpRequestException) when (attempt < 5)
			{
				await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
				delay *= 2;
			}
			catch (OperationCanceledException)
			{
				throw;
			}
		}
	}
}
