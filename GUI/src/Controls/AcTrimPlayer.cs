/*
 * Plays a media file in a preview surface and lets the user pick a trim range on a scrub bar.
 * `OpenAsync` opens a `VideoPlayer` off the UI thread and runs its message loop as a background
 * task. The UI steers that loop only through queued messages (seek, end time, play/pause, exit),
 * and a finished loop is started again by the next seek or play. Frames arrive on the loop thread
 * and write the position, which a 100 ms UI timer reads to move the playhead and the readout. UI
 * times are seconds from the file start, and every time sent to the player adds `_offset`.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Reactive;
using Avalonia.Threading;
using Core.Utils.Logging;
using Core.Utils.Media;
using GUI.Theme;
using Nornevia;

namespace GUI.Controls;

/// <summary>
/// Embedded 16:9 preview that plays a file through Nornevia's <see cref="VideoPlayer"/> on a
/// background thread, with Play/Pause, a scrub bar carrying the playhead and two trim handles, and
/// a time readout. Dragging a handle and letting go commits that end of the trim. Times are
/// seconds from the start of the file.
/// </summary>
public class AcTrimPlayer : UserControl
{
    /// <summary>
    /// Which part of the bar the current press is moving; it is set on press and reset to `None` on
    /// release.
    /// </summary>
    private enum Drag { None, Playhead, Start, End }
    private const double HandleWidth = 10;

    private readonly AcVideoSurface _surface = new();
    private readonly AcButton _play;
    private readonly TextBlock _time;
    private readonly Border _bar;
    private readonly Border _range, _shadeStart, _shadeEnd, _playhead, _startHandle, _endHandle;
    private readonly DispatcherTimer _timer;

    private VideoPlayer? _player;
    /// <summary>
    /// The task running the player's message loop. When it is null or completed, `Send` drops every
    /// message except a seek.
    /// </summary>
    private Task? _loop;
    /// <summary>
    /// The source's start time on the player's clock: it is added to each time sent and subtracted
    /// from each frame time.
    /// </summary>
    private double _offset;
    private double _duration;
    /// <summary>
    /// Written by the frame callback on the loop thread and by `Seek` on the UI thread, and read
    /// with `Volatile` in `Place`.
    /// </summary>
    private double _position;
    private double? _trimStart, _trimEnd;
    private Drag _drag;
    /// <summary>
    /// Tick count of the last seek sent, which lets `DragTo` send at most one drag seek every 80
    /// ms.
    /// </summary>
    private long _lastSeek;

    /// <summary>Raised when the user lets go of the start handle (seconds).</summary>
    public event Action<double>? TrimStartCommitted;
    /// <summary>Raised when the user lets go of the end handle (seconds).</summary>
    public event Action<double>? TrimEndCommitted;

    public AcTrimPlayer()
    {
        var preview = new Border
        {
            Background = Palette.BgDeepBrush,
            CornerRadius = Metrics.RadiusPreview,
            ClipToBounds = true,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new AcAspectBox { MinHeight = 360, Child = _surface },
        };

        // Stays disabled until `OpenAsync` succeeds, and `CloseAsync` disables it again.
        _play = new AcButton(string.Empty, TogglePlay, "dark", "sm", Icons.Play) { IsEnabled = false };
        _time = AcText.MakeTabular(Clock(0) + " / " + Clock(0), new TextStyleToken(12.5, FontWeight.SemiBold, Palette.Text2Brush));
        _time.VerticalAlignment = VerticalAlignment.Center;

        // Left-aligned, vertically centred strips whose horizontal place is their left margin,
        // which `Place` sets.
        Border Fill(IBrush brush, double height) => new()
        {
            Background = brush, Height = height,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _range = Fill(Palette.GreenA25Brush, 6);
        _shadeStart = Fill(Palette.ScrimBrush, 28);
        _shadeEnd = Fill(Palette.ScrimBrush, 28);
        _playhead = Fill(Palette.TextBrush, 28);
        _playhead.Width = 2;
        _startHandle = Fill(Palette.GreenButtonBrush, 28);
        _endHandle = Fill(Palette.GreenButtonBrush, 28);
        _startHandle.Width = _endHandle.Width = HandleWidth;
        _startHandle.CornerRadius = _endHandle.CornerRadius = new CornerRadius(3);
        _bar = new Border
        {
            Height = 28,
            Background = Palette.ClearBrush,
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = new Panel
            {
                Children =
                {
                    new Border
                    {
                        Height = 6, CornerRadius = new CornerRadius(3),
                        Background = Palette.SurfaceHighBrush,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                    _range, _shadeStart, _shadeEnd, _playhead, _startHandle, _endHandle,
                },
            },
        };
        // Every mark is placed from the bar's width, so each resize runs `Place` again.
        _bar.GetObservable(BoundsProperty).Subscribe(new AnonymousObserver<Rect>(_ => Place()));
        _bar.PointerPressed += OnBarPressed;
        // Moves only count during a drag, and because the pointer is captured they keep arriving
        // outside the bar.
        _bar.PointerMoved += (_, e) => { if (_drag != Drag.None) DragTo(e.GetPosition(_bar).X, final: false); };
        _bar.PointerReleased += (_, e) =>
        {
            // The final `DragTo` raises the commit event and sends an unthrottled seek before the
            // capture is released.
            if (_drag == Drag.None) return;
            DragTo(e.GetPosition(_bar).X, final: true);
            e.Pointer.Capture(null);
            _drag = Drag.None;
        };

        Content = new StackPanel
        {
            Spacing = 10,
            Children =
            {
                preview,
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                    ColumnSpacing = 14,
                    Children = { _play.Col(0), _bar.Col(1), _time.Col(2) },
                },
            },
        };

        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _timer.Tick += (_, _) => Refresh();
        // Shown only while a file is open.
        IsVisible = false;
        // At zero width every mark collapses onto x = 5; the bounds subscription places them
        // properly once the bar is laid out.
        Place();
    }

    public async Task OpenAsync(MediaTools.PreparedInput input, int width, int height, double durationSeconds)
    {
        // Awaiting the close means the previous loop has exited and its player is closed before
        // the new player is created.
        await CloseAsync();
        var player = new VideoPlayer();
        // Stored before the await, so a `CloseAsync` or a second `OpenAsync` in the meantime
        // clears or replaces it, which the check after the await detects.
        _player = player;
        // A negative duration becomes 0, which makes `OnBarPressed` ignore presses and lets the
        // range cover the whole bar.
        _duration = Math.Max(0, durationSeconds);
        _position = 0;
        bool opened = false;
        try
        {
            opened = await Task.Run(() => player.Open(input.Source, input.InputOptions, input.InputFormat, log: m => Logger.Log(m)));
        }
        catch (Exception exception)
        {
            Logger.Log($"[trim player] open failed: {exception.Message}", logToErrorStream: true);
        }
        // A close or another open during the await took over.
        if (_player != player) { if (opened) _ = Task.Run(player.Close); return; }
        if (!opened) { _player = null; return; }

        _offset = player.SourceStartTime;
        var (h, w) = player.OutputResolution;
        // Copied to a local, so the callback on the loop thread keeps using this open's offset.
        double offset = _offset;
        player.OnNewFrame = frame =>
        {
            _surface.SubmitFrame(frame.Item1, w, h);
            Volatile.Write(ref _position, frame.Item2 - offset);
        };
        _play.IsEnabled = true;
        IsVisible = true;
        _timer.Start();
        // Starts a paused loop at the trim start, or at 0, so the player is positioned before Play
        // is pressed.
        StartLoop(_trimStart ?? 0, play: false);
        Place();
    }

    /// <summary>Idempotent; safe when nothing is open.</summary>
    public Task CloseAsync()
    {
        // The fields are cleared before any waiting, so an `OpenAsync` in flight and any pending
        // `Send` retry both see that their player is gone.
        var player = _player;
        var loop = _loop;
        _player = null;
        _loop = null;
        _timer.Stop();
        _play.IsEnabled = false;
        _play.Icon = Icons.Play;
        IsVisible = false;
        if (player is null) return Task.CompletedTask;
        _surface.Clear();
        return Task.Run(async () =>
        {
            // The reader is closed only once the loop thread has returned.
            while (loop is { IsCompleted: false })
            {
                // `ExitLoop` is queued only while the loop reports itself active, and it is sent
                // again on each 50 ms pass until the loop task completes.
                if (player.LoopActive) player.QueueMessages([new VideoPlayerMessage_ExitLoop()]);
                await Task.WhenAny(loop, Task.Delay(50));
            }
            player.Close();
        });
    }

    /// <summary>Null is unbounded. Never raises the commit events.</summary>
    public void SetTrim(double? start, double? end)
    {
        // Only a changed start seeks, so moving just the end leaves the playhead where it is.
        bool moved = start != _trimStart;
        _trimStart = start;
        _trimEnd = end;
        // With no running loop this is dropped, but the next `StartLoop` sends `EndTime` itself.
        Send(new VideoPlayerMessage_SetEndTime { Time = EndTime });
        // A new start is previewed.
        if (moved) Seek(start ?? 0);
        Place();
    }

    /// <summary>The player's loop bound: 0 means none.</summary>
    private double EndTime => _trimEnd is { } end ? _offset + end : 0;
    /// <summary>
    /// The end of the usable range in file seconds: the trim end capped at the duration, so a trim
    /// end of 90 with a duration of 60 gives 60.
    /// </summary>
    private double RangeEnd => Math.Min(_trimEnd ?? _duration, _duration);

    private void StartLoop(double at, bool play)
    {
        var player = _player;
        if (player is null) return;
        List<VideoPlayerMessage> messages =
        [
            new VideoPlayerMessage_Seek { Time = _offset + at },
            new VideoPlayerMessage_SetEndTime { Time = EndTime },
        ];
        if (play) messages.Add(new VideoPlayerMessage_Play());
        // The loop ends at the end of the file or of the trim; the next action starts a new one.
        _loop = Task.Run(() => player.StartLoop(messages));
    }

    /// <summary>Sends to a running loop; without one, only a seek starts a new (paused) loop.</summary>
    private void Send(VideoPlayerMessage message)
    {
        var player = _player;
        if (player is null) return;
        // A running loop gets the message queued. A missing or finished loop drops everything
        // except a seek, which starts a fresh paused loop at `seek.Time` minus `_offset`, back in
        // file seconds.
        if (_loop is { IsCompleted: false } loop)
        {
            // A loop that has not reached its message pump yet refuses; try again shortly.
            if (!player.QueueMessages([message]) && !loop.IsCompleted)
                DispatcherTimer.RunOnce(() => { if (_player == player) Send(message); }, TimeSpan.FromMilliseconds(30));
        }
        else if (message is VideoPlayerMessage_Seek seek) StartLoop(seek.Time - _offset, play: false);
    }

    private void TogglePlay()
    {
        if (_player is null) return;
        // A live loop only needs play and pause swapped.
        if (_loop is { IsCompleted: false })
        {
            Send(new VideoPlayerMessage_TogglePlayPause());
            return;
        }
        // A finished loop restarts at the trim start when it stopped at the end.
        double at = _position >= RangeEnd - 0.1 ? _trimStart ?? 0 : _position;
        // Being within 0.1 s of the range end counts as finished. With `RangeEnd` 60, a position
        // of 59.95 restarts at the trim start, while 42.0 resumes at 42.0.
        StartLoop(at, play: true);
    }

    private void Seek(double seconds)
    {
        // `_position` moves first, so the playhead jumps to the target before any frame from there
        // arrives.
        _position = seconds;
        _lastSeek = Environment.TickCount64;
        Send(new VideoPlayerMessage_Seek { Time = _offset + seconds });
        Place();
    }

    private void OnBarPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_player is null || _duration <= 0) return;
        double x = e.GetPosition(_bar).X;
        // The start handle is tested first, so when both handles are within 10 px of the press the
        // start wins; a press anywhere else scrubs the playhead.
        _drag = Math.Abs(x - X(_trimStart ?? 0)) <= HandleWidth ? Drag.Start
            : Math.Abs(x - X(RangeEnd)) <= HandleWidth ? Drag.End
            : Drag.Playhead;
        // Capture keeps move and release events coming to the bar after the pointer leaves it, and
        // the immediate `DragTo` makes a plain click jump.
        e.Pointer.Capture(_bar);
        DragTo(x, final: false);
        e.Handled = true;
    }

    private void DragTo(double x, bool final)
    {
        // Handles snap to whole seconds; the playhead case below computes the time again without
        // rounding.
        double t = Math.Round(Time(x));
        switch (_drag)
        {
            case Drag.Start:
                // Keeps the start at least 1 s before the range end: with `RangeEnd` 60, a drag to
                // 75 gives 59, and a `RangeEnd` below 1 pins the start to 0.
                _trimStart = Math.Clamp(t, 0, Math.Max(0, RangeEnd - 1));
                if (final) TrimStartCommitted?.Invoke(_trimStart.Value);
                t = _trimStart.Value;
                break;
            case Drag.End:
                // Keeps the end at least 1 s after the start and no later than the duration: with
                // start 10 and duration 60, a drag to 5 gives 11.
                _trimEnd = Math.Clamp(t, Math.Min((_trimStart ?? 0) + 1, _duration), _duration);
                if (final)
                {
                    TrimEndCommitted?.Invoke(_trimEnd.Value);
                    Send(new VideoPlayerMessage_SetEndTime { Time = EndTime });
                }
                // Previewing the end frame a little before the bound keeps the loop alive.
                t = Math.Max(0, _trimEnd.Value - 0.5);
                break;
            default:
                t = Time(x);
                break;
        }
        // Seeks are thinned while dragging; the final position is always sent.
        if (final || Environment.TickCount64 - _lastSeek >= 80) Seek(t);
        else Place();
    }

    private void Refresh()
    {
        var player = _player;
        // Pause shows only while the loop runs unpaused, so the icon turns back to Play once the
        // loop stops at the trim end.
        bool playing = player is not null && player.LoopActive && !player.LoopPause;
        _play.Icon = playing ? Icons.Pause : Icons.Play;
        Place();
    }

    /// <summary>
    /// Handle centres travel across the bar minus one handle width, which leaves half a handle of
    /// margin on each side.
    /// </summary>
    private double Run => Math.Max(0, _bar.Bounds.Width - HandleWidth);
    /// <summary>
    /// Converts seconds to a bar x position. With a 410-px bar (`Run` 400) and a duration of 200,
    /// 50 s maps to 5 + 0.25 × 400 = 105, and out-of-range times clamp to the ends.
    /// </summary>
    private double X(double seconds) => HandleWidth / 2 + (_duration > 0 ? Math.Clamp(seconds / _duration, 0, 1) : 0) * Run;
    /// <summary>
    /// The inverse of `X`: x = 105 gives (100 / 400) × 200 = 50 s, and with no run width the result
    /// is 0.
    /// </summary>
    private double Time(double x) => Run > 0 ? Math.Clamp((x - HandleWidth / 2) / Run, 0, 1) * _duration : 0;

    private void Place()
    {
        double start = X(_trimStart ?? 0), end = X(RangeEnd);
        // With no known duration, the range spans the whole run.
        if (_duration <= 0) end = X(0) + Run;
        // The shading covers the bar from its left edge to the start and from the end to its right
        // edge.
        _shadeStart.Width = start;
        _shadeEnd.Margin = new Thickness(end, 0, 0, 0);
        _shadeEnd.Width = Math.Max(0, _bar.Bounds.Width - end);
        _range.Margin = new Thickness(start, 0, 0, 0);
        _range.Width = Math.Max(0, end - start);
        _startHandle.Margin = new Thickness(start - HandleWidth / 2, 0, 0, 0);
        _endHandle.Margin = new Thickness(end - HandleWidth / 2, 0, 0, 0);
        double position = Volatile.Read(ref _position);
        _playhead.Margin = new Thickness(X(position) - 1, 0, 0, 0);
        _time.Text = Clock(position) + " / " + Clock(_duration);
    }

    /// <summary>
    /// Floors to whole seconds and clamps negatives to 0, so 3725.9 gives 1:02:05.
    /// </summary>
    private static string Clock(double seconds) =>
        TimeSpan.FromSeconds(Math.Max(0, Math.Floor(seconds))).ToString(@"h\:mm\:ss");
}
