using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Core.Runtime;
using Core.Utils.Logging;
using Core.Utils.Media;
using GUI.Helper;
using Nornevia;

namespace GUI.Windows.Wizard;

/// <summary>
/// Produces one preview image for the source the wizard was handed. Every
/// page shares it rather than asking the recorder page to do it.
///
/// Two concurrent extractions of the same source thrash a hard drive's read
/// head and time out, so one run at a time is the whole design: a second
/// request returns the first's task rather than starting its own.
/// </summary>
internal static class SnapshotProvider
{
	private static string _key = string.Empty;
	private static Task<string> _pending;
	private static CancellationTokenSource _cts;

	/// <summary>The thing worth keying on: what was chosen, in what mode.</summary>
	public static string KeyFor(PipelineOptions options) =>
		$"{options.Mode}|{string.Join("|", options.Mode == ProcessingMode.Stitch ? options.LeftInput.Concat(options.RightInput) : options.Input)}";

	/// <summary>
	/// Starts an extraction, or returns the one already running or finished
	/// for the same source.
	/// </summary>
	public static Task<string> GetAsync(PipelineOptions options)
	{
		if (options.Mode == ProcessingMode.Stitch)
			return Task.FromResult(string.Empty);

		var key = KeyFor(options);
		// Reuse a matching task while it runs, or once it has produced a path; a failed, cancelled
		// or empty result for the same key starts a fresh attempt.
		if (_pending != null && _key == key &&
			(!_pending.IsCompleted || (_pending.IsCompletedSuccessfully && _pending.Result.Length > 0)))
		{
			return _pending;
		}

		// Only one extraction is live: the previous one is cancelled before the new one starts,
		// even if it was for another source.
		_cts?.Cancel();
		_cts?.Dispose();
		// Each run gets 45 seconds, after which the token ends the seek loop.
		_cts = new CancellationTokenSource(TimeSpan.FromSeconds(45));
		_key = key;
		_pending = ExtractAsync(options.Input.ToArray(), _cts.Token);
		return _pending;
	}

	/// <summary>
	/// Fire and forget; a later GetAsync with the same key picks up this task.
	/// </summary>
	public static void Prime(PipelineOptions options) => _ = GetAsync(options);

	private static async Task<string> ExtractAsync(IReadOnlyList<string> inputs, CancellationToken token)
	{
		try
		{
			var sources = MediaTools.SortSources(inputs);
			if (sources.Count == 0)
				return string.Empty;

			// The middle source of the sorted list is used, so the preview does not come from the
			// first or last file.
			var source = sources[sources.Count / 2];
			var isStream = MediaTools.IsLiveStream(source) || source.StartsWith("http", StringComparison.OrdinalIgnoreCase);
			if (!isStream && !File.Exists(source))
				return string.Empty;

			var outDir = BitmapExtensions.GetDestinationImagePath();
			var stem = isStream
				? Path.GetRandomFileName()
				: $"{Path.GetFileName(source)}.{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source)))[..8]}";
			var jpegPath = Path.Combine(outDir, stem + ".jpg");

			// Files start 540s in and halve on each failure; at 60s or below the seek drops to 0,
			// so 540, 270, 135, 67.5, then 0. A stream only tries 0, as its minimum of -1 ends the
			// loop after one attempt.
			var seekTime = isStream ? 0d : 540d;
			var minSeek = isStream ? -1d : 10d;
			while (seekTime > minSeek)
			{
				if (token.IsCancellationRequested)
					break;
				seekTime = seekTime <= 60 ? 0 : seekTime;

				string err;
				try
				{
					err = await FFmpegUtils.SaveVideoSnapshotAsync(source, jpegPath, seekTime, token) ?? string.Empty;
				}
				catch (Exception e)
				{
					Logger.Log($"Snapshot extraction failed: {e.Message}", true);
					break;
				}

				if (err.Length == 0)
				{
					Logger.Log($"Saved snapshot from ts: {Math.Round(seekTime, 1)}s to {jpegPath}.", true);
					break;
				}
				Logger.Log($"Failed to save snapshot from ts: {Math.Round(seekTime, 1)}s", true);
				seekTime = isStream ? minSeek : seekTime / 2;
			}

			// The file check covers every exit: success, cancellation, an exception or running out
			// of seeks.
			return File.Exists(jpegPath) ? jpegPath : string.Empty;
		}
		catch (Exception e)
		{
			Logger.Log($"Snapshot extraction failed: {e}", true);
			return string.Empty;
		}
	}
}
