using System;
using System.Threading;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Reactive;
using Avalonia.Styling;
using GUI.Theme;

namespace GUI.Controls;

/// <summary>
/// The app's thin horizontal progress bar: a dark track filled with brand-green, or the
/// moving-bar "indeterminate" sweep.
///
/// Instead of animating the fill's Width, the sweep drives a RenderTransform (TranslateTransform)
/// over a fixed-width fill, so each frame invalidates only the render layer and no layout pass.
/// The animation is scoped to the fill alone and is stopped whenever the control is hidden,
/// suspended or detached from the visual tree.
/// </summary>
public class AcProgressBar : UserControl
{
    /// <summary>
    /// Width of the sliding block as a share of the track; 0.3 on a 180 px bar gives a 54 px block.
    /// </summary>
    private const double SweepFraction = 0.3;

    /// <summary>Dark-to-bright gradient for the fill of the gradient variant.</summary>
    private static readonly IBrush FillGradient = new ImmutableLinearGradientBrush(
        new ImmutableGradientStop[]
        {
            new(0, Palette.GreenDark),
            new(1, Palette.GreenButton),
        },
        startPoint: new RelativePoint(0, 0.5, RelativeUnit.Relative),
        endPoint: new RelativePoint(1, 0.5, RelativeUnit.Relative));

    /// <summary>Full period of the indeterminate sweep.</summary>
    private static readonly TimeSpan SweepPeriod = TimeSpan.FromMilliseconds(1333);

    private readonly Border _fill;
    private readonly Transitions? _fillTransitions;

    /// <summary>
    /// Non-null only while a sweep animation is running; each start cancels and disposes the
    /// previous source first.
    /// </summary>
    private CancellationTokenSource? _sweep;
    /// <summary>
    /// Track width the running sweep was built for, so a bounds change of the same width does not
    /// restart it; 0 means no sweep.
    /// </summary>
    private double _sweepTrack;
    /// <summary>
    /// Set only by SuspendAnimations; while true, StartSweep does nothing even when visible and
    /// indeterminate.
    /// </summary>
    private bool _suspended;

    /// <summary>
    /// Always within 0..1, because the Value setter clamps before storing.
    /// </summary>
    private double _value;
    private bool _isIndeterminate;

    public AcProgressBar(double width = 180)
        : this(width, 5, false) { }

    // Parent-stretched variant: no fixed width, 10 px tall by default, optionally with the gradient fill.
    public static AcProgressBar CreateStretched(
        double height = 10,
        bool gradient = false) =>
        new(double.NaN, height, gradient) { HorizontalAlignment = HorizontalAlignment.Stretch };

    /// <summary>
    /// A NaN width means "stretch to the parent", so Width is left unset and TrackWidth falls back
    /// to Bounds.
    /// </summary>
    private AcProgressBar(double width, double height, bool gradient)
    {
        if (!double.IsNaN(width))
            Width = width;
        Height = height;

        // Bars up to 6 px tall get a fixed 3 px radius; taller ones become a pill, for example a
        // 10 px bar gets radius 5.
        var radius = new CornerRadius(height <= 6 ? 3 : height / 2);

        _fill = new Border
        {
            Background = gradient ? FillGradient : Palette.GreenButtonBrush,
            CornerRadius = radius,
            HorizontalAlignment = HorizontalAlignment.Left,
            // Determinate resting state: width is set explicitly - the fill's home position.
            Width = 0,
        };

        // Determinate mode animates Width so progress reads as a fluid fill. Only the
        // parent-stretched variant (width NaN) gets this transition; the fixed-width bar is instant.
        if (double.IsNaN(width))
        {
            // Kept in a field so StopSweep and SetValueImmediate can restore it after clearing the
            // fill's transitions.
            _fillTransitions = new Transitions
            {
                new DoubleTransition
                {
                    Property = Layoutable.WidthProperty,
                    Duration = TimeSpan.FromMilliseconds(500),
                    Easing = new LinearEasing(),
                },
            };
            _fill.Transitions = _fillTransitions;
        }

        // ClipToBounds hides the parts of the sweep block that are off either edge and cuts the
        // fill to the rounded corners.
        var track = new Border
        {
            Background = Palette.SurfaceHighBrush,
            CornerRadius = radius,
            ClipToBounds = true,
            Child = _fill,
        };

        Content = track;

        // Hidden controls must not run animations, and the sweep must not survive its control.
        DetachedFromVisualTree += (_, _) => StopSweep();
        AttachedToVisualTree += (_, _) =>
        {
            if (_isIndeterminate && IsVisible && !_suspended)
                StartSweep();
        };
        PropertyChanged += (_, e) =>
        {
            if (e.Property != IsVisibleProperty)
                return;

            if (!IsVisible)
            {
                StopSweep();
                return;
            }

            // Showing the control again restarts the sweep only when indeterminate and not
            // suspended, matching the rule in SuspendAnimations.
            if (_isIndeterminate && !_suspended)
                StartSweep();
        };

        // The sweep is sized to the track; if the bounds change underneath it (a parent resize),
        // re-measure once and carry on.
        this.GetObservable(BoundsProperty)
            .Subscribe(new AnonymousObserver<Rect>(_ =>
            {
                // Determinate fill width is a fraction of TrackWidth, so it is recomputed on every
                // bounds change; stretched bars measure 0 until laid out.
                if (!_isIndeterminate)
                {
                    ApplyDeterminate();
                    return;
                }

                // A restart is needed only when the width differs from the one the keyframes were
                // built for.
                if (TrackWidth != _sweepTrack)
                    StartSweep();
            }));
    }

    /// <summary>Fill fraction, clamped to 0..1 (see <see cref="SetValueImmediate"/>).</summary>
    public double Value
    {
        get => _value;
        set
        {
            _value = Math.Clamp(value, 0, 1);
            // While indeterminate the value is stored but not drawn; it shows once IsIndeterminate
            // goes back to false.
            if (!_isIndeterminate)
                ApplyDeterminate();
        }
    }

    /// <summary>True for the unknown-progress moving bar.</summary>
    public bool IsIndeterminate
    {
        get => _isIndeterminate;
        set
        {
            if (_isIndeterminate == value)
                return;

            _isIndeterminate = value;
            if (_isIndeterminate)
            {
                if (IsVisible && !_suspended)
                    StartSweep();
            }
            else
            {
                // The sweep must be stopped before ApplyDeterminate so the width change is not
                // animated with the sweep's leftover state.
                StopSweep();
                ApplyDeterminate();
            }
        }
    }

    /// <summary>
    /// Suspends or resumes the indeterminate sweep, so no host has to manage its lifecycle.
    /// </summary>
    public void SuspendAnimations(bool suspended)
    {
        if (_suspended == suspended)
            return;

        _suspended = suspended;

        if (suspended)
            StopSweep();
        else if (_isIndeterminate && IsVisible)
            StartSweep();
    }

    /// <summary>
    /// Move without animating, so a bar can be snapped to a value without the fill running backwards.
    /// </summary>
    public void SetValueImmediate(double value)
    {
        // Turning transitions off around the write lets the Width change land at once instead of
        // animating.
        _fill.Transitions = null;
        Value = value;
        // While indeterminate the fill stays without transitions, as StartSweep left it.
        _fill.Transitions = _isIndeterminate ? null : _fillTransitions;
    }

    /// <summary>The element's own width when it has one, else (fill mode) the rendered track
    /// width - which stays 0 until the control is measured.</summary>
    private double TrackWidth => double.IsNaN(Width) ? Bounds.Width : Width;

    private void ApplyDeterminate()
    {
        _fill.Margin = new Thickness(0);
        _fill.Width = TrackWidth * _value;
    }

    private void StartSweep()
    {
        // Any earlier sweep is cancelled first so two animations never drive the same transform.
        CancelSweep();

        var track = TrackWidth;
        // A stretched bar that has not been measured has width 0; the bounds observer starts the
        // sweep once a real width arrives.
        if (track <= 0)
            return;

        if (_suspended)
            return;

        _sweepTrack = track;
        // Transitions are cleared so setting the block width snaps instead of running the 500 ms
        // Width transition.
        _fill.Transitions = null;
        _fill.Margin = new Thickness(0);

        var block = track * SweepFraction;
        _fill.Width = block;

        // The block slides from fully off the left edge to fully off the right edge; the track's
        // rounded clip carries the rest. A RenderTransform never invalidates anything but the
        // render layer - no layout pass per frame.
        var translate = new TranslateTransform();
        _fill.RenderTransform = translate;

        var animation = new Avalonia.Animation.Animation
        {
            Duration = SweepPeriod,
            IterationCount = IterationCount.Infinite,
            Easing = new LinearEasing(),
            Children =
            {
                new KeyFrame
                {
                    // The cues run from -block to track, so the block starts just past the left
                    // edge and ends just past the right; on a 180 px bar that is -54 to 180.
                    Cue = new Cue(0),
                    Setters = { new Setter(TranslateTransform.XProperty, -block) },
                },
                new KeyFrame
                {
                    Cue = new Cue(1),
                    Setters = { new Setter(TranslateTransform.XProperty, track) },
                },
            },
        };

        _sweep = new CancellationTokenSource();
        // The task is not awaited; it ends only through the cancellation token.
        _ = animation.RunAsync(_fill, _sweep.Token);
    }

    private void CancelSweep()
    {
        _sweep?.Cancel();
        // Cancel has to come before Dispose, since a disposed source can no longer be cancelled.
        _sweep?.Dispose();
        _sweep = null;
    }

    /// <summary>Cancel, forget the cached width, and restore the resting fill look.</summary>
    private void StopSweep()
    {
        CancelSweep();
        _sweepTrack = 0;
        _fill.RenderTransform = null;
        // Puts back the Width transition (null for fixed-width bars) so determinate changes
        // animate again.
        _fill.Transitions = _fillTransitions;
    }
}
