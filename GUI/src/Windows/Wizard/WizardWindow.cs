/*
 * Hosts a five-step setup wizard and a processing view in one window and shows only one of the two
 * at a time. `Go` moves between steps with a page-flip animation and runs each skipped step's
 * forward gate before leaving it. `SubmitJob` does one of three things with a finished setup: it
 * starts the job at once, queues it behind a running job, or replaces the queued job being edited.
 * `ProcessingView` shares the `_queue` and reports the end of each run to `OnRunFinished`, which
 * may start a countdown to the next queued job. While a job is being edited, `_editingJobId` and
 * `_resumeAutoStartAfterEdit` hold back that auto-start. Closing during a run first asks for
 * confirmation, then cancels the run and waits for it to end before the window closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using Core.Runtime;
using Core.Utils;
using Core.Utils.Logging;
using GUI.Common;
using GUI.Controls;
using GUI.Localization;
using GUI.Theme;
using GUI.Windows.Wizard.Steps;

namespace GUI.Windows.Wizard;

public class WizardWindow : Window, IWizardHost
{
    /// <summary>
    /// Parallel arrays indexed by step number minus one, since step numbers are 1-based throughout
    /// the class.
    /// </summary>
    private readonly WizardStep[] _steps;
    private readonly Border[] _wrappers;
    private readonly Avalonia.Animation.Transitions[] _wrapperTransitions;
    private readonly AcButton _back;
    private readonly AcButton _next;
    private readonly AcFooterStepper _stepper;
    private readonly Grid _wizardView;
    private readonly ProcessingQueue _queue = new();
    private readonly AcButton _queuePeek;
    private readonly AcProgressBar _miniBar;
    private readonly TextBlock _miniPercent;
    private readonly ProcessingView _processing;
    private readonly AcToastHost _toasts = new();
    private readonly AcModalHost _modals = new();
    private readonly AcButton _updateChip;
    /// <summary>
    /// Zero-based step indexes that a preset marked as done; `DoneSteps` counts them as done unless
    /// the step gives its own verdict.
    /// </summary>
    private readonly HashSet<int> _presetDone = new();

    /// <summary>
    /// `_step` is the current 1-based step. `_maxStep` is the highest step the stepper lets the
    /// user click, and `_reachedStep` is the highest step actually navigated to.
    /// `ApplyPresetProgress` raises `_maxStep` without touching `_reachedStep`, so the two can
    /// differ.
    /// </summary>
    private int _step = 1;
    private int _maxStep = 1;
    private int _reachedStep = 1;
    /// <summary>
    /// Non-null while a queued job is loaded into the wizard for editing; it blocks
    /// `StartNextQueued` and makes `SubmitJob` replace that job.
    /// </summary>
    private int? _editingJobId;
    /// <summary>
    /// Records that an auto-start countdown was pending, or would have begun, when the edit
    /// started, so `ResumeAutoStartIfHeld` can restart it later.
    /// </summary>
    private bool _resumeAutoStartAfterEdit;
    /// <summary>
    /// Set while forward gates are awaited, so that `Go` ignores new navigation requests until the
    /// gates finish.
    /// </summary>
    private bool _navigating;
    /// <summary>
    /// Set once the user has confirmed stop-and-quit, so the `Close` call made after the run lets
    /// `OnClosing` fall through.
    /// </summary>
    private bool _closeAfterRun;

    private const int AutoStartSeconds = 5;
    private const double ConfirmWidth = 460;

    private static readonly Avalonia.Media.Transformation.TransformOperations SlideLeft =
        Avalonia.Media.Transformation.TransformOperations.Parse("translateX(-40px)");
    private static readonly Avalonia.Media.Transformation.TransformOperations SlideRight =
        Avalonia.Media.Transformation.TransformOperations.Parse("translateX(40px)");

    public WizardWindow()
    {
        Styles.Add(AutocamTheme.Instance);
        Styles.Add(AcStyles.Instance);
        Title = "AlraLia Autocam " + EnvironmentResolver.AppVersion;
        Icon = AppIcon.Load();
        Width = 1180;
        Height = 800;
        MinWidth = 1000;
        MinHeight = 640;
        // The order of this array fixes the step numbers 1 to 5. The stepper titles and the `[1,
        // 2, 3, 4, 5]` list in `EditJob` both follow it.
        _steps = new WizardStep[]
        {
            new SetupStep(this),
            new SourceStep(this),
            new FieldMarkingStep(this),
            new GUI.Windows.Wizard.Steps.FramingStep(this),
            new OutputStep(this)
        };
        _wrappers = new Border[_steps.Length];
        _wrapperTransitions = new Avalonia.Animation.Transitions[_steps.Length];

        var contentHost = new Panel();
        for (int i = 0; i < _steps.Length; i++)
        {
            // The 84-pixel bottom padding lets a step's last content scroll clear of the footer,
            // which overlays the bottom of the body.
            var wrapper = new Border
            {
                Child = new ScrollViewer { Content = new Border { Padding = new Thickness(32, 24, 32, 84), Child = _steps[i] } }
            };
            // Each step gets its own `Transitions` instance, kept apart from the wrapper. This
            // lets `Go` detach it, set a start pose instantly, and then reattach it to animate.
            _wrapperTransitions[i] = new Avalonia.Animation.Transitions
            {
                Anim.Double(Visual.OpacityProperty, Motion.StepSlide),
                Anim.Transform(Motion.StepSlide)
            };
            if (i > 0)
            {
                // Steps after the first start hidden and parked off to the
                // right until `Go` brings them in.
                wrapper.IsVisible = false;
                wrapper.IsHitTestVisible = false;
                wrapper.Opacity = 0;
                wrapper.RenderTransform = SlideRight;
            }
            _wrappers[i] = wrapper;
            contentHost.Children.Add(wrapper);
        }

        // Back and Next move relative to `_step`. Back starts disabled because the wizard opens on
        // step 1.
        _back = new AcButton(Strings.Back, () => Go(_step - 1), "dark", null, Icons.ChevronLeft) { IsEnabled = false };
        _next = new AcButton(Strings.Next, () => Go(_step + 1), "green", null, Icons.ChevronRight, true);
        // The stepper reports a zero-based index, which `OnStepClicked` converts to a step number.
        _stepper = new AcFooterStepper(_steps.Select(s => s.Title).ToArray(), OnStepClicked) { VerticalAlignment = VerticalAlignment.Center };
        var footer = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(32, 13),
            ColumnSpacing = 16
        };
        Grid.SetColumn(_back, 0);
        Grid.SetColumn(_stepper, 1);
        Grid.SetColumn(_next, 2);
        footer.Children.Add(_back);
        footer.Children.Add(_stepper);
        footer.Children.Add(_next);

        // The footer's top edge fades into the background so scrolled content
        // slips underneath it.
        Color bg = Palette.BgContent;
        // The footer sits in the same panel cell as the step content, so it overlays the content
        // instead of taking its own row.
        var footerBar = new Panel { VerticalAlignment = VerticalAlignment.Bottom };
        footerBar.Children.Add(new Border
        {
            IsHitTestVisible = false,
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0.5, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0.5, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.FromArgb(0, bg.R, bg.G, bg.B), 0.0),
                    new GradientStop(bg, 0.22),
                    new GradientStop(bg, 1.0)
                }
            }
        });
        footerBar.Children.Add(footer);

        var title = AcText.Make("Autocam", Typography.ViewTitle);
        title.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(title, Dock.Left);
        var licenceChip = new LicenceChip(message => _toasts.Show(message));
        DockPanel.SetDock(licenceChip, Dock.Right);
        // The language picker is shown only when translations exist.
        var languagePicker = new LanguagePicker(this)
        {
            IsVisible = Catalogue.HasTranslations(),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0)
        };
        DockPanel.SetDock(languagePicker, Dock.Right);

        // This header chip returns from the wizard to the processing view. It carries the mini
        // progress bar and percentage, and `SyncQueuePeek` controls whether it is visible.
        _queuePeek = new AcButton(Strings.QueuePeekProcessing, ReturnToProcessing,
            variant: "ghost", size: "sm") { IsVisible = false, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0) };
        DockPanel.SetDock(_queuePeek, Dock.Right);
        _miniBar = new AcProgressBar(120) { VerticalAlignment = VerticalAlignment.Center };
        _miniPercent = AcText.MakeTabular("0%", new TextStyleToken(12.5, FontWeight.SemiBold, Palette.Text2Brush));
        _miniPercent.VerticalAlignment = VerticalAlignment.Center;
        _queuePeek.AddTrailing(_miniBar);
        _queuePeek.AddTrailing(_miniPercent);
        // Update-available chip, hidden until `SetUpdateAvailable` reports a
        // newer release.
        _updateChip = new AcButton(Strings.UpdateAvailable, () => UpdateRequested?.Invoke(),
            "dark", "sm", Icons.Update) { IsVisible = false, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        DockPanel.SetDock(_updateChip, Dock.Right);
        var header = new Border
        {
            Padding = new Thickness(32, 16, 32, 14),
            BorderBrush = Palette.LineBrush,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = new DockPanel { LastChildFill = false, Children = { title, licenceChip, languagePicker, _updateChip, _queuePeek } }
        };

        var body = new Panel { Children = { contentHost, footerBar } };
        _wizardView = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Children =
            {
                header,
                body
            }
        };
        Grid.SetRow(header, 0);
        Grid.SetRow(body, 1);

        // The processing view calls back into this window to set up another job, start the next
        // queued job, edit a queued job, show toasts, report the end of a run, confirm a stop, and
        // open the licence popover.
        _processing = new ProcessingView(
            _queue,
            SetUpAnother,
            StartNextQueued,
            EditJob,
            message => ShowToast(message),
            OnRunFinished,
            ConfirmStop,
            anchor => licenceChip.OpenPopover(anchor)) { IsVisible = false };
        _processing.ProgressChanged += SyncMiniProgress;
        // An emptied queue cancels any pending auto-start countdown, since there is nothing left
        // to start.
        _queue.Changed += () =>
        {
            if (_queue.Count == 0) _processing.StopAutoStart();
        };

        // The wizard and processing views share one cell; visibility toggling decides which one is
        // shown.
        var root = new Panel();
        root.Children.Add(_wizardView);
        root.Children.Add(_processing);

        // Toasts, modals and the sweeper are added after the root so they draw above it.
        var toastMask = new Panel();
        toastMask.Children.Add(root);
        toastMask.Children.Add(_toasts);
        toastMask.Children.Add(_modals);
        toastMask.Children.Add(new AcGpuCacheSweeper());

        Content = toastMask;
        // The first step is entered here because `Go` never runs for the initial step.
        _steps[0].OnEntered();
        UpdateFooter();
    }

    // ----- Page-flip navigation ----------------------------------------------

    private async void Go(int n, bool validate = true)
    {
        // The call is ignored during another navigation, when the target is the current step, or
        // when the target is out of range.
        if (_navigating || n == _step || n < 1 || n > _steps.Length) return;
        bool forward = n > _step;
        int leaving = _step;

        // A forward move passes through every skipped step; each one's gate runs
        // before the step it guards is left, and the move stops at the first
        // step whose gate fails.
        if (forward && validate)
        {
            _navigating = true;
            _next.IsEnabled = false;
            try
            {
                // Example: moving from 2 to 5 runs the gates of steps 2, 3 and 4. If step 3's gate
                // fails, `n` becomes 3 and the move lands there. If step 2's own gate fails, the
                // move is cancelled.
                for (int passing = leaving; passing < n; passing++)
                {
                    bool passed = await _steps[passing - 1].OnLeavingForwardAsync();
                    // If the current step changed while the gate was awaited, the move is
                    // abandoned.
                    if (_step != leaving) return;
                    if (!passed)
                    {
                        if (passing == leaving) return;
                        n = passing;
                        break;
                    }
                }
            }
            finally
            {
                // This runs on every exit from the gate loop, including the early returns, so Next
                // is never left disabled.
                _navigating = false;
                _next.IsEnabled = true;
            }
        }

        // Only the step actually left gets `OnLeaving`; the skipped steps only had their gates
        // run.
        _steps[leaving - 1].OnLeaving();

        var outgoing = _wrappers[leaving - 1];
        outgoing.Transitions = _wrapperTransitions[leaving - 1];
        outgoing.IsHitTestVisible = false;
        outgoing.Opacity = 0;
        // The outgoing page slides in the direction of travel: to the left when moving forward, to
        // the right when moving back.
        outgoing.RenderTransform = forward ? SlideLeft : SlideRight;
        // The page is hidden once the slide has had time to finish. It stays visible if a quick
        // back-and-forth has made it current again.
        DispatcherTimer.RunOnce(() =>
        {
            if (_step != leaving) outgoing.IsVisible = false;
        }, Motion.StepSlide);

        _step = n;
        _maxStep = Math.Max(_maxStep, n);
        _reachedStep = Math.Max(_reachedStep, n);
        var incoming = _wrappers[n - 1];
        // Without transitions, the start pose below applies instantly. Reattaching them in a
        // posted Background-priority callback then animates to full opacity and no offset.
        incoming.Transitions = null;
        incoming.Opacity = 0;
        incoming.RenderTransform = forward ? SlideRight : SlideLeft;
        incoming.IsVisible = true;
        incoming.IsHitTestVisible = true;
        Dispatcher.UIThread.Post(() =>
        {
            // If another navigation has happened since, that later move owns the page, so this
            // callback does nothing.
            if (_step != n) return;
            incoming.Transitions = _wrapperTransitions[n - 1];
            incoming.Opacity = 1;
            incoming.RenderTransform = TransformOperations.Identity;
        }, DispatcherPriority.Background);

        _steps[n - 1].OnEntered();
        UpdateFooter();
    }

    private void UpdateFooter()
    {
        _back.IsEnabled = _step > 1;
        bool last = _step == _steps.Length;
        _next.IsVisible = !last;
        // `_steps[_step]` is the following step, because `_step` is 1-based. On the last step,
        // Next is hidden instead.
        if (!last) _next.Text = Strings.NextStep(_steps[_step].Title);
        _stepper.CurrentStep = _step - 1;
        _stepper.SetDoneSteps(DoneSteps());
    }

    /// <summary>
    /// A step's own `IsComplete` decides when it is non-null. Otherwise a step counts as done if it
    /// lies before `_reachedStep` or was preset done. Example: with `_reachedStep` at 3 and no
    /// verdicts, indexes 0 and 1 are done.
    /// </summary>
    private IEnumerable<int> DoneSteps()
    {
        for (int i = 0; i < _steps.Length; i++)
        {
            bool? liveVerdict = _steps[i].IsComplete;
            if (liveVerdict is { } v ? v : i + 1 < _reachedStep || _presetDone.Contains(i)) yield return i;
        }
    }

    private void OnStepClicked(int index)
    {
        // Any step up to `_maxStep` is clickable, but a forward click still runs the gates through
        // `Go`.
        if (index + 1 <= _maxStep) Go(index + 1);
    }

    // ----- IWizardHost --------------------------------------------------------

    public void ShowToast(string message, Color? accent = null, bool longLived = false) =>
        _toasts.Show(message, accent, longLived);

    public void GoToStep(int step) => Go(step);

    public void RequestSourceFlash() =>
        _steps.OfType<SourceStep>().Single().RequestFlash(FlashSide.Left | FlashSide.Right);

    /// <summary>
    /// Converts the 1-based step numbers to zero-based indexes and unlocks every step in the
    /// stepper.
    /// </summary>
    public void ApplyPresetProgress(IReadOnlyCollection<int> doneSteps)
    {
        _maxStep = _steps.Length;
        _presetDone.Clear();
        foreach (int step in doneSteps) _presetDone.Add(step - 1);
        UpdateFooter();
    }

    public void NotifyOptionsReplaced()
    {
        foreach (var step in _steps) step.OnOptionsReplaced();
    }

    /// <summary>
    /// Clears the zoom limits, fixed view, field of view, pitch and roll, turns automatic camera
    /// alignment back on, and tells every step.
    /// </summary>
    public void NotifyInputSourceChanged()
    {
        // Zoom limits and the fixed calibration framing and the angle pair belong in each
        // other's terms, so all ride one input-source change.
        var options = GlobalVariableHolder.Options;
        options.MinZoomFactor = null;
        options.MaxZoomFactor = null;
        options.FixedViewTarget = null;
        options.CameraTextureHorizontalFovDegrees = null;
        options.CameraPitchDegrees = null;
        options.CameraRollDegrees = null;
        options.EnableAutoCameraAlignment = true;
        // Drop the same keys from the dirty set so a saved session does not bring
        // the old values back over the cleared ones.
        var dirtyKeys = GlobalVariableHolder.DirtySettingsKeys;
        dirtyKeys.Remove(PipelineSettings.NormalizeKey("min-zoom"));
        dirtyKeys.Remove(PipelineSettings.NormalizeKey("max-zoom"));
        dirtyKeys.Remove(PipelineSettings.NormalizeKey("fixed-view"));
        dirtyKeys.Remove(PipelineSettings.NormalizeKey("camera-hfov"));
        dirtyKeys.Remove(PipelineSettings.NormalizeKey("camera-pitch"));
        dirtyKeys.Remove(PipelineSettings.NormalizeKey("camera-roll"));
        dirtyKeys.Remove(PipelineSettings.NormalizeKey("disable-camera-rotation"));
        foreach (var step in _steps) step.OnInputSourceChanged();
    }

    public void ShowModal(Control content, string? title = null, double? width = null, bool dismissible = true) =>
        _modals.Show(content, title, width, dismissible);

    public void CloseModal() => _modals.Close();

    public bool IsProcessing => _processing.IsRunning;

    public bool IsEditingJob => _editingJobId is not null;

    /// <summary>Hands "download and install" to the host.</summary>
    public Action? UpdateRequested { get; set; }

    public void SetUpdateAvailable(bool available) => _updateChip.IsVisible = available;

    /// <summary>
    /// The session is saved before the job is described, so the current configuration persists
    /// whichever of the three paths below is taken.
    /// </summary>
    public void SubmitJob(ProcessingStartRequest request)
    {
        PresetStore.SaveSession(request.Options, GlobalVariableHolder.DirtySettingsKeys);
        // `Describe` is given the options together with the dirty keys, source frame rate,
        // duration and output stream key.
        var job = _queue.Describe(request.Options, GlobalVariableHolder.DirtySettingsKeys,
            GlobalVariableHolder.SourceFps, GlobalVariableHolder.SourceDurationSeconds,
            GlobalVariableHolder.OutputStreamKey);

        if (_editingJobId is { } editedId)
        {
            _editingJobId = null;
            if (_queue.Replace(editedId, job))
            {
                ShowToast(Strings.QueueUpdated);
                SyncQueuePeek();
                ShowProcessing();
                ResumeAutoStartIfHeld();
            }
            else
            {
                // The job left the queue while it was being edited, so the edit
                // has nothing left to replace.
                ShowToast(Strings.QueueEditTargetGone, Palette.Red);
                SyncQueuePeek();
                ShowProcessing();
                ResumeAutoStartIfHeld();
            }
            return;
        }
        // With no run in progress, the job starts at once instead of waiting in the queue.
        if (_processing.IsRunning)
        {
            _queue.Add(job);
            ShowToast(Strings.QueueAdded(_queue.Count));
            SyncQueuePeek();
            ShowProcessing();
            return;
        }
        StartJob(job, show: true);
    }

    /// <summary>
    /// The setup step's reset: default options in, session file deleted, every course and
    /// input-source measurement forgotten, and back to step 1.
    /// </summary>
    public void ResetSettings()
    {
        // Clearing the in-memory holder alone would leave the old session file in place
        // for the next launch.
        try { File.Delete(PresetStore.SessionPath); }
        catch (Exception e) { Logger.Log("Presets: could not delete the session file: " + e.Message, true); }
        // Edit state is dropped first, so a reset mid-edit cannot later replace a queued job.
        // Steps are notified before the footer and navigation are reset.
        _editingJobId = null;
        _resumeAutoStartAfterEdit = false;
        GlobalVariableHolder.ProcessingRequest.Options = PipelineOptions.CreateBasic();
        GlobalVariableHolder.DirtySettingsKeys.Clear();
        GlobalVariableHolder.SeededPolygonMode = null;
        GlobalVariableHolder.SourceFps = null;
        GlobalVariableHolder.SourceDurationSeconds = null;
        GlobalVariableHolder.OutputStreamKey = null;
        NotifyOptionsReplaced();
        _maxStep = 1;
        _reachedStep = 1;
        _presetDone.Clear();
        UpdateFooter();
        // If already on step 1, `Go` returns early, but the footer was just refreshed above.
        Go(1);
        ShowToast(Strings.SetupResetDone);
    }

    /// <summary>
    /// The queue is told the current job before the run starts. `show` is false when an auto-start
    /// happens while the wizard is on screen, so the user is not pulled away.
    /// </summary>
    private void StartJob(QueueJob job, bool show)
    {
        _queue.SetCurrent(job);
        if (show) ShowProcessing();
        _processing.Start(new ProcessingStartRequest { Options = job.Options }, job.SourceFps);
        SyncQueuePeek();
    }

    /// <summary>
    /// Clears the current job. It ends here if the queue is empty, halts the queue after a cancel,
    /// and continues with a warning after a failure.
    /// </summary>
    private void OnRunFinished(ProcessingRunStatus status)
    {
        _queue.SetCurrent(null);
        SyncQueuePeek();
        if (_queue.Count == 0) return;
        if (status == ProcessingRunStatus.Canceled)
        {
            ShowToast(Strings.QueueHaltedByStop, Palette.Amber);
            return;
        }
        if (status == ProcessingRunStatus.Failed)
            ShowToast(Strings.QueueContinuingAfterFailure, Palette.Amber);
        if (_editingJobId is not null)
        {
            // Hold the auto-start while a queued job is being edited; it resumes
            // when processing is shown again.
            _resumeAutoStartAfterEdit = true;
            return;
        }
        // After the countdown, `StartNextQueued` dequeues and starts the next job.
        _processing.BeginAutoStart(AutoStartSeconds, StartNextQueued);
    }

    private void StartNextQueued()
    {
        // No job starts while one is being edited; the held auto-start resumes later through
        // `ResumeAutoStartIfHeld`.
        if (_editingJobId is not null) return;
        if (_queue.TryDequeue(out var job)) StartJob(job, show: _processing.IsVisible);
    }

    private void ResumeAutoStartIfHeld()
    {
        if (!_resumeAutoStartAfterEdit) return;
        _resumeAutoStartAfterEdit = false;
        // The countdown restarts only if nothing is running and jobs still wait; the flag is
        // cleared either way.
        if (!_processing.IsRunning && _queue.Count > 0)
            _processing.BeginAutoStart(AutoStartSeconds, StartNextQueued);
    }

    private void SetUpAnother()
    {
        // Returns to the wizard; if a job is still running, a toast says the new setup will be
        // queued.
        LeaveProcessing();
        if (_processing.IsRunning) ShowToast(Strings.QueueConfigureNext);
    }

    /// <summary>Back from the header chip to the processing view; drops any in-progress queue edit.</summary>
    private void ReturnToProcessing()
    {
        _editingJobId = null;
        ShowProcessing();
        SyncQueuePeek();
        ResumeAutoStartIfHeld();
    }

    /// <summary>
    /// Steps are suspended before the wizard is hidden. Mini progress is resynced because its
    /// animation depends on the wizard view's visibility.
    /// </summary>
    private void ShowProcessing()
    {
        foreach (var step in _steps) step.OnSuspending();
        _wizardView.IsVisible = false;
        _processing.IsVisible = true;
        SyncMiniProgress();
    }

    /// <summary>
    /// Loads a queued job into the wizard, unlocks every step, and lands on the last step so the
    /// edit can be resubmitted.
    /// </summary>
    private void EditJob(QueueJob job)
    {
        _editingJobId = job.Id;
        // Remembers whether a countdown was pending before stopping it, so it can resume once the
        // edit ends.
        _resumeAutoStartAfterEdit = _processing.IsAutoStartPending;
        _processing.StopAutoStart();
        // A clone: editing must not mutate the queued job in place before the
        // user confirms the new submission (which replaces it).
        GlobalVariableHolder.ProcessingRequest.Options = ProcessingQueue.CloneOptions(job.Options);
        GlobalVariableHolder.DirtySettingsKeys.Clear();
        foreach (var key in job.DirtyKeys) GlobalVariableHolder.DirtySettingsKeys.Add(key);
        GlobalVariableHolder.SeededPolygonMode = null;
        GlobalVariableHolder.SourceFps = job.SourceFps;
        GlobalVariableHolder.SourceDurationSeconds = job.SourceDurationSeconds;
        GlobalVariableHolder.OutputStreamKey = job.OutputStreamKey;
        NotifyOptionsReplaced();
        ApplyPresetProgress([1, 2, 3, 4, 5]); // all gates cleared the first time around
        _processing.IsVisible = false;
        _wizardView.IsVisible = true;
        SyncQueuePeek();
        // If the wizard is already on the last step, `Go` would return early, so the step is
        // re-entered directly.
        if (_step == _steps.Length) _steps[^1].OnEntered();
        else Go(_steps.Length, validate: false);
    }

    private void LeaveProcessing()
    {
        _processing.IsVisible = false;
        _wizardView.IsVisible = true;
        SyncQueuePeek();
        // This mirrors `EditJob`: if already on step 1, the step is re-entered directly because
        // `Go(1)` would do nothing.
        if (_step == 1) _steps[0].OnEntered();
        else Go(1);
    }

    /// <summary>Shows the header chip while a job runs or jobs are waiting.</summary>
    private void SyncQueuePeek()
    {
        _queuePeek.IsVisible = _processing.IsRunning || _queue.Count > 0;
        // With jobs waiting, the label shows the waiting count; otherwise it reads as processing.
        _queuePeek.Text = _queue.Count > 0 ? Strings.QueuePeekWaiting(_queue.Count) : Strings.QueuePeekProcessing;
        SyncMiniProgress();
        // Only the current step is told about the processing-state change.
        _steps[_step - 1].OnProcessingStateChanged();
    }

    private void SyncMiniProgress()
    {
        bool running = _processing.IsRunning;
        _miniBar.IsVisible = running;
        // The bar animates only while a run is going and the wizard view, which
        // holds the chip, is showing.
        _miniBar.SuspendAnimations(!running || !_wizardView.IsVisible);
        if (!running)
        {
            _miniPercent.IsVisible = false;
            return;
        }
        if (_processing.ProgressFraction is { } fraction)
        {
            // A known fraction shows as a determinate bar with a percentage.
            _miniBar.IsIndeterminate = false;
            _miniBar.Value = fraction;
            _miniPercent.IsVisible = true;
            // Example: a fraction of 0.426 becomes 42.6, which the F0 format rounds to "43%".
            _miniPercent.Text = (fraction * 100).ToString("F0", System.Globalization.CultureInfo.CurrentCulture) + "%";
        }
        else
        {
            _miniBar.IsIndeterminate = true;
            _miniPercent.IsVisible = false;
        }
    }

    /// <summary>
    /// Asks for confirmation before stopping the run; declining only closes the modal.
    /// </summary>
    private void ConfirmStop()
    {
        ShowModal(new AcConfirmPanel(
            Strings.ProcessingStopQuestion,
            Strings.ProcessingStopJob,
            Strings.ProcessingKeepGoing,
            accepted =>
            {
                CloseModal();
                if (accepted) _processing.Stop();
            }), title: Strings.ProcessingStopJob, width: ConfirmWidth);
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // While a run is going, the close is cancelled and a confirmation modal appears. After a
        // confirmed stop, `_closeAfterRun` lets the later close go through.
        if (_processing.IsRunning && !_closeAfterRun)
        {
            e.Cancel = true;
            ShowModal(new AcConfirmPanel(
                Strings.ProcessingCloseQuestion,
                Strings.ProcessingStopAndQuit,
                Strings.ProcessingKeepProcessing,
                accepted =>
                {
                    CloseModal();
                    if (!accepted) return;
                    // The queue is cleared before the cancel, so the end of the run does not lead
                    // to another job starting.
                    _queue.Clear();
                    _closeAfterRun = true;
                    _processing.RequestCancel();
                    // The wait runs in the background so the modal callback returns right away.
                    _ = CloseAfterRunAsync();
                }), title: Strings.ProcessingQuitTitle, width: ConfirmWidth);
            return;
        }
        // Steps are shut down and the session is saved on every close that goes through.
        foreach (var step in _steps) step.OnShutdown();
        // Persist the working configuration so the next launch picks it up
        // without any save or confirmation.
        PresetStore.SaveSession(GlobalVariableHolder.Options, GlobalVariableHolder.DirtySettingsKeys);
        base.OnClosing(e);
    }

    private async Task CloseAfterRunAsync()
    {
        // A failed wait is only logged; `Close` is called either way, and `OnClosing` now passes
        // because `_closeAfterRun` is set.
        try { await _processing.WaitForCompletionAsync(); }
        catch (Exception e) { Logger.Log($"Wizard shutdown wait failed: {e}", true); }
        Close();
    }
}
