/*
 * Shows the current licence state as a clickable pill and opens a dropdown where a key can be
 * pasted and activated. The constructor builds the pill and the dropdown, renders the cached
 * entitlement state through Refresh, then starts a background remote check that posts another
 * Refresh back to the UI thread. Opening and closing share the _closing flag with a delayed timer,
 * so the fade-out can finish before the popup actually closes and a reopen during the fade cancels
 * the close. Outside presses are caught by a tunnelling handler on the top level, which is
 * attached when the popup opens and removed when it closes. Activation, pasting, the management
 * link and the manager reads each catch their own failures, so the control stays usable.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Once.UserBase;
using Core.Runtime;
using Core.Utils.Logging;
using GUI;
using GUI.Controls;
using GUI.Localization;

namespace GUI.Windows.Wizard;

/// <summary>
/// Licence chip: a pill with a green/amber licence dot and state, plus the
/// tail of the machine fingerprint. It opens a dropdown with the entitlement
/// rows (licence, status, machine id), the limit note, and a key field with
/// an Activate step.
/// </summary>
public sealed class LicenceChip : UserControl
{
    /// <summary>
    /// Glow shown around the dot only in the active state; Refresh swaps it with default whenever
    /// the licence is limited.
    /// </summary>
    private static readonly BoxShadows DotGlow =
        new(new BoxShadow { Blur = 7, Color = Color.FromArgb(0x99, 0x23, 0xD1, 0x86) });

    /// <summary>
    /// Receives user-facing messages after an activation attempt; when it is null, the ?.Invoke
    /// calls drop those messages.
    /// </summary>
    private readonly Action<string>? _notify;
    private readonly Border _chip;
    private readonly Border _dot;
    private readonly TextBlock _stateText;
    private readonly TextBlock _idText;
    private readonly TextBlock _limitLine;
    private readonly TextBlock _limitNote;
    private readonly TextBlock _rowLicence;
    private readonly TextBlock _rowStatus;
    private readonly TextBlock _rowMachine;
    private readonly AcTextField _key;
    private readonly AcButton _activate;
    private readonly Popup _popup;
    /// <summary>
    /// Top level that holds the outside-press handler, kept so that DetachOutsideDismiss removes
    /// the handler from the same object it was added to.
    /// </summary>
    private TopLevel? _dismissRoot;
    /// <summary>
    /// True from the start of the fade in ClosePopover until its timer closes the popup. Toggle
    /// treats a popup that is closing as closed, and OpenPopover clears the flag so the pending
    /// timer does nothing.
    /// </summary>
    private bool _closing;
    private readonly Border _popupChrome;

    public LicenceChip(Action<string>? notify = null)
    {
        _notify = notify;

        // Makes the control focusable so the Enter, Space and Escape handler further down can
        // receive keys.
        Focusable = true;
        Cursor = new Cursor(StandardCursorType.Hand);

        _dot = new Border
        {
            Width = 8,
            Height = 8,
            CornerRadius = new CornerRadius(4),
            VerticalAlignment = VerticalAlignment.Center
        };
        _stateText = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Foreground = GUI.Theme.Palette.TextBrush,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The same day count feeds both the short amber line on the chip and the longer note in
        // the dropdown.
        int days = 10;
        _limitLine = AcText.Make(
            Strings.LicenceLimitLine(days),
            new GUI.Theme.TextStyleToken(10.5, FontWeight.Normal, GUI.Theme.Palette.AmberBrush));
        _limitNote = AcText.Make(
            Strings.LicenceLimitNote(days),
            new GUI.Theme.TextStyleToken(12, FontWeight.Normal, GUI.Theme.Palette.AmberBrush));
        _limitNote.TextWrapping = TextWrapping.Wrap;
        _limitNote.MaxWidth = 262; // popup inner width: 290 minus 2 x the 14 padding
        _limitNote.Margin = new Thickness(0, 7, 0, 0);

        _idText = AcText.MakeTabular(
            string.Empty,
            new GUI.Theme.TextStyleToken(11, FontWeight.Normal, GUI.Theme.Palette.Text3Brush));
        _idText.VerticalAlignment = VerticalAlignment.Center;

        _chip = new Border
        {
            Height = 40,
            CornerRadius = GUI.Theme.Metrics.RadiusChip,
            BorderBrush = GUI.Theme.Palette.SurfaceHighBrush,
            BorderThickness = GUI.Theme.Metrics.Hairline,
            Background = Brushes.Transparent,
            Padding = new Thickness(14, 0),
            Transitions = new Avalonia.Animation.Transitions
            {
                Anim.Brush(Border.BorderBrushProperty)
            },
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    _dot,
                    new StackPanel
                    {
                        VerticalAlignment = VerticalAlignment.Center,
                        Children = { _stateText, _limitLine }
                    },
                    _idText
                }
            }
        };

        _rowLicence = RowValue();
        // The licence row wraps and right-aligns within 240 so that long product names stay inside
        // the dropdown.
        _rowLicence.TextWrapping = TextWrapping.Wrap;
        _rowLicence.TextAlignment = TextAlignment.Right;
        _rowLicence.MaxWidth = 240;
        _rowStatus = RowValue();
        _rowMachine = RowValue();

        _key = new AcTextField(Strings.LicenceKeyLabel, "XXXX-XXXX-XXXX-XXXX");
        _key.AddTrailingAction(Strings.SourcePaste, PasteKey);
        _activate = new AcButton(Strings.LicenceActivate, Activate, variant: "green", size: "sm")
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            IsEnabled = false
        };
        // The button is enabled only when the key has non-whitespace text; for example "  " trims
        // to length 0 and the button stays disabled.
        _key.TextChanged += (_, text) => _activate.IsEnabled = text.Trim().Length > 0;

        var manage = new TextBlock
        {
            Text = Strings.LicenceManageLink,
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Foreground = GUI.Theme.Palette.GreenBrush,
            HorizontalAlignment = HorizontalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        // The press is marked handled so the link click does not bubble further up.
        manage.PointerPressed += (_, e) =>
        {
            OpenUserbase();
            e.Handled = true;
        };

        // The panel starts transparent and shifted up by 6px. The Opened handler animates it to
        // full opacity and no offset, and the Closed handler puts it back to these start values
        // for the next open.
        _popupChrome = new Border
        {
            Background = GUI.Theme.Palette.SurfaceHighBrush,
            BorderBrush = GUI.Theme.Palette.LineBrush,
            BorderThickness = GUI.Theme.Metrics.Hairline,
            CornerRadius = GUI.Theme.Metrics.RadiusControl,
            MinWidth = 290,
            Padding = new Thickness(14),
            BoxShadow = GUI.Theme.Shadows.Menu,
            Opacity = 0,
            RenderTransform = TransformOperations.Parse("translateY(-6px)"),
            Transitions = new Avalonia.Animation.Transitions
            {
                Anim.Double(Visual.OpacityProperty, GUI.Theme.Motion.Popover),
                Anim.Transform(GUI.Theme.Motion.Popover)
            },
            Child = new StackPanel
            {
                Children =
                {
                    Row(Strings.LicenceRowLicence, _rowLicence),
                    Row(Strings.LicenceRowStatus, _rowStatus),
                    Row(Strings.LicenceRowMachineId, _rowMachine),
                    _limitNote,
                    new Border
                    {
                        Height = 1,
                        Background = GUI.Theme.Palette.LineBrush,
                        Margin = new Thickness(0, 9)
                    },
                    _key,
                    WithMargin(_activate, new Thickness(0, 12, 0, 0)),
                    WithMargin(manage, new Thickness(0, 12, 0, 2))
                }
            }
        };

        // Light dismiss is off because closing must go through ClosePopover to get the fade.
        // AttachOutsideDismiss and the Escape handlers close the popup instead.
        _popup = new Popup
        {
            Placement = PlacementMode.BottomEdgeAlignedRight,
            PlacementTarget = _chip,
            VerticalOffset = 6,
            IsLightDismissEnabled = false,
            Child = _popupChrome
        };
        // Handles Escape while focus is inside the dropdown content; the control's own KeyDown
        // handler below covers the case where the chip has focus.
        _popupChrome.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && _popup.IsOpen)
            {
                ClosePopover();
                e.Handled = true;
            }
        };
        // Runs however the popup was closed: it resets the hidden start values and removes the
        // top-level press handler.
        _popup.Closed += (_, _) =>
        {
            _popupChrome.Opacity = 0;
            _popupChrome.RenderTransform = TransformOperations.Parse("translateY(-6px)");
            DetachOutsideDismiss();
        };
        _popup.Opened += (_, _) =>
        {
            AttachOutsideDismiss();
            // The change is posted so that it happens after the open has been processed, which
            // lets the opacity and transform transitions run from the hidden start values.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                _popupChrome.Opacity = 1;
                _popupChrome.RenderTransform = TransformOperations.Identity;
            });
        };

        var root = new Panel { Children = { _chip, _popup } };
        Content = root;

        PointerEntered += (_, _) => _chip.BorderBrush = GUI.Theme.Palette.Text2Brush;
        PointerExited += (_, _) => _chip.BorderBrush = GUI.Theme.Palette.SurfaceHighBrush;
        // A press on the chip toggles the dropdown. The outside-press check ignores presses within
        // this control, so a chip press is not also treated as an outside click.
        _chip.PointerPressed += (_, e) =>
        {
            Toggle();
            e.Handled = true;
        };
        KeyDown += (_, e) =>
        {
            // ReferenceEquals on the source limits Enter and Space to key presses made while this
            // control itself has focus, not presses coming from a child such as the key field.
            if ((e.Key == Key.Enter || e.Key == Key.Space) && ReferenceEquals(e.Source, this))
            {
                Toggle();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape && _popup.IsOpen)
            {
                ClosePopover();
                e.Handled = true;
            }
        };

        GUI.Controls.FocusRing.Attach(this, _chip);

        // The cached state is rendered synchronously first so the chip is never blank while the
        // remote check runs.
        Refresh();

        // Remote check after the cached state is rendered. Failures are
        // logged and the view is refreshed either way.
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            try
            {
                await LicenceFlow.CheckAndRefreshAsync(
                    CoreRunner.UserBaseManager, msg => Logger.Log($"[userbase] {msg}"));
            }
            catch (Exception ex)
            {
                Logger.Log($"[userbase] remote check failed: {ex.Message}");
            }

            // Refresh touches controls, so it is posted to the UI thread from the pool thread. It
            // runs after a success and after a caught failure alike.
            Avalonia.Threading.Dispatcher.UIThread.Post(Refresh);
        });
    }

    // Light dismiss is off, so dismissal is wired by hand instead: a pointer
    // press anywhere outside both the chip and the popup closes it, and Escape
    // falls through from the popup and the chip.
    private void AttachOutsideDismiss()
    {
        // Detaching first means repeated Opened events never register the handler twice.
        DetachOutsideDismiss();
        _dismissRoot = TopLevel.GetTopLevel(this);
        // With the tunnel strategy the top level sees each press before the pressed element, so
        // presses that children would mark handled still reach the check.
        _dismissRoot?.AddHandler(
            InputElement.PointerPressedEvent,
            OnRootPointerPressed,
            Avalonia.Interactivity.RoutingStrategies.Tunnel);
    }

    private void DetachOutsideDismiss()
    {
        _dismissRoot?.RemoveHandler(
            InputElement.PointerPressedEvent,
            OnRootPointerPressed);
        _dismissRoot = null;
    }

    private void OnRootPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!_popup.IsOpen)
        {
            return;
        }

        // Presses inside the dropdown, or on the chip itself, are left alone; the chip's own
        // handler deals with chip presses.
        if (WithinBounds(e, _popupChrome) || WithinBounds(e, this))
        {
            return;
        }

        ClosePopover();
    }

    /// <summary>
    /// Converts the press position into the visual's coordinates and tests it against 0..Width and
    /// 0..Height; for example, a 200x40 chip pressed at (-5, 10) counts as outside. A visual that
    /// has no top level, such as the dropdown content while the popup is closed, always counts as
    /// outside.
    /// </summary>
    private static bool WithinBounds(PointerPressedEventArgs e, Visual visual)
    {
        if (TopLevel.GetTopLevel(visual) is null)
        {
            return false;
        }

        var point = e.GetPosition(visual);
        return point.X >= 0 && point.Y >= 0
            && point.X <= visual.Bounds.Width
            && point.Y <= visual.Bounds.Height;
    }

    private void Toggle()
    {
        if (_popup.IsOpen && !_closing)
        {
            ClosePopover();
        }
        else
        {
            OpenPopover();
        }
    }

    /// <summary>
    /// True when a licence exists and has not ended. Reads the live
    /// entitlement state; any failure counts as no licence.
    /// </summary>
    internal static bool HasUnendedLicence()
    {
        try
        {
            var mgr = CoreRunner.UserBaseManager;
            // An expired licence that has not ended still counts as unended here, because only the
            // product name and the ended flag are checked.
            return mgr.LicenceProductName.Length > 0 && !mgr.IsLicenceEnded;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The optional anchor lets a caller place the dropdown under another control. If the popup is
    /// still open during a fade-out, it only restores the visible values; because _closing was just
    /// cleared, the pending close timer returns without closing.
    /// </summary>
    internal void OpenPopover(Control? anchor = null)
    {
        _closing = false;
        Refresh();
        if (_popup.IsOpen)
        {
            _popupChrome.Opacity = 1;
            _popupChrome.RenderTransform = TransformOperations.Identity;
            return;
        }
        _popup.PlacementTarget = anchor ?? _chip;
        _popup.IsOpen = true;
    }

    /// <summary>
    /// Fades out first and closes only after the Motion.Popover duration, so the transitions can
    /// finish. While a close is pending, repeated calls are ignored.
    /// </summary>
    private void ClosePopover()
    {
        if (!_popup.IsOpen || _closing)
        {
            return;
        }

        _closing = true;
        _popupChrome.Opacity = 0;
        _popupChrome.RenderTransform = TransformOperations.Parse("translateY(-6px)");
        Avalonia.Threading.DispatcherTimer.RunOnce(() =>
        {
            // If OpenPopover ran during the fade, it cleared _closing and the popup stays open.
            if (!_closing)
            {
                return;
            }
            _closing = false;
            _popup.IsOpen = false;
        }, GUI.Theme.Motion.Popover);
    }

    private void Refresh()
    {
        string productName = string.Empty;
        bool expired = false;
        bool ended = false;
        DateTime endTime = default;
        // If a read throws, the fields not yet read keep their defaults. If the product name was
        // never read it stays empty, and the chip then shows no licence.
        try
        {
            var mgr = CoreRunner.UserBaseManager;
            productName = mgr.LicenceProductName;
            expired = mgr.IsLicenceExpired;
            ended = mgr.IsLicenceEnded;
            endTime = mgr.LicenceEndTime;
        }
        catch
        {
        }

        string machineId;
        try
        {
            machineId = MachineId.Get("Once.Salt");
        }
        catch
        {
            // If the machine id cannot be obtained, it is left empty, and the machine row shows
            // "-".
            machineId = string.Empty;
        }

        bool hasLicence = productName.Length > 0;
        // The four states come from this order: an empty product name means none, then ended means
        // expired, then expired but not ended means unverified, and anything else is active.
        bool unverified = expired && !ended;

        _stateText.Text = !hasLicence ? Strings.LicenceStateNone
            : ended ? Strings.LicenceStateExpired
            : unverified ? Strings.LicenceStateUnverified
            : Strings.LicenceStateActive;
        // Only the last 8 characters are shown on the chip; for example, a 20-character id shows
        // characters 13 to 20. Shorter ids are shown whole.
        _idText.Text = machineId.Length > 8 ? machineId[^8..] : machineId;

        // Limited covers every state except active, and it drives the amber dot, the missing glow
        // and both limit texts.
        bool limited = !hasLicence || ended || unverified;
        _limitLine.IsVisible = limited;
        _limitNote.IsVisible = limited;

        _dot.Background = limited ? GUI.Theme.Palette.AmberBrush : GUI.Theme.Palette.GreenBrush;
        _dot.BoxShadow = limited ? default : DotGlow;

        _rowLicence.Text = hasLicence ? productName : "-";
        _rowLicence.Foreground = GUI.Theme.Palette.TextBrush;
        // The dropdown shows up to the last 16 characters of the machine id, or "-" when it is
        // empty.
        _rowMachine.Text = machineId.Length > 16 ? machineId[^16..] : machineId.Length > 0 ? machineId : "-";

        if (!hasLicence)
        {
            _rowStatus.Text = "-";
            _rowStatus.Foreground = GUI.Theme.Palette.TextBrush;
        }
        else if (ended)
        {
            _rowStatus.Text = Strings.LicenceExpiredOn(endTime);
            _rowStatus.Foreground = GUI.Theme.Palette.AmberBrush;
        }
        else if (unverified)
        {
            _rowStatus.Text = Strings.LicenceStateUnverified;
            _rowStatus.Foreground = GUI.Theme.Palette.AmberBrush;
        }
        else
        {
            _rowStatus.Text = Strings.LicenceExpiresOn(endTime);
            _rowStatus.Foreground = GUI.Theme.Palette.GreenBrush;
        }
    }

    private async void Activate()
    {
        string key = _key.Text.Trim();
        if (key.Length == 0)
        {
            return;
        }

        LogRedactor.Register(key);
        // The button is disabled during the await so a second press cannot start another
        // activation while the first is pending.
        _activate.IsEnabled = false;
        try
        {
            var (success, message) = await LicenceFlow.ActivateAsync(CoreRunner.UserBaseManager, key);
            if (success)
            {
                _key.Text = string.Empty;
                _notify?.Invoke(Strings.LicenceActivated);
                ClosePopover();
            }
            else
            {
                _notify?.Invoke(Strings.LicenceActivationFailed(message));
            }
        }
        catch (Exception ex)
        {
            _notify?.Invoke(Strings.LicenceActivationFailed(ex.Message));
        }
        finally
        {
            // Re-enables the button according to the field's current text, so after a success the
            // cleared field leaves it disabled. Refresh then shows whatever state the attempt
            // produced.
            _activate.IsEnabled = _key.Text.Trim().Length > 0;
            Refresh();
        }
    }

    private async void PasteKey()
    {
        try
        {
            var topLevel = TopLevel.GetTopLevel(this);
            var clipboard = topLevel?.Clipboard;
            if (clipboard is null)
            {
                return;
            }

            // Only non-whitespace clipboard text replaces the field, and it is trimmed first. A
            // missing clipboard or a failed read leaves the field as it was.
            string? text = await clipboard.TryGetTextAsync();
            if (!string.IsNullOrWhiteSpace(text))
            {
                _key.Text = text.Trim();
            }
        }
        catch
        {
        }
    }

    private void OpenUserbase()
    {
        try
        {
            // The link is opened through the shell, and any failure to launch it is swallowed.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "https://userbase.vendor.example/",
                UseShellExecute = true
            });
        }
        catch
        {
            // Best-effort link, nothing to recover if the browser does not open.
        }
    }

    /// <summary>
    /// Builds the tabular, semibold text block used for each row value in the dropdown.
    /// </summary>
    private static TextBlock RowValue() =>
        AcText.MakeTabular(
            string.Empty,
            new GUI.Theme.TextStyleToken(12, FontWeight.SemiBold, GUI.Theme.Palette.TextBrush));

    /// <summary>
    /// Docks the caption on the left and lets the value fill the rest, right-aligned with a 14px
    /// gap. It changes the value block it is given.
    /// </summary>
    private static Control Row(string label, TextBlock value)
    {
        value.HorizontalAlignment = HorizontalAlignment.Right;
        value.Margin = new Thickness(14, 0, 0, 0);
        var caption = new TextBlock
        {
            Text = label,
            FontSize = 12,
            Foreground = GUI.Theme.Palette.Text2Brush,
            VerticalAlignment = VerticalAlignment.Center
        };
        DockPanel.SetDock(caption, Dock.Left);
        return new DockPanel
        {
            Margin = new Thickness(0, 5),
            Children =
            {
                caption,
                value
            }
        };
    }

    /// <summary>
    /// Sets the margin on the same control and returns it, so it can be used inline inside a
    /// collection initializer.
    /// </summary>
    private static Control WithMargin(Control control, Thickness margin)
    {
        control.Margin = margin;
        return control;
    }
}
