/*
 * Keeps the wizard's list of chosen media sources and, in the background, works out which of them
 * are usable. SetSources sorts the input, resets every result and starts a probe. When the probe
 * finishes, it moves to the UI thread before writing the active sources, the error text, the media
 * info and the prepared input, then raises StateChanged. SelectionVersion rises on every
 * SetSources or Clear. A probe that finishes after a newer selection or a Clear therefore drops
 * its results. Callers can await AwaitPendingPreparationAsync before reading PlaybackInput.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Threading;
using Core.Utils.Logging;
using Core.Utils.Media;
using GUI.Localization;

namespace GUI.Windows.Wizard;

internal sealed class FilteredSourceSelectionState
{
	private readonly string _logTag;
	private readonly string _displayLabel;
	private readonly Action<string, Color> _notify;
	private readonly bool _probeSingleSource;
	private CancellationTokenSource _probeCancellation;
	private Task _pendingProbeTask;

	public Action StateChanged;

	public FilteredSourceSelectionState(
		string logTag,
		string displayLabel,
		Action<string, Color> notify,
		bool probeSingleSource = true)
	{
		_logTag = logTag;
		_displayLabel = displayLabel;
		_notify = notify;
		_probeSingleSource = probeSingleSource;
	}

	public IReadOnlyList<string> OriginalSources { get; private set; } = Array.Empty<string>();
	public IReadOnlyList<string> ActiveSources { get; private set; } = Array.Empty<string>();
	public string LastProbeError { get; private set; }
	public MediaInfo? LastMediaInfo { get; private set; }

	/// <summary>
	/// The prepared form of the active sources that the next run should consume.
	/// </summary>
	public MediaTools.PreparedInput PlaybackInput { get; private set; }
	public bool IsProbeRunning => _pendingProbeTask != null && !_pendingProbeTask.IsCompleted;
	public int SelectionVersion { get; private set; }

	public void SetSources(IEnumerable<string> sources)
	{
		CancelPendingProbe();

		var originalSources = MediaTools.SortSources(sources).ToArray();
		// Raising the version before any await makes the UI callback of any probe still in flight
		// see a mismatch and discard its results.
		SelectionVersion++;
		OriginalSources = originalSources;
		ActiveSources = originalSources;
		LastProbeError = null;
		LastMediaInfo = null;
		PlaybackInput = null;
		// With this null, AwaitPendingPreparationAsync completes at once when no probe is started
		// below.
		_pendingProbeTask = null;

		// With single-source probing on, the threshold is 0, so any non-empty list is probed. With
		// it off, the threshold is 1. One file then returns here with ActiveSources equal to the
		// sorted input and PlaybackInput left null.
		if (originalSources.Length <= (_probeSingleSource ? 0 : 1))
			return;

		var version = SelectionVersion;
		var cancellation = new CancellationTokenSource();
		_probeCancellation = cancellation;
		_pendingProbeTask = ProbeSourcesAsync(originalSources, version, cancellation);
	}

	/// <summary>
	/// If no probe was started, this returns an already-completed task, so awaiting it never
	/// blocks.
	/// </summary>
	public Task AwaitPendingPreparationAsync() => _pendingProbeTask ?? Task.CompletedTask;

	public void Clear()
	{
		CancelPendingProbe();
		SelectionVersion++;
		OriginalSources = Array.Empty<string>();
		ActiveSources = Array.Empty<string>();
		LastProbeError = null;
		LastMediaInfo = null;
		PlaybackInput = null;
		_pendingProbeTask = null;
	}

	private async Task ProbeSourcesAsync(
		string[] sortedSources,
		int version,
		CancellationTokenSource cancellation)
	{
		try
		{
			var result = await MediaTools.ProbeAsync(
				sortedSources,
				filterByHighestResolution: true,
				log: message => Logger.Log($"[{_logTag}] {message}", true),
				cancellationToken: cancellation.Token);
			var info = result.Info;
			// The input is prepared here, off the UI thread. It stays null for a live source or
			// when no source survived filtering.
			var prepared = info.IsLive || info.ActiveSources is null || info.ActiveSources.Count == 0
				? null
				: MediaTools.PrepareInput(info.ActiveSources, sourceDurations: info.ActiveSourceDurations);

			await Dispatcher.UIThread.InvokeAsync(() =>
			{
				// Both checks are needed. Cancellation covers a probe that was stopped, and the
				// version covers a newer selection made while this callback was queued.
				if (cancellation.IsCancellationRequested || version != SelectionVersion)
					return;

				ActiveSources = result.Info.ActiveSources.ToArray();
				LastProbeError = ActiveSources.Count > 0
					? null
					: Strings.SourceNoValidVideos;
				LastMediaInfo = result.Info;
				PlaybackInput = prepared;

				// For example, 5 sources with 3 active gives a yellow notice that 2 were excluded.
				if (ActiveSources.Count != OriginalSources.Count)
				{
					_notify?.Invoke(
						Strings.SourceExcluded(_displayLabel, OriginalSources.Count - ActiveSources.Count),
						Colors.Yellow);
				}

				StateChanged?.Invoke();
			});
		}
		catch (OperationCanceledException)
		{
			// A newer selection superseded this probe.
		}
		catch (Exception ex)
		{
			Logger.Log($"[{_logTag}] Probe failed: {ex}", true);
			await Dispatcher.UIThread.InvokeAsync(() =>
			{
				// Only the version is checked here, because a failure handler still runs when the
				// token was never cancelled.
				if (version != SelectionVersion)
					return;
				ActiveSources = Array.Empty<string>();
				LastProbeError = Strings.SourceAnalyzeFailed(ex.Message);
				LastMediaInfo = null;
				PlaybackInput = null;
				StateChanged?.Invoke();
			});
		}
		finally
		{
			// The field is cleared only when it still holds this probe's source. A newer source
			// stored by a later SetSources must stay reachable for cancelling.
			if (ReferenceEquals(_probeCancellation, cancellation))
				_probeCancellation = null;
			cancellation.Dispose();
		}
	}

	/// <summary>
	/// This only signals cancellation. The probe's own finally block clears the field and disposes
	/// the source.
	/// </summary>
	private void CancelPendingProbe()
	{
		if (_probeCancellation is null)
			return;
		try
		{
			_probeCancellation.Cancel();
		}
		catch (ObjectDisposedException)
		{
			// A finishing probe disposed its own source concurrently. The generation
			// and local-token checks already keep that callback from applying.
		}
	}
}
