/*
 * Builds the camera step of the wizard. A background loop keeps running the discovery service,
 * adds one row per new IP address and tries a silent sign-in with stored credentials. Connected
 * rows offer a snapshot preview, a recordings dialog (search, download, import, SD recording
 * toggle) and buttons that fetch a live stream URL into LiveStreamUrl or, in stitch mode,
 * LeftLiveUrl or RightLiveUrl. Imported recording URLs go into a FilteredSourceSelectionState
 * instead, and CheckForError reads both kinds of source to decide whether the step is complete.
 * Rows are rebuilt from _entries after every state change, while one 50 ms dispatcher timer spins
 * the scan indicator and pulses recording dots. StartDiscovery and StopDiscovery bracket the scan,
 * and detaching the panel calls StopDiscovery.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Core.Utils.Logging;
using GUI.Common;
using GUI.Controls;
using GUI.Helper;
using GUI.Localization;
using GUI.Theme;
using GUI.Windows.Wizard;
using Utils.CameraInterface.Core;
using Utils.CameraInterface.Core.Models;
using Utils.CameraInterface.Providers.Reolink;
using static GUI.Controls.AcLabels;
using static GUI.Controls.AcText;

namespace GUI.Windows.Wizard.Steps;

// Scans the LAN for cameras, lets the user sign in with a credential set
// (optionally saved per device), and assigns a camera's live stream or its
// recordings as the input source.
//
// In stitch mode, either camera can be picked as the LEFT or RIGHT input.
public sealed class SourceCameraPanel : UserControl
{
    /// <summary>
    /// Used both to parse the two time fields of the recordings dialog and in the hint shown when
    /// parsing fails. The default field texts use the same shape, with the time fixed at 00:00 and
    /// 23:59.
    /// </summary>
    private const string DateTimeFormat = "yyyy-MM-dd HH:mm";
    /// <summary>
    /// Only the preview dialog passes a width to ShowModal. The sign-in and recordings dialogs
    /// leave the width to the host.
    /// </summary>
    private const double PreviewModalWidth = 1080;

    /// <summary>
    /// The host shows every toast and modal of this panel.
    /// </summary>
    private readonly IWizardHost _host;
    /// <summary>
    /// Invoked after every change of the chosen source, whether a live stream was assigned or
    /// recordings were imported, so the wizard can re-check the step.
    /// </summary>
    private readonly Action _selectionChanged;
    private readonly ICameraDiscovery _discovery;
    private readonly FilteredSourceSelectionState _selectionState;
    /// <summary>
    /// Holds one entry per distinct IP address, in discovery order. Nothing here removes an entry,
    /// so a camera that drops off the network keeps its row.
    /// </summary>
    private readonly List<CameraEntry> _entries = [];
    private readonly StackPanel _rowsPanel;
    private readonly Border _emptyRow;
    private readonly StackPanel _scanIndicator;
    private readonly IconControl _spinner;
    private readonly TextBlock _importNote;
    /// <summary>
    /// Holds the status dots of rows whose camera is connected and recording. RebuildRows refills
    /// the list, and the timer pulses these dots.
    /// </summary>
    private readonly List<Border> _recordingDots = [];
    /// <summary>
    /// Non-null exactly while a discovery loop runs, which makes it the "already running" guard in
    /// StartDiscovery.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Belongs to the one preview polling loop that may run at a time. Opening a new preview
    /// cancels the previous loop.
    /// </summary>
    private CancellationTokenSource? _previewCts;
    private DispatcherTimer? _timer;
    /// <summary>
    /// Spinner rotation in degrees, advanced 9 per tick and kept within 0 to 351 by the modulo.
    /// </summary>
    private double _spinAngle;
    /// <summary>
    /// Set after the first discovery pass ends, so the "none found" row cannot show before any scan
    /// has finished.
    /// </summary>
    private bool _scannedOnce;
    private bool _stitch;

    // Chosen input — single camera, or one per side in stitch mode. A live
    // stream is cleared when a recording import replaces it as the source.
    public string LiveStreamUrl { get; private set; } = string.Empty;
    /// <summary>
    /// Stitch-mode inputs. Both stay empty until assigned, and CheckForError requires both;
    /// imported recordings do not count in stitch mode.
    /// </summary>
    public string LeftLiveUrl { get; private set; } = string.Empty;
    public string RightLiveUrl { get; private set; } = string.Empty;
    /// <summary>
    /// IP addresses of the cameras behind each chosen URL. Only SelectedLabel reads them, to mark
    /// the matching rows.
    /// </summary>
    private string? _liveIp;
    private string? _leftIp;
    private string? _rightIp;

    // --- Construction ---------------------------------------------------

    public SourceCameraPanel(IWizardHost host, Action selectionChanged)
    {
        _host = host;
        _selectionChanged = selectionChanged;
        // The discovery service is created here rather than passed in, so every panel instance
        // scans on its own.
        _discovery = new Utils.CameraInterface.Providers.Onvif.OnvifDiscoveryService();
        // Wraps the URLs of imported recordings. Its message callback shows each message as an
        // amber toast and ignores the second argument.
        _selectionState = new FilteredSourceSelectionState(
            "Camera input",
            Strings.SourceCameraInput,
            (message, _) => _host.ShowToast(message, Palette.Amber));

        // SpinnerArc draws a quarter arc of a 9-unit circle. The timer rotates it through
        // RenderTransform.
        _spinner = new IconControl(SpinnerArc, 12, 2)
        {
            Foreground = Palette.GreenBrush,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Hidden until StartDiscovery and hidden again by StopDiscovery.
        _scanIndicator = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = false,
            Children = { _spinner, new TextBlock
            {
                Text = Strings.CameraScanning,
                FontSize = 12.5,
                Foreground = Palette.Text2Brush,
                VerticalAlignment = VerticalAlignment.Center,
            } },
        };

        var title = Section(Strings.CameraSectionTitle);
        title.VerticalAlignment = VerticalAlignment.Center;
        // Title on the left, scan indicator in the Auto column on the right, with the same 840
        // width as the rows so they line up.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Width = 840,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 14),
            Children = { title, _scanIndicator },
        };
        Grid.SetColumn(title, 0);
        Grid.SetColumn(_scanIndicator, 1);

        // BuildRow fills this panel, and RebuildRows clears it completely each time.
        _rowsPanel = new StackPanel { Width = 840, HorizontalAlignment = HorizontalAlignment.Left, Spacing = 8 };
        // Shown only by UpdateEmptyRow, once a scan has finished and nothing was found.
        _emptyRow = new Border
        {
            Background = Palette.CarveBrush,
            CornerRadius = Metrics.RadiusRow,
            Padding = new Thickness(16, 12),
            Width = 840,
            HorizontalAlignment = HorizontalAlignment.Left,
            IsVisible = false,
            Child = new TextBlock
            {
                Text = Strings.CameraNoneFound, FontSize = 12.5, Foreground = Palette.Text3Brush, TextWrapping = TextWrapping.Wrap,
            },
        };
        // Shown after a recording import and hidden again when a single-mode live stream replaces
        // it.
        _importNote = new TextBlock { FontSize = 12.5, Foreground = Palette.GreenBrush, Margin = new Thickness(0, 12, 0, 0), IsVisible = false };

        Content = new StackPanel
        {
            Children = { header, _rowsPanel, _emptyRow, _importNote },
        };
        // Leaving the visual tree stops both the discovery loop and any preview polling, so
        // neither keeps using the network for a panel that is gone.
        DetachedFromVisualTree += (_, _) => StopDiscovery();
    }

    // Re-render the rows only when the stitch mode actually changes.
    public void SetStitchMode(bool stitch)
    {
        // Switching mode does not clear URLs already assigned; it only changes which buttons and
        // labels the rows show.
        if (_stitch == stitch)
        {
            return;
        }
        _stitch = stitch;
        // Each row's buttons and selection label depend on _stitch, so every row has to be
        // rebuilt.
        RebuildRows();
    }

    // --- Discovery lifecycle --------------------------------------------

    public void StartDiscovery()
    {
        // A second call while scanning is ignored, so at most one loop runs per panel.
        if (_cts is not null)
        {
            return;
        }
        // The loop gets this local source, not the field, so it keeps watching its own token after
        // StopDiscovery nulls _cts or a later start replaces it.
        var source = new CancellationTokenSource();
        _cts = source;
        _scanIndicator.IsVisible = true;
        StartTimer();
        // Fire and forget. The loop ends only through cancellation of its source.
        _ = RunDiscoveryLoopAsync(source);
    }

    public void StopDiscovery()
    {
        // The preview is cancelled before the early return, so StopDiscovery ends an open preview
        // even when no scan is running.
        _previewCts?.Cancel();
        _previewCts = null;
        if (_cts is null)
        {
            return;
        }
        // The field is nulled after cancelling so a later StartDiscovery can begin a fresh loop.
        _cts.Cancel();
        _cts = null;
        _scanIndicator.IsVisible = false;
        StopTimer();
    }

    /// <summary>
    /// Lets the wizard wait for the selection state to finish preparing imported sources before
    /// moving on.
    /// </summary>
    public Task AwaitPendingPreparationAsync() => _selectionState.AwaitPendingPreparationAsync();

    /// <summary>
    /// A pending probe matters only when no live stream is chosen; with a live URL the imported
    /// sources are not the input.
    /// </summary>
    public bool HasPendingPreparation => LiveStreamUrl.Length == 0 && _selectionState.IsProbeRunning;

    public IReadOnlyList<string> ActiveImportedSources => _selectionState.ActiveSources;

    /// <summary>
    /// Returns an empty string when the step is complete, otherwise the message to show. In single
    /// mode a live URL wins outright; otherwise a probe error comes first, then "connect first" if
    /// nothing was ever imported, then "invalid" if imports exist but none remain active. For
    /// example, three imported files with no active ones give CameraInputInvalid.
    /// </summary>
    public string CheckForError()
    {
        if (_stitch)
        {
            // Both sides need a live URL. One camera may fill both sides, since the same entry can
            // be assigned left and right.
            if (LeftLiveUrl.Length <= 0 || RightLiveUrl.Length <= 0)
            {
                return Strings.SourceAssignCameraSides;
            }
            return string.Empty;
        }
        if (LiveStreamUrl.Length > 0)
        {
            return string.Empty;
        }
        if (!string.IsNullOrEmpty(_selectionState.LastProbeError))
        {
            return _selectionState.LastProbeError;
        }
        if (_selectionState.OriginalSources.Count == 0)
        {
            return Strings.CameraConnectFirst;
        }
        if (_selectionState.ActiveSources.Count == 0)
        {
            return Strings.CameraInputInvalid;
        }
        return string.Empty;
    }

    /// <summary>
    /// Each pass asks the discovery service for a 2-second scan, then waits 5 seconds before the
    /// next pass. A camera that comes online is therefore picked up on a later pass without any
    /// user action.
    /// </summary>
    private async Task RunDiscoveryLoopAsync(CancellationTokenSource cts)
    {
        try
        {
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    // Cameras arrive one by one, so rows appear while a pass is still running, not
                    // only at its end.
                    await foreach (var camera in _discovery.DiscoverAsync(timeoutSeconds: 2, cancellationToken: cts.Token))
                    {
                        AddCamera(camera);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation during a pass ends the whole loop at once instead of falling
                    // through to the delay.
                    return;
                }
                catch (Exception ex)
                {
                    // Scanning again in a few seconds is the recovery; the
                    // reason should still reach the log file.
                    Logger.Log("Camera discovery error: " + ex.Message, logToErrorStream: true);
                }
                // Also reached after a logged error, so the empty row can appear when discovery
                // itself keeps failing.
                _scannedOnce = true;
                UpdateEmptyRow();
                // The delay is cancellable. Its OperationCanceledException is caught by the outer
                // handler and ends the loop quietly.
                await Task.Delay(TimeSpan.FromSeconds(5), cts.Token);
            }
        }
        catch (OperationCanceledException) { }
    }

    private void AddCamera(DiscoveredCamera camera)
    {
        // Duplicates are matched by IP address only, so the same camera reported on every pass is
        // ignored. A camera that changes address gets a second row.
        if (_entries.Any(e => e.Camera.IpAddress == camera.IpAddress))
        {
            return;
        }
        var entry = new CameraEntry { Camera = camera };
        _entries.Add(entry);
        Logger.Log($"Camera discovered: {camera.IpAddress} {camera.Manufacturer} {camera.Model}", logToErrorStream: true);
        // The new row appears right away as "sign in required"; a successful auto-connect rebuilds
        // it as connected.
        RebuildRows();
        // Runs in the background. Failures only log and may mark the stored credential stale; the
        // row stays as it is.
        _ = TryAutoConnectAsync(entry);
    }

    // --- Connecting a camera --------------------------------------------

    private static async Task<string?> TryConnectAsync(CameraEntry entry, string username, string password)
    {
        // Every attempt makes a fresh ReolinkClient, and the entry keeps it only when ConnectAsync
        // reports no error. The convention is a null or empty string for success.
        var client = new ReolinkClient();
        string error = await client.ConnectAsync(entry.Camera.IpAddress, username, password);
        if (!string.IsNullOrEmpty(error))
        {
            return error;
        }
        // Client and Connected are set before the recording query, so a failed query still leaves
        // the camera connected.
        entry.Client = client;
        entry.Connected = true;
        var (recording, recordingError) = await client.IsRecordingEnabledAsync();
        // A failed recording query counts as "not recording" instead of failing the sign-in.
        entry.Recording = string.IsNullOrEmpty(recordingError) && recording;
        return null;
    }

    private async Task TryAutoConnectAsync(CameraEntry entry)
    {
        // Only one attempt is made per entry. Since entries are never removed, each camera is
        // auto-connected at most once per panel instance.
        if (entry.AutoConnectAttempted)
        {
            return;
        }
        entry.AutoConnectAttempted = true;

        var saved = CameraCredentialStore.Find(entry.Camera.IpAddress);
        if (saved is null)
        {
            return;
        }
        // The username is kept even when the attempt is skipped below, so the sign-in dialog can
        // prefill it.
        entry.SavedUsername = saved.Username;
        // Skips stored credentials marked stale, and those saved for a different model, for
        // example when another camera now answers at the same address.
        if (saved.Stale || saved.Model != entry.Camera.Model)
        {
            return;
        }
        // Without a loadable password the camera simply stays at "sign in required".
        string? password = CameraCredentialStore.LoadPassword(saved);
        if (password is null)
        {
            return;
        }
        var error = await TryConnectAsync(entry, saved.Username, password);
        if (error is null)
        {
            _host.ShowToast(Strings.CameraConnectedTo(entry.Camera.Model));
            RebuildRows();
        }
        else
        {
            Logger.Log($"Camera auto-connect failed for {entry.Camera.IpAddress}: {error}", logToErrorStream: true);
            // Only errors starting with this exact prefix (ordinal comparison) mark the credential
            // stale, which stops later auto-connects. Other failures leave it usable.
            if (error.StartsWith("Authentification error", StringComparison.Ordinal))
            {
                CameraCredentialStore.MarkStale(entry.Camera.IpAddress);
            }
        }
    }

    // --- Rows -----------------------------------------------------------

    private void UpdateEmptyRow()
    {
        // Visible only after at least one finished pass and only while no camera has been found.
        _emptyRow.IsVisible = _scannedOnce && _entries.Count == 0;
    }

    private void StartTimer()
    {
        if (_timer is not null)
        {
            return;
        }
        // 50 ms ticks at 9 degrees each give one full spinner turn per 40 ticks, or 2 seconds.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        _timer.Tick += (_, _) =>
        {
            _spinAngle = (_spinAngle + 9) % 360;
            _spinner.RenderTransform = new RotateTransform(_spinAngle);
            // |sin| repeats every 180 degrees, so the dots pulse twice per turn, once a second. At
            // 0 degrees the opacity is 0.5, at 90 it is 1.0, and at 180 it is 0.5 again.
            double opacity = 0.5 + 0.5 * Math.Abs(Math.Sin(_spinAngle * Math.PI / 180));
            foreach (var dot in _recordingDots)
            {
                dot.Opacity = opacity;
            }
        };
        _timer.Start();
    }

    private void StopTimer()
    {
        // StopTimer can run when no timer exists. The dots are still reset to full opacity so they
        // do not freeze mid-pulse.
        _timer?.Stop();
        _timer = null;
        foreach (var dot in _recordingDots)
        {
            dot.Opacity = 1;
        }
    }

    private void RebuildRows()
    {
        // The dot list is cleared first because BuildRow re-adds the dots of recording cameras;
        // old dots that are no longer displayed would otherwise keep being animated.
        _rowsPanel.Children.Clear();
        _recordingDots.Clear();
        foreach (var entry in _entries)
        {
            _rowsPanel.Children.Add(BuildRow(entry));
        }
        UpdateEmptyRow();
    }

    /// <summary>
    /// Builds one card per entry. The dot is grey when not connected, red when connected and
    /// recording, and green when only connected, and the status text follows the same three cases.
    /// </summary>
    private Border BuildRow(CameraEntry entry)
    {
        var dot = new Border
        {
            Width = 9,
            Height = 9,
            CornerRadius = new CornerRadius(5),
            VerticalAlignment = VerticalAlignment.Center,
            Background = entry.Connected
                ? (entry.Recording ? Palette.RedBrush : Palette.GreenBrush)
                : Palette.DisabledBrush,
        };
        // Only these dots join the timer's pulse list; green and grey dots stay still.
        if (entry.Connected && entry.Recording)
        {
            _recordingDots.Add(dot);
        }

        string status = entry.Connected
            ? (entry.Recording ? Strings.CameraStatusRecording : Strings.CameraStatusConnected)
            : Strings.CameraStatusSignInRequired;

        var info = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock
                {
                    Text = entry.Camera.Model,
                    FontSize = 13,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = Palette.TextBrush,
                },
                MakeTabular(Strings.CameraAddressAndStatus(entry.Camera.IpAddress, status),
                    new TextStyleToken(11.5, FontWeight.Normal, Palette.Text3Brush, 0, false)),
            },
        };

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Shows which side or sides this camera currently feeds, or nothing if it is not chosen.
        string? note = SelectedLabel(entry);
        if (note is not null)
        {
            var noteText = Make(note, new TextStyleToken(11.5, FontWeight.SemiBold, Palette.GreenBrush, 0, false));
            noteText.VerticalAlignment = VerticalAlignment.Center;
            actions.Children.Add(noteText);
        }
        // Connected rows get preview, recordings and "use" buttons, while unconnected rows get
        // only the sign-in button.
        if (entry.Connected)
        {
            var preview = new AcButton(string.Empty, () => ShowPreviewModal(entry),
                variant: "ghost", size: "sm", icon: Icons.Camera);
            ToolTip.SetTip(preview, Strings.CameraPreview);
            actions.Children.Add(preview);
            actions.Children.Add(new AcButton(Strings.CameraRecordings, () => ShowRecordingsModal(entry),
                variant: "green", size: "sm"));
            // Stitch mode offers a left and a right button in place of the single "use live
            // stream" button.
            if (_stitch)
            {
                actions.Children.Add(new AcButton(Strings.CameraUseAsLeft, () => UseLiveStreamAsync(entry, CameraSide.Left),
                    variant: "dark", size: "sm"));
                actions.Children.Add(new AcButton(Strings.CameraUseAsRight, () => UseLiveStreamAsync(entry, CameraSide.Right),
                    variant: "dark", size: "sm"));
            }
            else
            {
                actions.Children.Add(new AcButton(Strings.CameraUseLiveStream, () => UseLiveStreamAsync(entry),
                    variant: "dark", size: "sm"));
            }
        }
        else
        {
            actions.Children.Add(new AcButton(Strings.CameraSignIn, () => ShowSignInModal(entry),
                variant: "ghost", size: "sm"));
        }

        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 14,
            Children = { dot, info, actions },
        };
        Grid.SetColumn(dot, 0);
        Grid.SetColumn(info, 1);
        Grid.SetColumn(actions, 2);

        var card = new Border
        {
            Background = Palette.CarveBrush,
            CornerRadius = Metrics.RadiusRow,
            Padding = new Thickness(16, 12),
            BorderBrush = Palette.ClearBrush,
            BorderThickness = Metrics.Hairline,
            Child = row,
            Transitions = [Anim.Brush(Border.BorderBrushProperty,
                Motion.Micro)],
        };
        // The hover highlight goes through the card's BorderBrush transition, so the color change
        // animates over Motion.Micro.
        card.PointerEntered += (_, _) => card.BorderBrush = Palette.GreenDarkBrush;
        card.PointerExited += (_, _) => card.BorderBrush = Palette.ClearBrush;
        return card;
    }

    // --- Selection ------------------------------------------------------

    private string? SelectedLabel(CameraEntry entry)
    {
        // In stitch mode one camera can be both left and right, which gets its own combined label.
        // In single mode only _liveIp counts, and a recording import clears it.
        string ip = entry.Camera.IpAddress;
        if (_stitch)
        {
            if (ip == _leftIp && ip == _rightIp)
            {
                return Strings.CameraSelectedLeftRight;
            }
            if (ip == _leftIp)
            {
                return Strings.CameraSelectedLeft;
            }
            return ip == _rightIp ? Strings.CameraSelectedRight : null;
        }
        return ip == _liveIp ? Strings.CameraSelected : null;
    }

    private async Task UseLiveStreamAsync(CameraEntry entry, CameraSide? side = null)
    {
        // Only entries that signed in successfully have a client. Without one the call does
        // nothing.
        if (entry.Client is null)
        {
            return;
        }
        // A failed URL fetch leaves the previous selection untouched. The detailed error goes to
        // the log and the user sees a generic red toast.
        var (url, error) = await entry.Client.GetLiveStreamUrlAsync();
        if (!string.IsNullOrEmpty(error))
        {
            Logger.Log(error, logToErrorStream: true);
            _host.ShowToast(Strings.CameraLiveStreamFailed, Palette.Red);
            return;
        }
        // Assigning a side touches only that side's URL and IP; imported recordings and the import
        // note stay unchanged.
        if (side == CameraSide.Left)
        {
            LeftLiveUrl = url;
            _leftIp = entry.Camera.IpAddress;
            _host.ShowToast(Strings.CameraLiveSetLeft);
        }
        else if (side == CameraSide.Right)
        {
            RightLiveUrl = url;
            _rightIp = entry.Camera.IpAddress;
            _host.ShowToast(Strings.CameraLiveSetRight);
        }
        else
        {
            // In single mode a live stream replaces any imported recordings, so the selection
            // state is cleared and the import note hidden.
            LiveStreamUrl = url;
            _liveIp = entry.Camera.IpAddress;
            _selectionState.Clear();
            _importNote.IsVisible = false;
            _host.ShowToast(Strings.CameraLiveSetInput);
        }
        // Notifies the wizard first, then rebuilds the rows so the selection labels move to the
        // new camera.
        _selectionChanged();
        RebuildRows();
    }

    // --- Preview modal --------------------------------------------------

    private void ShowPreviewModal(CameraEntry entry)
    {
        // Opens a modal that polls still snapshots from the already-connected client, with buttons
        // to assign this camera straight from the preview.
        if (entry.Client is null)
        {
            return;
        }
        // The black frame keeps a minimum height, so the dialog does not collapse before the first
        // snapshot arrives.
        var image = new Image { Stretch = Stretch.Uniform, MaxHeight = 520 };
        var frame = new Border
        {
            Background = Brushes.Black,
            CornerRadius = Metrics.RadiusPreview,
            MinHeight = 220,
            Child = image,
        };
        var status = Make(Strings.CameraPreviewConnecting, new TextStyleToken(12.5, FontWeight.Normal, Palette.Text2Brush, 0, false));
        status.TextWrapping = TextWrapping.Wrap;
        // Hidden until a failure produces scrubbed error text worth showing.
        var detail = Make(string.Empty, new TextStyleToken(11.5, FontWeight.Normal, Palette.Text3Brush, 0, false));
        detail.TextWrapping = TextWrapping.Wrap;
        detail.IsVisible = false;

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        if (_stitch)
        {
            actions.Children.Add(new AcButton(Strings.CameraUseAsLeft, () => AssignFromPreview(entry, CameraSide.Left),
                variant: "green", size: "sm"));
            actions.Children.Add(new AcButton(Strings.CameraUseAsRight, () => AssignFromPreview(entry, CameraSide.Right),
                variant: "green", size: "sm"));
        }
        else
        {
            actions.Children.Add(new AcButton(Strings.CameraUseLiveStream, () => AssignFromPreview(entry, null),
                variant: "green", size: "sm"));
        }

        var body = new StackPanel
        {
            Spacing = 14,
            Children = { frame, status, detail, actions },
        };
        // Any earlier preview loop is cancelled before a new token is made, so at most one loop
        // polls at a time.
        _previewCts?.Cancel();
        var cts = new CancellationTokenSource();
        _previewCts = cts;
        // Whatever dismisses the modal also ends the loop - no live stream may
        // keep pulling frames for a gone viewer.
        body.DetachedFromVisualTree += (_, _) => cts.Cancel();
        // The modal opens before polling starts, so the "connecting" text shows while the first
        // snapshot is pending.
        _host.ShowModal(body, Strings.CameraPreviewTitle(entry.Camera.Model), PreviewModalWidth);
        // The loop gets only the token, not _previewCts. It can be stopped by StopDiscovery, by a
        // newer preview, or by the body leaving the tree.
        _ = PollPreviewAsync(entry.Client, image, status, detail, cts.Token);
    }

    /// <summary>
    /// Caps each single snapshot call. The wait between failed attempts is the retry delay below.
    /// </summary>
    private static readonly TimeSpan SnapshotTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan SnapshotRetryDelay = TimeSpan.FromSeconds(2);
    private static readonly StreamGeometry SpinnerArc = StreamGeometry.Parse("M12 3 a9 9 0 0 1 9 9")!;

    /// <summary>
    /// Closes the preview first, then fetches and assigns the stream in the background exactly like
    /// the row buttons do.
    /// </summary>
    private void AssignFromPreview(CameraEntry entry, CameraSide? side)
    {
        _host.CloseModal();
        _ = UseLiveStreamAsync(entry, side);
    }

    // The modal's Image holds one snapshot at a time, polled on the
    // already-open session.
    private static async Task PollPreviewAsync(ICameraClient client, Image target, TextBlock status,
        TextBlock detail, CancellationToken token)
    {
        Bitmap? shown = null;      // on screen now
        Bitmap? retired = null;    // replaced two frames ago - only now unreferenced
        try
        {
            while (!token.IsCancellationRequested)
            {
                string error;
                byte[]? bytes;
                Bitmap fresh;
                // The linked source is cancelled either when the modal's token fires or after
                // SnapshotTimeout, and it is disposed after each attempt.
                using (var call = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    call.CancelAfter(SnapshotTimeout);
                    (bytes, error) = await client.TakeLiveSnapshotAsync(call.Token);
                    // Only the modal's token ends the loop here; the call token may also have
                    // fired because of the timeout.
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }
                    // Null or empty bytes count as a failed snapshot. The error text is passed
                    // through LogRedactor.Scrub, the same redactor the sign-in hands passwords to,
                    // before it is logged or displayed.
                    if (bytes is null || bytes.Length == 0)
                    {
                        string scrubbed = LogRedactor.Scrub(error ?? string.Empty);
                        Logger.Log("Camera preview snapshot failed: " + scrubbed, logToErrorStream: true);
                        status.Text = Strings.CameraPreviewFailed;
                        status.Foreground = Palette.AmberBrush;
                        detail.Text = scrubbed;
                        // The detail line appears only when something is left after scrubbing.
                        detail.IsVisible = scrubbed.Length > 0;
                        // Waits before retrying, and the wait itself is cancellable, so closing
                        // the modal during a retry ends the loop.
                        await Task.Delay(SnapshotRetryDelay, token);
                        continue;
                    }

                    try
                    {
                        // Decoding runs on the thread pool so the UI thread is not blocked. The
                        // token can only stop the work from starting, not abort a running decode.
                        fresh = await Task.Run(() => bytes.ConvertByteArrayToBitmap(), token);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        Logger.Log("Camera preview decode failed: " + ex.Message, logToErrorStream: true);
                        await Task.Delay(SnapshotRetryDelay, token);
                        continue;
                    }
                }

                // The modal may have closed while decoding, so the new bitmap is disposed instead
                // of being shown.
                if (token.IsCancellationRequested)
                {
                    fresh.Dispose();
                    return;
                }
                // Frames rotate through two slots. When frame C goes on screen, A (retired) is
                // disposed, B becomes retired and C becomes shown, so every bitmap stays alive one
                // poll cycle after it was replaced.
                target.Source = fresh;
                retired?.Dispose();
                retired = shown;
                shown = fresh;
                // A successful frame hides both the status and the detail text.
                status.IsVisible = false;
                detail.IsVisible = false;
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Drop the reference before disposing the last two frames.
            target.Source = null;
            // Runs on every exit, including cancellation, so no bitmap outlives the loop.
            retired?.Dispose();
            shown?.Dispose();
        }
    }

    // --- Sign-in modal --------------------------------------------------

    private void ShowSignInModal(CameraEntry entry)
    {
        // The username is prefilled from the entry's hint first (set by auto-connect even when it
        // was skipped), then from the store, otherwise left empty. The password is never
        // prefilled.
        var saved = CameraCredentialStore.Find(entry.Camera.IpAddress);
        var user = new AcTextField(Strings.CameraUsername) { Text = entry.SavedUsername ?? saved?.Username ?? string.Empty };
        var pass = new AcTextField(Strings.CameraPassword, isPassword: true);
        // Remembering credentials is on by default.
        var remember = new AcToggle(true);

        var rememberRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Children =
            {
                remember,
                new TextBlock { Text = Strings.CameraRememberOnThisComputer, FontSize = 12.5, Foreground = Palette.Text2Brush, VerticalAlignment = VerticalAlignment.Center },
            },
        };
        var error = new TextBlock { FontSize = 12, Foreground = Palette.RedBrush, TextWrapping = TextWrapping.Wrap, IsVisible = false };

        AcButton? connect = null;
        // Declared before assignment so the click handler can disable and re-enable its own
        // button.
        connect = new AcButton(Strings.CameraConnect, async () =>
        {
            // Disabled during the attempt so a second click cannot start a parallel connect; the
            // finally block re-enables it on every path.
            connect!.IsEnabled = false;
            error.IsVisible = false;
            try
            {
                // The password is handed to LogRedactor before connecting, the same redactor whose
                // Scrub is applied to preview errors before they are logged.
                LogRedactor.Register(pass.Text);
                string? connectError = await TryConnectAsync(entry, user.Text, pass.Text);
                if (connectError is not null)
                {
                    // The client's error text is shown as-is and the modal stays open for another
                    // try.
                    error.Text = connectError;
                    error.IsVisible = true;
                    return;
                }
                // Unchecking "remember" deletes any credential stored for this address, so signing
                // in without it also forgets an earlier save.
                if (remember.IsChecked)
                {
                    CameraCredentialStore.Save(entry.Camera.IpAddress, entry.Camera.Manufacturer, entry.Camera.Model, user.Text, pass.Text);
                }
                else
                {
                    CameraCredentialStore.Delete(entry.Camera.IpAddress);
                }
                entry.SavedUsername = null; // a fresh save supersedes the prefill hint
                _host.CloseModal();
                _host.ShowToast(Strings.CameraConnectedTo(entry.Camera.Model));
                RebuildRows();
            }
            finally
            {
                connect!.IsEnabled = true;
            }
        }, variant: "green");

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Children = { connect },
        };
        // "Forget" is offered only if the store held credentials for this address when the modal
        // opened.
        if (saved is not null)
        {
            actions.Children.Add(new AcButton(Strings.CameraForgetThisCamera, () =>
            {
                // Forgetting removes the stored credentials but does not disconnect; a connected
                // entry keeps its client until the panel is rebuilt.
                CameraCredentialStore.Delete(entry.Camera.IpAddress);
                entry.SavedUsername = null;
                _host.CloseModal();
                _host.ShowToast(Strings.CameraForgotten);
            }, variant: "ghost"));
        }

        var body = new StackPanel
        {
            Spacing = 14,
            Width = 360,
            Children =
            {
                new TextBlock
                {
                    Text = Strings.CameraCredentialsNote,
                    FontSize = 12,
                    Foreground = Palette.Text3Brush,
                    TextWrapping = TextWrapping.Wrap,
                },
                user,
                pass,
                rememberRow,
                error,
                actions,
            },
        };
        _host.ShowModal(body, Strings.CameraSignInTitle(entry.Camera.Model));
    }

    // --- Recordings modal -----------------------------------------------

    private void ShowRecordingsModal(CameraEntry entry)
    {
        // The dialog works only on a connected entry and keeps its client for all of its buttons.
        if (entry.Client is null)
        {
            return;
        }
        var client = entry.Client;
        // results holds the last search; checkedFiles holds the ticked subset, with membership
        // following VideoFile's own equality.
        var results = new List<VideoFile>();
        var checkedFiles = new HashSet<VideoFile>();
        // Defaults cover the whole current day. The invariant culture keeps the text in the exact
        // shape that DateTimeFormat parses.
        var from = new AcTextField(Strings.CameraFrom) { Text = DateTime.Now.ToString("yyyy-MM-dd 00:00", CultureInfo.InvariantCulture) };
        var to = new AcTextField(Strings.CameraTo) { Text = DateTime.Now.ToString("yyyy-MM-dd 23:59", CultureInfo.InvariantCulture) };
        var error = new TextBlock { FontSize = 12, Foreground = Palette.RedBrush, TextWrapping = TextWrapping.Wrap, IsVisible = false };
        var resultsPanel = new StackPanel { Spacing = 6 };
        var scroll = new ScrollViewer { Content = resultsPanel, MaxHeight = 240, Margin = new Thickness(0, 4, 0, 0) };

        var countLabel = new TextBlock { Text = Strings.CameraSelectedCount(0), FontSize = 12, Foreground = Palette.Text2Brush, VerticalAlignment = VerticalAlignment.Center };
        AcButton? search = null;
        AcButton? sdToggle = null;
        AcButton? download = null;
        AcButton? import = null;
        var progressBar = new AcProgressBar(180) { VerticalAlignment = VerticalAlignment.Center };
        var progressText = new TextBlock { FontSize = 12, Foreground = Palette.Text2Brush, VerticalAlignment = VerticalAlignment.Center };
        // Non-null only while a download runs. The cancel button and the modal's detach handler
        // both cancel through it.
        CancellationTokenSource? downloadCts = null;
        var cancelDownload = new AcButton(Strings.CameraDownloadCancel, () => downloadCts?.Cancel(), variant: "dark", size: "sm");
        var progressRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            IsVisible = false,
            Children = { progressBar, progressText, cancelDownload },
        };

        void UpdateCountLabel() => countLabel.Text = Strings.CameraSelectedCount(checkedFiles.Count);

        // The whole list is redrawn on every toggle. The click handler calls this method again,
        // replacing the element that was just clicked.
        void RebuildResults()
        {
            resultsPanel.Children.Clear();
            foreach (var file in results)
            {
                var indicator = new Border
                {
                    Width = 16, Height = 16, CornerRadius = new CornerRadius(5), VerticalAlignment = VerticalAlignment.Center,
                    Background = checkedFiles.Contains(file) ? Palette.GreenButtonBrush : Palette.InputUncheckedBrush,
                    Child = checkedFiles.Contains(file)
                        ? new IconControl(Icons.Check, 10, 3) { Foreground = Palette.TextBrush, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
                        : null,
                };
                var label = MakeTabular(
                    Strings.CameraFileLabel(file.Name, file.StartTime, file.EndTime),
                    new TextStyleToken(12, FontWeight.Normal, Palette.TextInputBrush, 0, false));
                label.VerticalAlignment = VerticalAlignment.Center;
                label.TextTrimming = TextTrimming.CharacterEllipsis;
                var toggle = new Border
                {
                    Background = Palette.CarveBrush,
                    CornerRadius = Metrics.RadiusSmall,
                    Padding = new Thickness(10, 8),
                    Cursor = new Cursor(StandardCursorType.Hand),
                    Child = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 10,
                        Children = { indicator, label },
                    },
                };
                toggle.PointerPressed += (_, e) =>
                {
                    // Remove returns false when the file was not ticked, and the file is then
                    // added, so one click toggles it either way.
                    if (!checkedFiles.Remove(file))
                    {
                        checkedFiles.Add(file);
                    }
                    UpdateCountLabel();
                    RebuildResults();
                    e.Handled = true;
                };
                resultsPanel.Children.Add(toggle);
            }
        }

        search = new AcButton(Strings.CameraSearchVideos, async () =>
        {
            error.IsVisible = false;
            // Both fields must match DateTimeFormat exactly after trimming. Otherwise the hint
            // shows the expected format and no search is made.
            if (!DateTime.TryParseExact(from.Text.Trim(), DateTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var start) ||
                !DateTime.TryParseExact(to.Text.Trim(), DateTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var end))
            {
                error.Text = Strings.CameraEnterTimesAs(DateTimeFormat);
                error.IsVisible = true;
                return;
            }
            // The button is disabled only after validation, so a parse error never leaves it
            // disabled.
            search!.IsEnabled = false;
            try
            {
                var (files, searchError) = await client.SearchAsync(start, end);
                if (!string.IsNullOrEmpty(searchError))
                {
                    error.Text = searchError;
                    error.IsVisible = true;
                    return;
                }
                // A new search replaces the results and clears all ticks, so a download or import
                // never includes files from an earlier search.
                results.Clear();
                results.AddRange(files);
                checkedFiles.Clear();
                UpdateCountLabel();
                RebuildResults();
                // An empty result is reported in the error line, but the cleared list and zero
                // count still apply.
                if (results.Count == 0)
                {
                    error.Text = Strings.CameraNoRecordings;
                    error.IsVisible = true;
                }
            }
            finally
            {
                search.IsEnabled = true;
            }
        }, variant: "green", size: "sm");

        // The label reflects the entry's cached recording flag at the moment the dialog opens.
        sdToggle = new AcButton(entry.Recording ? Strings.CameraStopRecording : Strings.CameraStartRecording, async () =>
        {
            sdToggle!.IsEnabled = false;
            try
            {
                // Requests the opposite of the cached flag, and flips the flag only when the
                // camera reports no error.
                var setError = await client.SetRecordingEnabledAsync(!entry.Recording);
                if (!string.IsNullOrEmpty(setError))
                {
                    _host.ShowToast(setError, Palette.Red);
                    return;
                }
                entry.Recording = !entry.Recording;
                sdToggle.Text = entry.Recording ? Strings.CameraStopRecording : Strings.CameraStartRecording;
                RebuildRows(); // recording dot on the source behind the modal
            }
            finally
            {
                sdToggle.IsEnabled = true;
            }
        }, variant: "red", size: "sm", icon: Icons.Record);

        download = new AcButton(Strings.CameraDownloadSelected, async () =>
        {
            // Downloading requires at least one ticked file.
            if (checkedFiles.Count == 0)
            {
                _host.ShowToast(Strings.CameraSelectRecordingsFirst, Palette.Red);
                return;
            }
            // An empty path from the folder dialog is treated as "cancelled" and nothing starts.
            string folder = await GlobalVariableHolder.DialogService.ShowFolderBrowserDialog(Strings.CameraDownloadFolder);
            if (string.IsNullOrEmpty(folder))
            {
                return;
            }
            download!.IsEnabled = false;
            progressRow.IsVisible = true;
            progressBar.IsIndeterminate = false;
            progressBar.Value = 0;
            progressText.Text = Strings.CameraDownloading;
            // Published to downloadCts so the cancel button and closing the modal can stop this
            // download.
            var cts = new CancellationTokenSource();
            downloadCts = cts;
            try
            {
                // Progress<T> raises its callback on the context where it was created, here the UI
                // thread, so the controls can be updated directly.
                var progress = new Progress<ProgressInfo>(info =>
                {
                    // The byte percentage is used when it is above zero, otherwise the file
                    // percentage, and either is scaled to a fraction. For example, 45 % of bytes
                    // gives 0.45, and 0 % of bytes with 50 % of files gives 0.5.
                    progressBar.Value = info.PercentageBytes > 0 ? info.PercentageBytes / 100 : info.PercentageFiles / 100;
                    // The count includes failed files as done, so the text reaches the total even
                    // when some files fail.
                    progressText.Text = Strings.CameraDownloadingProgress(info.FilesCompleted + info.FilesFailed, info.TotalFiles);
                });
                // The ticked set is copied into an array for the call.
                string downloadError = await client.DownloadAsync([.. checkedFiles], folder, progress, cts.Token);
                if (!string.IsNullOrEmpty(downloadError))
                {
                    _host.ShowToast(downloadError, Palette.Red);
                    return;
                }
                // The toast counts the files that were ticked, as reported by the set.
                _host.ShowToast(Strings.CameraDownloaded(checkedFiles.Count));
            }
            catch (OperationCanceledException)
            {
                // Cancelling is reported as a plain toast, not as an error.
                _host.ShowToast(Strings.CameraDownloadCancelled);
            }
            finally
            {
                // The field is nulled before disposing, so a later click on the cancel button
                // finds null instead of a disposed source.
                downloadCts = null;
                cts.Dispose();
                download.IsEnabled = true;
                progressRow.IsVisible = false;
            }
        }, variant: "dark", size: "sm");

        import = new AcButton(Strings.CameraImportAsSource, async () =>
        {
            // Importing requires at least one ticked file.
            if (checkedFiles.Count == 0)
            {
                _host.ShowToast(Strings.CameraSelectRecordingsFirst, Palette.Red);
                return;
            }
            import!.IsEnabled = false;
            try
            {
                var urls = new List<string>();
                // A snapshot is iterated because the awaits inside let the user toggle ticks
                // meanwhile, and changing a HashSet while enumerating it would throw.
                foreach (var file in checkedFiles.ToList())
                {
                    var (videoUrl, urlError) = await client.GetVideoUrlAsync(file);
                    // Files whose URL cannot be fetched are logged and skipped, so a partial
                    // import keeps the ones that worked.
                    if (string.IsNullOrEmpty(urlError)) urls.Add(videoUrl);
                    else Logger.Log(urlError, logToErrorStream: true);
                }
                // The import fails only when no URL at all was obtained.
                if (urls.Count == 0)
                {
                    _host.ShowToast(Strings.CameraImportFailed, Palette.Red);
                    return;
                }
                // Imported recordings become the single-mode source and replace any live stream;
                // clearing _liveIp removes that row's "selected" label.
                _selectionState.SetSources(urls);
                LiveStreamUrl = string.Empty;
                _liveIp = null;
                _importNote.Text = Strings.CameraImportedNote(urls.Count);
                _importNote.IsVisible = true;
                // The modal is closed before the wizard is notified and the rows are rebuilt.
                _host.CloseModal();
                _host.ShowToast(Strings.CameraImportedToast(urls.Count));
                _selectionChanged();
                RebuildRows();
            }
            finally
            {
                import.IsEnabled = true;
            }
        }, variant: "green", size: "sm") { IsVisible = !_stitch }; // stitch needs one source per side — import stays hidden

        // Two equal columns for the from and to fields.
        var timeRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            ColumnSpacing = 10,
            Children = { from, to },
        };
        Grid.SetColumn(from, 0);
        Grid.SetColumn(to, 1);

        var actionRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Children = { search, sdToggle },
        };
        var bottomRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Margin = new Thickness(0, 6, 0, 0),
            Children = { countLabel, download, import },
        };

        var body = new StackPanel
        {
            Spacing = 12,
            Children =
            {
                new TextBlock
                {
                    Text = Strings.CameraRecordingsNote,
                    FontSize = 12,
                    Foreground = Palette.Text3Brush,
                    TextWrapping = TextWrapping.Wrap,
                },
                timeRow,
                actionRow,
                error,
                scroll,
                progressRow,
                bottomRow,
            },
        };
        // Closing the recordings dialog in any way cancels a download still in progress.
        body.DetachedFromVisualTree += (_, _) => downloadCts?.Cancel();
        _host.ShowModal(body, Strings.CameraRecordingsTitle(entry.Camera.Model));
    }

    /// <summary>
    /// Mutable per-camera state shared by the row builder, the three dialogs and the background
    /// connect and discovery tasks.
    /// </summary>
    private sealed class CameraEntry
    {
        public required DiscoveredCamera Camera { get; init; }
        /// <summary>
        /// Client and Connected are set together only on a successful connect, and nothing in this
        /// panel clears them afterwards.
        /// </summary>
        public ICameraClient? Client { get; set; }
        public bool Connected { get; set; }
        /// <summary>
        /// Cached SD recording state. It is read at connect time, flipped by the recordings
        /// dialog's toggle, and drives the row's dot and status.
        /// </summary>
        public bool Recording { get; set; }
        /// <summary>
        /// Ensures each camera gets only one auto-connect attempt.
        /// </summary>
        public bool AutoConnectAttempted { get; set; }
        /// <summary>
        /// Username found in the store, used only to prefill the sign-in dialog. It is cleared
        /// after a successful sign-in or a forget.
        /// </summary>
        public string? SavedUsername { get; set; }
    }
}
