using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Reactive;
using Avalonia.Threading;
using GUI.Theme;

namespace GUI.Controls;

/// <summary>
/// The bordered carve every panel's rows share. Chrome = border weight.
/// Resting Clear border; hover, keyboard focus and drag-over paint the caller's accent;
/// destructive-confirm plays a red flash through <see cref="Flasher"/>. Owns no key handling
/// and no click contract; the optional <c>BoxShadow</c> focus ring is <see cref="FocusRing.Attach"/>.
/// </summary>
internal static class Carve
{
	/// <summary>A configured Border: 48 piece-row height, Content Carve, corner-1, Hairline weight, resting Clear border with the shared crossfade. Callers supply padding and cell layout.</summary>
	internal static Border CreateRow() => new()
	{
		Height = Metrics.InputRowHeight,
		Background = Palette.CarveBrush,
		CornerRadius = Metrics.RadiusRow,
		BorderThickness = Metrics.Hairline,
		BorderBrush = Palette.ClearBrush,
		Transitions =
		[
			Anim.Brush(Border.BorderBrushProperty)
		],
	};

	/// <summary>Wire resting -> accent on hover, keyboard focus within the owner and drag-over,
	/// plus a reusable destructive-confirm flasher. The returned <see cref="RowChrome"/> is a render
	/// seam; interactions are attached to stable owners elsewhere.</summary>
	internal static RowChrome Wire(Border chrome, InputElement owner, IBrush accent)
	{
		// Single border painter: every state converges here so sources never compete.
		IBrush? flash = null;
		// Each source keeps its own flag, so losing one state (say hover) leaves the accent on
		// while focus or drag-over still holds.
		bool hovered = false, focused = false, dragging = false;
		void Paint()
		{
			// A live flash frame wins over every other state; once the flasher sends its closing
			// null, the hover/focus/drag result shows again.
			chrome.BorderBrush = flash ?? (hovered || focused || dragging ? accent : Palette.ClearBrush);
		}
		owner.PointerEntered += (_, _) => { hovered = true; Paint(); };
		owner.PointerExited += (_, _) => { hovered = false; Paint(); };
		owner.GetObservable(InputElement.IsKeyboardFocusWithinProperty)
			.Subscribe(new AnonymousObserver<bool>(v => { focused = v; Paint(); }));
		// One flasher per row, so a repeat Flash restarts the same timer instead of stacking two
		// sequences on the rim.
		var flasher = new Flasher(brush => { flash = brush; Paint(); });
		return new RowChrome(v => { dragging = v; Paint(); }, flasher.Start);
	}

	/// <summary>Flash a caller-owned border — the shared destructive-confirm / fault-flash move
	/// for chrome whose rim no <see cref="RowChrome.Flash"/> seam owns. Caller owns the restore
	/// contract: pass the surface's resting border so the closing null frame lands on stock chrome.</summary>
	internal static void FlashBorder(Border border, IBrush? restore)
	{
		// A fresh flasher per call: two quick calls on one border run two timers, and the later
		// one's frames win where they overlap.
		var flasher = new Flasher(brush => border.BorderBrush = brush ?? restore);
		flasher.Start();
	}

	/// <summary>Wire the drop-zone drag-enter/drag-over/drag-leave/drop events onto a panel chrome
	/// Border. Only file items count; folders are ignored. Calls setDragging(true) for a drag carrying
	/// at least one file, false otherwise; setDragging(false) on leave and on drop, then onDrop with
	/// the dropped file paths. <see cref="Wire"/> owns chrome's BorderBrush, so drag handlers must not
	/// assign it directly.</summary>
	internal static void WireDrop(Border chrome, Action<bool> setDragging, Action<IReadOnlyList<string>> onDrop)
	{
		DragDrop.SetAllowDrop(chrome, true);
		chrome.AddHandler(DragDrop.DragEnterEvent, (_, e) =>
		{
			// File items only, not storage items broadly: a transferred folder must not raise the drag-over state.
			bool hasFiles = DroppedPaths(e).Count > 0;
			// DragEnter and DragOver repeat the same check because the effect must be set on every
			// over event, or the drag falls back to rejected.
			e.DragEffects = hasFiles ? DragDropEffects.Copy : DragDropEffects.None;
			setDragging(hasFiles);
			e.Handled = true;
		});
		chrome.AddHandler(DragDrop.DragOverEvent, (_, e) =>
		{
			bool hasFiles = DroppedPaths(e).Count > 0;
			e.DragEffects = hasFiles ? DragDropEffects.Copy : DragDropEffects.None;
			setDragging(hasFiles);
			e.Handled = true;
		});
		// Leave always clears the state even when the drag held no files, which is harmless since
		// Paint is idempotent.
		chrome.AddHandler(DragDrop.DragLeaveEvent, (_, _) => setDragging(false));
		chrome.AddHandler(DragDrop.DropEvent, (_, e) =>
		{
			// Clear drag-over before the drop callback runs, so chrome is already at rest if
			// onDrop opens UI or throws.
			setDragging(false);
			var paths = DroppedPaths(e);
			// Empty drop: reject like every other non-accepted drag, never a success effect with no work.
			e.DragEffects = paths.Count > 0 ? DragDropEffects.Copy : DragDropEffects.None;
			e.Handled = true;
			// An empty result never reaches onDrop, so callers can assume at least one path.
			if (paths.Count > 0)
				onDrop(paths);
		});
	}

	/// <summary>Local paths of the file items carried by a drag/drop event; items without a local path are skipped.</summary>
	private static List<string> DroppedPaths(DragEventArgs e)
	{
		var paths = new List<string>();
		// Null means the drag carries no file data at all; return the empty list rather than
		// throwing.
		IStorageItem[]? files = e.DataTransfer.TryGetFiles();
		if (files is null)
			return paths;
		foreach (IStorageItem item in files)
		{
			// Folders come through as storage items too; only IStorageFile is kept.
			if (item is IStorageFile)
			{
				// Items with no local path map to empty and get dropped.
				string path = item.TryGetLocalPath() ?? string.Empty;
				if (path.Length > 0)
					paths.Add(path);
			}
		}
		return paths;
	}
}

/// <summary>Render seam a panel's row consumes: <see cref="SetDragging"/> feeds the drag-over
/// state into <see cref="Carve.Wire"/>'s single border painter and <see cref="Flash"/> plays the
/// destructive-confirm flash.</summary>
internal readonly record struct RowChrome(Action<bool> SetDragging, Action Flash);

/// <summary>Alternating <see cref="Palette.Red"/> (the destructive-SEMANTIC confirm color) and
/// <see cref="Palette.TextBrush"/> frames, one per <see cref="Motion.FlashHop"/>, ending with a
/// null frame so the owner restores its resting brush; no shake, no neon.</summary>
internal sealed class Flasher
{
	/// <summary>
	/// Five frames with one hop between each: red, text, red, text, red, then the null frame after
	/// the fifth tick, so a full flash runs 5 × FlashHop.
	/// </summary>
	private static readonly IBrush?[] Sequence =
	[
		Palette.RedBrush, Palette.TextBrush, Palette.RedBrush, Palette.TextBrush,
		Palette.RedBrush,
	];

	private readonly Action<IBrush?> _apply;
	private readonly DispatcherTimer _timer;
	/// <summary>
	/// Index of the frame now showing; 0 right after Start.
	/// </summary>
	private int _index;

	public Flasher(Action<IBrush?> apply)
	{
		_apply = apply;
		_timer = new DispatcherTimer { Interval = Motion.FlashHop };
		_timer.Tick += (_, _) => Advance();
	}

	/// <summary>Restart-safe: a live flash dies and this one plays from hop zero.</summary>
	public void Start()
	{
		// Stop before resetting so a pending tick from a live flash cannot advance the new
		// sequence.
		_timer.Stop();
		_index = 0;
		// The first frame is applied at once; the timer only drives frames after it.
		_apply(Sequence[0]);
		_timer.Start();
	}

	private void Advance()
	{
		if (++_index < Sequence.Length)
			_apply(Sequence[_index]);
		else
		{
			_timer.Stop();
			// The null frame tells the owner to go back to its resting brush; the timer is stopped
			// first so it fires once.
			_apply(null);
		}
	}
}

/// <summary>One shared crossfade definition (<see cref="Motion"/>) for every animated
/// color/size edge so no panel hand-rolls transitions.</summary>
internal static class Anim
{
	internal static BrushTransition Brush(AvaloniaProperty property, TimeSpan? duration = null) => new()
	{
		Property = property,
		Duration = duration ?? Motion.Standard,
		Easing = Motion.EaseStandard,
	};

	internal static DoubleTransition Double(AvaloniaProperty property, TimeSpan? duration = null) => new()
	{
		Property = property,
		Duration = duration ?? Motion.Standard,
		Easing = Motion.EaseStandard,
	};

	internal static TransformOperationsTransition Transform(TimeSpan? duration = null, Avalonia.Animation.Easings.Easing? easing = null) => new()
	{
		Property = Visual.RenderTransformProperty,
		Duration = duration ?? Motion.Standard,
		Easing = easing ?? Motion.EaseStandard,
	};
}
