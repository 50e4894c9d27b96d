/*
 * Runs one processing job through a WorkerRunner and mirrors its progress, statistics, log and
 * outcome on screen. Start resets every readout, creates the runner and a cancellation source, and
 * passes worker callbacks that post log lines, progress updates and errors onto the UI thread.
 * RunAsync awaits the run, lets pending posts drain, then calls Finish, which builds the done
 * panel and reports the status to the owner. The latest update, kept in _last, feeds the bar, the
 * stats grid, ProgressFraction and the speed summary. Pause, stop and the auto-start countdown run
 * on the UI thread and are gated by IsRunning and _stopping.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Core.Runtime;
using Core.Utils.Logging;
using GUI.Common;
using GUI.Controls;
using GUI.Localization;
using GUI.Theme;

namespace GUI.Windows.Wizard;

/// <summary>
/// The processing page: runs one job in the worker process and shows its progress, the live
/// statistics, the log and the outcome, with the queue rail beside it.
/// </summary>
internal sealed class ProcessingView : UserControl
{
    /// <summary>The free limit the worker caps an unlicensed run at, in minutes.</summary>
    private const int LimitMinutes = 10;
    /// <summary>
    /// AppendLog rebuilds the text box from at most this many of the newest lines each time a line
    /// arrives.
    /// </summary>
    private const int LogViewLines = 400;

    private static readonly TextStyleToken ValueStyle = new(16, FontWeight.SemiBold, Palette.TextBrush);
    private static readonly TextStyleToken DoneStyle = new(18, FontWeight.SemiBold, Palette.TextBrush);

    private readonly ProcessingQueue _queue;
    private readonly Action _onSetUpAnother;
    private readonly Action<string> _notify;
    /// <summary>
    /// Called once per run, from Finish, after the done panel has been built.
    /// </summary>
    private readonly Action<ProcessingRunStatus> _onFinished;
    /// <summary>
    /// Receives the Buy button that was clicked.
    /// </summary>
    private readonly Action<Control> _openLicence;

    private readonly TextBlock _jobName;
    private readonly TextBlock[] _stages;
    private readonly AcProgressBar _bar = AcProgressBar.CreateStretched(10, gradient: true);
    private readonly TextBlock _percent = AcText.MakeTabular(string.Empty, ValueStyle);
    private readonly TextBlock _status = AcText.Make(string.Empty, Typography.Body);
    private readonly TextBlock _time = AcText.MakeTabular(string.Empty, Typography.Body);
    /// <summary>
    /// Value blocks keyed by their label text, so OnProgress looks each one up through the same
    /// Strings property the grid was built from.
    /// </summary>
    private readonly Dictionary<string, TextBlock> _stats = new();
    private readonly AcButton _pause;
    private readonly StackPanel _controls;
    private readonly StackPanel _done = new() { Spacing = 10, IsVisible = false };
    private readonly StackPanel _autoStart;
    private readonly AcCountRing _ring = new();
    private readonly TextBlock _autoStartText = AcText.Make(string.Empty, Typography.Body);
    private readonly TextBox _logView;
    /// <summary>
    /// Every scrubbed log line of the current run; Start clears it and Save log writes all of it.
    /// </summary>
    private readonly List<string> _log = new();

    private WorkerRunner? _runner;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Starts as a completed task so WaitForCompletionAsync can be awaited before any run.
    /// </summary>
    private Task _run = Task.CompletedTask;
    private ProcessingStartRequest? _request;
    /// <summary>
    /// Most recent progress update, or null before the first one of the run arrives.
    /// </summary>
    private ProcessingProgressUpdate? _last;
    /// <summary>
    /// Source frame rate passed to Start; when null, Realtime falls back to the SourceFps of the
    /// latest update.
    /// </summary>
    private double? _sourceFps;
    private string? _lastError;
    private bool _paused;
    /// <summary>
    /// Set by RequestCancel; it blocks pausing, a second cancel and status rewrites by OnProgress
    /// until the run ends.
    /// </summary>
    private bool _stopping;
    /// <summary>
    /// Non-null exactly while a countdown is pending, which is what IsAutoStartPending reports.
    /// </summary>
    private DispatcherTimer? _autoTimer;

    public event Action? ProgressChanged;

    /// <summary>
    /// True from Start until Finish; OnProgress ignores updates outside that window.
    /// </summary>
    public bool IsRunning { get; private set; }
    public bool IsAutoStartPending => _autoTimer is not null;

    /// <summary>0..1, or null while the total is unknown (for example a live source).</summary>
    public double? ProgressFraction => _last is { TotalFrames: > 0 } u
        ? Math.Clamp((double)u.DecodedFrames / u.TotalFrames.Value, 0, 1)
        : null;

    /// <summary>
    /// Builds the layout once: title, job name, stage band, progress and status rows, a
    /// three-by-two stats card, the pause and stop controls, the hidden done and auto-start panels
    /// and the collapsible log, beside the queue rail. The Stop button calls onStopRequested rather
    /// than Stop, so asking for confirmation is left to the caller; onStartNext and onEdit are only
    /// passed on to the rail.
    /// </summary>
    public ProcessingView(ProcessingQueue queue, Action onSetUpAnother, Action onStartNext, Action<QueueJob> onEdit,
        Action<string> notify, Action<ProcessingRunStatus> onFinished, Action onStopRequested, Action<Control> openLicence)
    {
        _queue = queue;
        _onSetUpAnother = onSetUpAnother;
        _notify = notify;
        _onFinished = onFinished;
        _openLicence = openLicence;

        _jobName = AcText.Make(string.Empty, Typography.Body);
        _jobName.TextTrimming = TextTrimming.CharacterEllipsis;
        // SetPhase compares each index with the integer value of a ProcessingPhase, so this order
        // must follow that enum's order.
        _stages = [Stage(Strings.ProcessingStageInitialising), Stage(Strings.ProcessingStageProcessing), Stage(Strings.ProcessingStageFinalising)];
        var band = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 18 };
        foreach (var stage in _stages) band.Children.Add(stage);

        var progressRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 14 };
        _bar.VerticalAlignment = VerticalAlignment.Center;
        progressRow.Children.Add(_bar);
        progressRow.Children.Add(_percent.Col(1));
        var statusRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        statusRow.Children.Add(_status);
        statusRow.Children.Add(_time.Col(1));

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            RowSpacing = 16,
        };
        string[] labels = [Strings.ProcessingStatSpeed, Strings.ProcessingStatFps, Strings.ProcessingStatPerFrame,
            Strings.ProcessingStatFrames, Strings.ProcessingStatDropped, Strings.ProcessingStatOutputSize];
        // i / 3 picks the row and i % 3 the column, so label 4 (Dropped) lands in row 1, column 1.
        for (int i = 0; i < labels.Length; i++)
        {
            var value = AcText.MakeTabular("-", ValueStyle);
            _stats[labels[i]] = value;
            var cell = new StackPanel { Spacing = 4, Children = { AcText.Make(labels[i], Typography.FieldLabel), value } };
            Grid.SetRow(cell, i / 3);
            grid.Children.Add(cell.Col(i % 3));
        }
        var statsCard = new Border
        {
            Background = Palette.CarveBrush,
            CornerRadius = Metrics.RadiusCard,
            Padding = new Thickness(20, 16),
            Child = grid,
        };

        _pause = new AcButton(Strings.ProcessingPause, TogglePause, "dark", "sm", Icons.Pause);
        _controls = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Children = { _pause, new AcButton(Strings.ProcessingStop, onStopRequested, "red", "sm", Icons.Stop) },
        };

        _autoStartText.VerticalAlignment = VerticalAlignment.Center;
        var cancelAuto = new AcButton(Strings.QueueAutoStartCancel, () =>
        {
            StopAutoStart();
            _notify(Strings.QueueAutoStartCancelled);
        }, "ghost", "sm") { VerticalAlignment = VerticalAlignment.Center };
        _autoStart = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            IsVisible = false,
            Children = { _ring, _autoStartText, cancelAuto },
        };

        _logView = new TextBox
        {
            Classes = { "ac-input" },
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = Typography.Mono,
            FontSize = 11.5,
            Foreground = Palette.Text2Brush,
        };
        var logBox = new Border
        {
            Background = Palette.CarveBrush,
            CornerRadius = Metrics.RadiusRow,
            Padding = new Thickness(12, 10),
            Height = 220,
            Child = _logView,
        };
        // Not awaited; SaveLogAsync catches its own write failures and reports them through
        // _notify.
        var saveLog = new AcButton(Strings.ProcessingSaveLog, () => _ = SaveLogAsync(), "ghost", "sm");
        var log = new AcCollapse(Strings.ProcessingLogLabel, logBox, headerTrailing: saveLog);

        var left = new StackPanel
        {
            Spacing = 16,
            Children =
            {
                AcText.Make(Strings.ProcessingJobTitle, Typography.ViewTitle),
                _jobName,
                band,
                progressRow,
                statusRow,
                statsCard,
                _controls,
                _done,
                _autoStart,
                log,
            },
        };
        var rail = new QueueRail(queue, onSetUpAnother, onStartNext, onEdit).Col(1);
        rail.Margin = new Thickness(28, 0, 0, 0);
        Content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = Metrics.PanelPadding,
            Children = { new ScrollViewer { Content = left }, rail },
        };
    }

    /// <summary>
    /// Touches controls, so it runs on the UI thread. A pending auto-start countdown is cancelled,
    /// then all run state and readouts are reset, so a view reused for the next queued job shows
    /// nothing of the previous one.
    /// </summary>
    public void Start(ProcessingStartRequest request, double? sourceFps)
    {
        StopAutoStart();
        _request = request;
        _sourceFps = sourceFps;
        _last = null;
        _lastError = null;
        _paused = false;
        _stopping = false;
        _log.Clear();
        _logView.Text = string.Empty;
        _jobName.Text = _queue.Current?.Name ?? string.Empty;
        _done.IsVisible = false;
        _controls.IsVisible = true;
        _pause.Text = Strings.ProcessingPause;
        _pause.Icon = Icons.Pause;
        foreach (var stat in _stats.Values) stat.Text = "-";
        _percent.Text = string.Empty;
        _time.Text = string.Empty;
        // Stays indeterminate until an update brings a known total.
        _bar.IsIndeterminate = true;
        SetPhase(ProcessingPhase.Initialising);
        _status.Text = Strings.ProcessingStatusStarting;
        IsRunning = true;
        // Listeners see IsRunning true and ProgressFraction null at this point.
        ProgressChanged?.Invoke();

        // Each run gets its own runner, which TogglePause talks to, and its own token source,
        // which RequestCancel cancels.
        _runner = new WorkerRunner();
        _cts = new CancellationTokenSource();
        // Worker callbacks arrive on pool threads; everything they touch lives on the UI thread.
        var callbacks = new ProcessingCallbacks
        {
            OnLog = line => Dispatcher.UIThread.Post(() => AppendLog(line)),
            OnProgress = update => Dispatcher.UIThread.Post(() => OnProgress(update)),
            OnError = error => Dispatcher.UIThread.Post(() =>
            {
                // Kept for ShowDone, which shows it for refused and failed runs.
                _lastError = error.Message;
                AppendLog(error.ToString());
            }),
        };
        // The task completes only after Finish has run, and WaitForCompletionAsync hands it out.
        _run = RunAsync(_runner, request, callbacks, _cts.Token);
    }

    /// <summary>
    /// Any exception from the runner becomes a Failed status, with its message kept as the last
    /// error, so Finish is reached on every path.
    /// </summary>
    private async Task RunAsync(WorkerRunner runner, ProcessingStartRequest request, ProcessingCallbacks callbacks, CancellationToken token)
    {
        ProcessingRunStatus status;
        try
        {
            status = await runner.RunAsync(request, callbacks, token);
        }
        catch (Exception e)
        {
            Logger.Log($"Processing run failed: {e}", logToErrorStream: true);
            _lastError = e.Message;
            status = ProcessingRunStatus.Failed;
        }
        // Lets callbacks posted before the exit land first.
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
        Finish(status);
    }

    public Task WaitForCompletionAsync() => _run;

    /// <summary>Stops the run after the user confirmed; the partial output is kept.</summary>
    public void Stop() => RequestCancel();

    /// <summary>Cancels without asking (used when the window closes).</summary>
    public void RequestCancel()
    {
        if (!IsRunning || _stopping) return;
        _stopping = true;
        // Set before cancelling; OnProgress leaves the status text alone from now on, so it keeps
        // this wording.
        _status.Text = Strings.ProcessingStatusStopping;
        _cts?.Cancel();
    }

    /// <summary>
    /// Counts down in one-second ticks, draining the ring from 1 to 0, then calls onElapsed once.
    /// With seconds = 5, the ticks show 4/5, 3/5, 2/5 and 1/5, and the fifth tick reaches 0, stops
    /// the timer and fires. A value of zero or below still waits one tick before firing.
    /// </summary>
    public void BeginAutoStart(int seconds, Action onElapsed)
    {
        StopAutoStart();
        int remaining = seconds;
        _ring.Progress = 1;
        _autoStartText.Text = Strings.QueueAutoStart(remaining);
        _autoStart.IsVisible = true;
        _autoTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _autoTimer.Tick += (_, _) =>
        {
            remaining--;
            _ring.Progress = (double)remaining / seconds;
            _autoStartText.Text = Strings.QueueAutoStart(remaining);
            if (remaining > 0) return;
            // Stopped before the callback, so IsAutoStartPending is already false while onElapsed
            // runs.
            StopAutoStart();
            onElapsed();
        };
        _autoTimer.Start();
    }

    /// <summary>
    /// Harmless with no countdown pending; clearing the field is what makes IsAutoStartPending
    /// false.
    /// </summary>
    public void StopAutoStart()
    {
        _autoTimer?.Stop();
        _autoTimer = null;
        _autoStart.IsVisible = false;
    }

    /// <summary>
    /// Does nothing before a runner exists, after the run ended or once stopping has begun. While
    /// _paused is set, OnProgress keeps showing Paused even if an update reports another status.
    /// </summary>
    private void TogglePause()
    {
        if (!IsRunning || _stopping || _runner is null) return;
        _paused = !_paused;
        if (_paused) _runner.Pause(); else _runner.Resume();
        _pause.Text = _paused ? Strings.ProcessingResume : Strings.ProcessingPause;
        _pause.Icon = _paused ? Icons.Play : Icons.Pause;
        _status.Text = _paused ? Strings.ProcessingStatusPaused : Strings.ProcessingStatusProcessing;
    }

    private void OnProgress(ProcessingProgressUpdate update)
    {
        // Updates handled after Finish are dropped, because IsRunning is already false by then.
        if (!IsRunning) return;
        _last = update;
        var fraction = ProgressFraction;
        // A lifted comparison: it is false when the fraction is null, so a run without a total
        // never shows Finalising. For example, 9990 of 10000 frames gives 0.999 and switches to
        // Finalising.
        bool finishing = fraction >= 0.999;
        SetPhase(update.DecodedFrames == 0 ? ProcessingPhase.Initialising
            : finishing ? ProcessingPhase.Finalising : ProcessingPhase.Processing);
        if (!_stopping)
        {
            // Precedence is Paused (local flag or reported by the worker), then Starting with no
            // decoded frames, then Finishing, then Processing.
            _status.Text = _paused || update.Status == ProcessingRunStatus.Paused ? Strings.ProcessingStatusPaused
                : update.DecodedFrames == 0 ? Strings.ProcessingStatusStarting
                : finishing ? Strings.ProcessingStatusFinishing : Strings.ProcessingStatusProcessing;
        }
        _bar.IsIndeterminate = fraction is null;
        if (fraction is { } f) _bar.Value = f;
        // Blank while the total is unknown.
        _percent.Text = fraction is { } p ? (p * 100).ToString("F0", CultureInfo.CurrentCulture) + "%" : string.Empty;
        _time.Text = update.Eta is { } eta
            ? string.Format(Strings.ProcessingEtaAndElapsed, Duration(eta), Duration(update.Elapsed))
            : string.Format(Strings.ProcessingElapsedOnly, Duration(update.Elapsed));

        // Derived from the time per frame: 40 ms gives 25 fps. Zero or negative times give 0.
        double fps = update.MillisecondsPerFrame > 0 ? 1000 / update.MillisecondsPerFrame : 0;
        var speed = _stats[Strings.ProcessingStatSpeed];
        // The speed cell is left untouched when no source rate is known. For example, 25 fps on a
        // 30 fps live source gives 0.83, which is below 1, so the cell turns amber and gets the
        // behind tooltip.
        if (Realtime(fps) is { } realtime)
        {
            speed.Text = realtime.ToString("F2", CultureInfo.CurrentCulture) + Strings.ProcessingUnitRealtime;
            // A live run below real time falls behind its source.
            bool behind = update.TotalFrames is null && realtime < 1;
            speed.Foreground = behind ? Palette.AmberBrush : Palette.TextBrush;
            ToolTip.SetTip(speed, behind ? Strings.ProcessingSpeedBehindTip : null);
        }
        _stats[Strings.ProcessingStatFps].Text = fps.ToString("F1", CultureInfo.CurrentCulture);
        _stats[Strings.ProcessingStatPerFrame].Text = update.MillisecondsPerFrame.ToString("F1", CultureInfo.CurrentCulture) + " " + Strings.ProcessingUnitMilliseconds;
        _stats[Strings.ProcessingStatFrames].Text = update.TotalFrames is { } total ? $"{update.DecodedFrames:N0} / {total:N0}" : $"{update.DecodedFrames:N0}";
        _stats[Strings.ProcessingStatDropped].Text = update.DroppedFrames.ToString("N0", CultureInfo.CurrentCulture);
        // Reads the file size from disk on every update; the cell keeps its last value while the
        // file is missing or unreadable.
        if (OutputBytes() is { } bytes) _stats[Strings.ProcessingStatOutputSize].Text = ByteSize.Format(bytes);
        ProgressChanged?.Invoke();
    }

    /// <summary>
    /// Clearing IsRunning first turns any later progress posts into no-ops. The final elapsed time
    /// from the last update replaces the ETA text.
    /// </summary>
    private void Finish(ProcessingRunStatus status)
    {
        IsRunning = false;
        _controls.IsVisible = false;
        _bar.IsIndeterminate = false;
        if (_last is { } last) _time.Text = string.Format(Strings.ProcessingElapsedOnly, Duration(last.Elapsed));
        // Only a success forces the bar full; other outcomes keep the last fraction shown.
        if (status == ProcessingRunStatus.Succeeded)
        {
            _bar.Value = 1;
            _percent.Text = "100%";
        }
        _status.Text = status switch
        {
            ProcessingRunStatus.Succeeded => Strings.ProcessingStatusFinished,
            // A limited run stopped at the cap, as its done panel says.
            ProcessingRunStatus.Canceled or ProcessingRunStatus.Limited => Strings.ProcessingStatusStopped,
            _ => Strings.ProcessingStatusFailed,
        };
        // Overrides the phase colours: every stage turns green on success and dim otherwise.
        for (int i = 0; i < _stages.Length; i++)
            _stages[i].Foreground = status == ProcessingRunStatus.Succeeded ? Palette.GreenBrush : Palette.Text3Brush;
        if (OutputBytes() is { } bytes) _stats[Strings.ProcessingStatOutputSize].Text = ByteSize.Format(bytes);
        ShowDone(status);
        ProgressChanged?.Invoke();
        // The owner is told last, after the view already shows the outcome.
        _onFinished(status);
    }

    /// <summary>
    /// Rebuilds the done panel from scratch: a coloured heading, one or more text lines and a row
    /// of buttons, chosen by status. The open and show-in-folder buttons depend only on whether the
    /// output file exists, whatever the status.
    /// </summary>
    private void ShowDone(ProcessingRunStatus status)
    {
        _done.Children.Clear();
        var output = _request?.Options.OutputPath;
        bool hasFile = OutputBytes() is not null;
        var elapsed = _last?.Elapsed ?? TimeSpan.Zero;
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        string title;
        var lines = new List<string>();
        IBrush accent = Palette.TextBrush;
        switch (status)
        {
            case ProcessingRunStatus.Succeeded:
                title = Strings.ProcessingDoneSucceeded;
                accent = Palette.GreenBrush;
                lines.Add(Strings.ProcessingFinishedIn(Duration(elapsed)) + " - " + SpeedSummary());
                break;
            case ProcessingRunStatus.Limited:
            // Refused shares the limited branch, with the licence message and Buy button, but gets
            // the failed heading and also shows the last error.
            case ProcessingRunStatus.Refused:
                title = status == ProcessingRunStatus.Limited ? Strings.ProcessingDoneLimited(LimitMinutes) : Strings.ProcessingDoneFailed;
                accent = Palette.AmberBrush;
                lines.Add(LicenceChip.HasUnendedLicence() ? Strings.ProcessingLimitedUnverified : Strings.ProcessingLimitedUnlicensed);
                if (status == ProcessingRunStatus.Refused && _lastError is not null) lines.Add(_lastError);
                // Declared before assignment so the click handler can pass the button itself.
                AcButton buy = null!;
                buy = new AcButton(Strings.LicenceBuy, () => _openLicence(buy), "green", "sm");
                buttons.Children.Add(buy);
                break;
            case ProcessingRunStatus.Canceled:
                title = Strings.ProcessingDoneCanceled;
                // Shows the percentage reached when the total was known, for example 0.42 gives
                // "42". Otherwise it shows the elapsed time.
                lines.Add((ProgressFraction is { } f
                    ? Strings.ProcessingStoppedAt((f * 100).ToString("F0", CultureInfo.CurrentCulture))
                    : Strings.ProcessingStoppedAfter(Duration(elapsed)))
                    + (hasFile ? " - " + Strings.ProcessingPartialKept : string.Empty));
                break;
            default:
                title = Strings.ProcessingDoneFailed;
                accent = Palette.RedBrush;
                // Covers Failed and any other status. An error containing "out of memory" in any
                // letter case gets a dedicated message; with no error, a fallback text is used.
                lines.Add(_lastError is { } error && error.Contains("out of memory", StringComparison.OrdinalIgnoreCase)
                    ? Strings.ProcessingOutOfMemory
                    : _lastError ?? Strings.ProcessingFailedFallback);
                break;
        }
        if (hasFile)
        {
            buttons.Children.Add(new AcButton(Strings.ProcessingOpenVideo, () =>
            {
                if (!ShellLauncher.TryOpen(output)) _notify(Strings.ProcessingOpenFailed);
            }, "dark", "sm", Icons.Play));
            buttons.Children.Add(new AcButton(Strings.ProcessingShowInFolder, () =>
            {
                if (!ShellLauncher.TryRevealInFolder(output)) _notify(Strings.ProcessingRevealFailed);
            }, "dark", "sm", Icons.Folder));
        }
        buttons.Children.Add(new AcButton(Strings.ProcessingSetUpAnother, _onSetUpAnother, "ghost", "sm", Icons.Plus));

        var heading = AcText.Make(title, DoneStyle);
        heading.Foreground = accent;
        _done.Children.Add(heading);
        foreach (var line in lines)
        {
            // Scrubbed like the log, because a line can carry the raw error message.
            var text = AcText.Make(LogRedactor.Scrub(line), Typography.Body);
            text.TextWrapping = TextWrapping.Wrap;
            _done.Children.Add(text);
        }
        _done.Children.Add(buttons);
        _done.IsVisible = true;
    }

    /// <summary>
    /// Uses the last update's time per frame. For example, 20 ms gives 50.0 fps and, on a 25 fps
    /// source, 2.00 times real time. With no update, both rates read 0.
    /// </summary>
    private string SpeedSummary()
    {
        double ms = _last?.MillisecondsPerFrame ?? 0;
        double fps = ms > 0 ? 1000 / ms : 0;
        string fpsText = fps.ToString("F1", CultureInfo.CurrentCulture), msText = ms.ToString("F1", CultureInfo.CurrentCulture);
        return Realtime(fps) is { } realtime
            ? Strings.ProcessingSpeedSummary(realtime.ToString("F2", CultureInfo.CurrentCulture), fpsText, msText)
            : Strings.ProcessingSpeedSummaryNoSource(fpsText, msText);
    }

    /// <summary>
    /// Ratio of processing rate to source rate, preferring the rate passed to Start. It is null
    /// when neither rate is known and positive.
    /// </summary>
    private double? Realtime(double fps) =>
        (_sourceFps ?? _last?.SourceFps) is > 0 and var source ? fps / source : null;

    /// <summary>
    /// Null with no request, with no file at the output path or on an IO error. File.Exists returns
    /// false for a null path.
    /// </summary>
    private long? OutputBytes()
    {
        var path = _request?.Options.OutputPath;
        try { return File.Exists(path) ? new FileInfo(path).Length : null; }
        catch (IOException) { return null; }
    }

    /// <summary>
    /// Stages before the phase turn green, the phase itself takes normal text colour and later
    /// stages stay dim. For example, Processing colours Initialising green, Processing normal and
    /// Finalising dim.
    /// </summary>
    private void SetPhase(ProcessingPhase phase)
    {
        for (int i = 0; i < _stages.Length; i++)
        {
            var state = i < (int)phase ? AcStageState.Done : i == (int)phase ? AcStageState.Active : AcStageState.Pending;
            _stages[i].Foreground = state switch
            {
                AcStageState.Done => Palette.GreenBrush,
                AcStageState.Active => Palette.TextBrush,
                _ => Palette.Text3Brush,
            };
        }
    }

    private void AppendLog(string line)
    {
        // Scrubbed before storing, so both the view and the saved file hold the scrubbed text.
        _log.Add(LogRedactor.Scrub(line));
        // The view keeps the tail; Save log writes every line.
        int from = Math.Max(0, _log.Count - LogViewLines);
        // With 450 lines stored, from is 50 and the box shows the newest 400.
        _logView.Text = string.Join("\n", _log.GetRange(from, _log.Count - from));
        // Moving the caret to the end keeps the newest line in view.
        _logView.CaretIndex = _logView.Text.Length;
    }

    /// <summary>
    /// An empty or cancelled dialog result ends quietly. Write errors are logged and reported
    /// through _notify instead of being thrown to the button handler.
    /// </summary>
    private async Task SaveLogAsync()
    {
        var path = await GlobalVariableHolder.DialogService.ShowSaveToLocalFileDialog(
            Strings.ProcessingSaveLogDialog, ["*.log", "*.txt"], "autocam", ".log");
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            await File.WriteAllLinesAsync(path, _log);
            _notify(Strings.ProcessingLogSaved);
        }
        catch (Exception e)
        {
            Logger.Log($"Saving the run log failed: {e.Message}", logToErrorStream: true);
            _notify(Strings.ProcessingLogSaveFailed);
        }
    }

    /// <summary>
    /// Every stage starts dim; SetPhase and Finish recolour them.
    /// </summary>
    private static TextBlock Stage(string title) => AcText.Make(title, new TextStyleToken(12.5, FontWeight.SemiBold, Palette.Text3Brush));

    /// <summary>
    /// Hours are shown only from one hour on: 75 s gives "1:15" and 3725 s gives "1:02:05".
    /// </summary>
    private static string Duration(TimeSpan t) =>
        t.ToString(t.TotalHours >= 1 ? @"h\:mm\:ss" : @"m\:ss", CultureInfo.InvariantCulture);
}
