using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Core.Runtime;
using Core.Runtime.Builders;
using Core.Utils;
using Core.Utils.Interop;
using Core.Utils.Logging;
using Core.Utils.Media;
using GUI.Common;
using GUI.Controls;
using GUI.Localization;
using GUI.Theme;
using Nornevia;
using SkiaSharp;

namespace GUI.Windows.Wizard.Steps;

/// <summary>
/// Final wizard step: where the output goes (file or live stream), the encoding
/// options (resolution, bitrate, encoder, logo, audio), the run summary, and Start.
/// </summary>
public sealed class OutputStep : WizardStep
{
    // ---- option tables --------------------------------------------------
    // Label, width, height of the 16:9 output presets.
    private static readonly (Func<string> Label, int Width, int Height)[] Resolutions =
    {
        (() => Strings.OutputResolutionHd, 1280, 720),
        (() => Strings.OutputResolutionFullHd, 1920, 1080),
        (() => Strings.OutputResolutionQhd, 2560, 1440),
        (() => Strings.OutputResolution4K, 3840, 2160),
    };

    // Wizard steps the summary's Edit buttons route to (0-indexed pipeline order).
    private const int SourceStepNumber = 2;
    private const int FieldMarkingStepNumber = 3;

    // Workload accounting for the BEST-EFFORT RAM estimate on the summary: NV12
    // frame buffers for the source feeds and the output, plus fixed overhead.
    private const long RamFixedBytes = 1_600_000_000L;       // graph registrations, context pools, reused maps, overhead
    /// <summary>
    /// Each count is in whole input frames per feed, added on top of the builder's frame buffer.
    /// </summary>
    private const int RamInputOverheadFrames = 48;           // 16 reservoir + 7 work-ahead + 24 batch slots + ~1s of decoded-ahead headroom
    private const int RamEncoderFrames = 40;                 // 25 enc->mux FIFO + 10 mux->enc FIFO + in-flight slack
    private const int RamOutputFrames = 56;                  // output resampler's reusable scratch batches
    private const double RamFallbackFps = 30d;
    /// <summary>
    /// 4L &lt;&lt; 30 is 4,294,967,296 bytes (4 GiB).
    /// </summary>
    private const long RamHeadroomBytes = 4L << 30;          // leftover total RAM narrower than this warns
    /// <summary>
    /// 10L &lt;&lt; 30 is 10,737,418,240 bytes (10 GiB).
    /// </summary>
    private const long DiskHeadroomBytes = 10L << 30;        // leftover disk after the run narrower than this warns

    private readonly IWizardHost _host;

    private readonly AcSegmented _destination;
    private readonly Panel _filePanel;
    private readonly Panel _livePanel;
    private readonly AcFileRow _fileRow;
    private readonly AcTextField _urlField;
    private readonly AcTextField _keyField;
    private readonly AcSelect _resolution;
    private readonly AcBitrateRow _bitrate;
    private readonly TextBlock _bitrateHint;
    private readonly AcSelect _encoder;
    private readonly AcProgressBar _encoderBusy;
    private readonly AcFileRow _logoRow;
    private readonly AcToggle _mute;
    private readonly StackPanel _summary;
    private AcButton _submit;
    private readonly List<string> _encoderLabels = new() { Strings.OutputEncoderAuto };

    /// <summary>Encoder detection shells out to ffmpeg (several seconds), so it runs once...</summary>
    private bool _encodersLoaded;
    /// <summary>...and only overrides the persisted dropdown choice when the user actually touched it.</summary>
    private bool _encoderTouched;
    private bool _seeded;

    /// <summary>Source frame size for the summary RAM estimate; resolved once per source (snapshot or stitch maps).</summary>
    private (int Width, int Height)? _inputSize;
    private long _mapBytes;
    /// <summary>Invalidates an in-flight size resolve when inputs change again before it lands.</summary>
    private int _ramGeneration;

    public OutputStep(IWizardHost host)
    {
        _host = host;

        _fileRow = new AcFileRow(Icons.Save, Strings.OutputChooseTarget, BrowseOutput, Strings.OutputSaveAs);

        _urlField = MakeUrlField();
        _keyField = MakeKeyField();
        _filePanel = new Panel { Children = { _fileRow } };
        _livePanel = new Panel { IsVisible = false, Children = { BuildLivePanel() } };

        _destination = new AcSegmented(
            new[]
            {
                new AcSegmentItem(Strings.OutputSaveToFile, Icons.Save),
                new AcSegmentItem(Strings.OutputLiveStream, Icons.Broadcast),
            },
            0, OnDestinationChanged, Strings.OutputDestination);

        var resolutionLabels = new List<string>();
        resolutionLabels.AddRange(Resolutions.Select(entry => entry.Label()));
        _resolution = new AcSelect(resolutionLabels, 1, _ => OnResolutionChanged(), Strings.OutputResolution);

        _bitrate = new AcBitrateRow(OnBitrateChanged);
        _bitrateHint = new TextBlock
        {
            FontSize = 11.5,
            Foreground = Palette.Text3Brush,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 7, 0, 0),
        };

        _encoder = new AcSelect(_encoderLabels, 0, _ => OnEncoderChanged(), Strings.OutputEncoder);
        _encoderBusy = new AcProgressBar(width: 120) { IsIndeterminate = true, IsVisible = false, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };

        _logoRow = new AcFileRow(Icons.Image, Strings.OutputLogoPlaceholder, BrowseLogo, dropped: DropLogo);
        _mute = new AcToggle(false, _ => BuildSummary());

        _summary = new StackPanel();

        Content = BuildLayout();
        SyncBitrateHint();
    }

    public override string Title => Strings.OutputTitle;

    // Complete once an output destination is set.
    public override bool? IsComplete => !string.IsNullOrWhiteSpace(GlobalVariableHolder.Options.OutputPath);

    // ---- lifecycle -------------------------------------------------------

    public override void OnEntered()
    {
        SeedFromOptions();
        BuildSummary();
        SyncSubmitButton();
        // The flag is set before the async load starts, so entering the step again while detection
        // runs does not start a second detection. LoadEncodersAsync clears it again on failure.
        if (!_encodersLoaded)
        {
            _encodersLoaded = true;
            _ = LoadEncodersAsync();
        }

        // Discarded task: the resolve finishes on its own and rebuilds the summary only if its
        // result is still current.
        _ = RefreshRamInputsAsync();
    }

    public override void OnInputSourceChanged()
    {
        // Clearing the cached size hides the RAM row until the next step entry resolves the new
        // source's size.
        _inputSize = null;
        _mapBytes = 0;
    }

    public override void OnOptionsReplaced()
    {
        // Dropping _seeded makes the next entry re-read every control from the replaced options.
        // Dropping _encoderTouched lets the persisted codec select the dropdown again.
        _seeded = false;
        _encoderTouched = false;
        _urlField.Text = string.Empty;
        _keyField.Text = string.Empty;
        _fileRow.Path = null;
        // SetDestination, not a bare SelectedIndex write, so the panels and the summary follow the
        // reset.
        SetDestination(0);
        SyncEncoderSelection();
    }

    // ---- build -----------------------------------------------------------

    /// <summary>Selects the Save-to-file / Live-stream tab and syncs the panels and summary.</summary>
    private void SetDestination(int index)
    {
        _destination.SelectedIndex = index;
        OnDestinationChanged(index);
    }

    private Control BuildLayout()
    {
        var header = new StackPanel
        {
            Children =
            {
                AcText.Make(Strings.OutputHeading, Typography.SectionHeading),
                new TextBlock { FontSize = 13, Foreground = Palette.Text2Brush, TextWrapping = TextWrapping.Wrap, MaxWidth = 680, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0), Text = Strings.OutputSubtitle },
            },
        };

        var form = new StackPanel { Spacing = 16, Margin = new Thickness(0, 20, 22, 0), Children = { BuildDestinationCard(), BuildEncodingCard() } };
        var actions = new StackPanel
        {
            Width = 380,
            Margin = new Thickness(0, 20, 0, 0),
            Children = { BuildSummaryCard(), BuildActions() },
        };

        var columns = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("*,Auto") };
        Grid.SetColumn(form, 0);
        Grid.SetColumn(actions, 1);
        columns.Children.Add(form);
        columns.Children.Add(actions);

        return new StackPanel { Children = { header, columns } };
    }

    private Control BuildDestinationCard() => new Border
    {
        Background = Palette.SurfaceBrush,
        CornerRadius = Metrics.RadiusCard,
        Padding = new Thickness(16),
        Child = new StackPanel
        {
            Children =
            {
                _destination,
                new Panel { Margin = new Thickness(0, 14, 0, 0), Children = { _filePanel, _livePanel } },
            },
        },
    };

    private Control BuildLivePanel()
    {
        return new StackPanel
        {
            Spacing = 12,
            Children =
            {
                _urlField,
                _keyField,
                new TextBlock
                {
                    FontSize = 11.5,
                    Foreground = Palette.Text3Brush,
                    TextWrapping = TextWrapping.Wrap,
                    Text = Strings.OutputStreamKeyHint,
                },
            },
        };
    }

    /// <summary>2x2 grid holding resolution + bitrate + encoder + logo, then the mute toggle.</summary>
    private Control BuildEncodingCard()
    {
        var grid = new Grid
        {
            ColumnDefinitions = ColumnDefinitions.Parse("*,*"),
            RowDefinitions = RowDefinitions.Parse("Auto,Auto"),
            ColumnSpacing = 16,
            RowSpacing = 18,
        };
        var bitrateColumn = new StackPanel
        {
            Children =
            {
                AcText.Make(Strings.OutputBitrate, Typography.FieldLabel),
                new Panel { Margin = new Thickness(0, 7, 0, 0), Children = { _bitrate } },
                _bitrateHint,
            },
        };
        var encoderColumn = new StackPanel { Children = { _encoder, _encoderBusy } };
        var logoColumn = new StackPanel
        {
            Children =
            {
                AcText.Make(Strings.OutputLogo, Typography.FieldLabel),
                new Panel { Margin = new Thickness(0, 7, 0, 0), Children = { _logoRow } },
            },
        };
        Grid.SetColumn(_resolution, 0);
        Grid.SetRow(_resolution, 0);
        Grid.SetColumn(bitrateColumn, 1);
        Grid.SetRow(bitrateColumn, 0);
        Grid.SetColumn(encoderColumn, 0);
        Grid.SetRow(encoderColumn, 1);
        Grid.SetColumn(logoColumn, 1);
        Grid.SetRow(logoColumn, 1);
        grid.Children.Add(_resolution);
        grid.Children.Add(bitrateColumn);
        grid.Children.Add(encoderColumn);
        grid.Children.Add(logoColumn);

        var toggleRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Margin = new Thickness(0, 20, 0, 0),
            Children =
            {
                _mute,
                new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        AcText.Make(Strings.OutputMuteAudio, new TextStyleToken(12.5, FontWeight.SemiBold, Palette.TextBrush)),
                        new TextBlock { FontSize = 11.5, Foreground = Palette.Text3Brush, Text = Strings.OutputMuteAudioBody },
                    },
                },
            },
        };

        return new Border
        {
            Background = Palette.SurfaceBrush,
            CornerRadius = Metrics.RadiusCard,
            Padding = new Thickness(16),
            Child = new StackPanel { Children = { grid, toggleRow } },
        };
    }

    private Control BuildSummaryCard() => new Border
    {
        Background = Palette.SurfaceBrush,
        CornerRadius = Metrics.RadiusCard,
        Padding = new Thickness(16),
        Child = new StackPanel
        {
            Children =
            {
                AcLabels.Section(Strings.OutputSummary),
                _summary,
            },
        },
    };

    private Control BuildActions()
    {
        _submit = new AcButton(Strings.OutputStart, Submit, variant: "green", size: "xl", icon: Icons.Play)
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 16, 0, 0),
        };
        var savePreset = new AcButton(Strings.OutputSavePreset, SavePreset, variant: "ghost", size: null)
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 10, 0, 0),
        };
        return new StackPanel { Children = { _submit, savePreset } };
    }

    // ---- summary ---------------------------------------------------------

    private void BuildSummary()
    {
        var options = GlobalVariableHolder.Options;
        var sportName = Strings.SportName(options.Sport);
        var modeName = options.Mode == ProcessingMode.Stitch ? Strings.OutputRigStitch : Strings.OutputRigSingle;
        var source = DescribeSource(options);
        var fieldMarking = Strings.OutputFieldMarked(options.FieldPolygonPoints?.Count ?? 0);
        var framing = DescribeFraming(options);

        _summary.Children.Clear();
        _summary.Children.Add(MakeSummaryRow(Strings.OutputSummaryRigSport, Strings.OutputRigAndSport(modeName, sportName), 1));
        _summary.Children.Add(MakeSummaryRow(Strings.OutputSummarySource, source, 2));
        _summary.Children.Add(MakeSummaryRow(Strings.OutputSummaryField, fieldMarking, 3));
        _summary.Children.Add(MakeSummaryRow(Strings.OutputSummaryFraming, framing, 4));
        _summary.Children.Add(MakeSummaryRow(Strings.OutputSummaryOutput, DescribeOutputSettings()));
        _summary.Children.Add(MakeSizeRow(options));
        // The RAM row appears once the source frame size is known.
        if (MakeRamRow(options) is { } ramRow)
        {
            _summary.Children.Add(ramRow);
        }
    }

    /// <summary>
    /// Output size projection from the average bitrate x the run's duration when
    /// known, else a per-hour rate. The value turns amber when a file save would
    /// leave less than the disk headroom free on the output's volume.
    /// </summary>
    private Control MakeSizeRow(PipelineOptions options)
    {
        var freeBytes = OutputFreeBytes();
        string valueText;
        bool warn = false;

        if (OutputEstimateBytes(options) is { } estimatedBytes)
        {
            // The row turns amber when the free space left after the projected file drops below 10
            // GiB. There is no warning when the free space cannot be read.
            warn = freeBytes is { } free && free - estimatedBytes < DiskHeadroomBytes;
            valueText = freeBytes is { } available
                ? Strings.OutputSummarySizeWithFree(ByteSize.Format(estimatedBytes), ByteSize.Format(available))
                : Strings.OutputSummarySizeValue(ByteSize.Format(estimatedBytes));
        }
        else
        {
            // With no known runtime, the row shows an hourly rate instead. The rate is still valid
            // for Live output, where no total size applies.
            var perHour = ByteSize.Format((long)(OutputBytesPerSecond() * 3600d));
            valueText = freeBytes is { } available
                ? Strings.OutputSummarySizeRateWithFree(perHour, ByteSize.Format(available))
                : Strings.OutputSummarySizeRate(perHour);
        }

        return MakeSummaryRow(Strings.OutputSummarySize, valueText, valueBrush: warn ? Palette.AmberBrush : null);
    }

    /// <summary>Video bitrate (+2% mux overhead) + AAC 96 kbps/channel when audio is audible.</summary>
    private double OutputBytesPerSecond()
        => (_bitrate.Megabits * 1e6 * 1.02 + (_mute.IsChecked ? 0 : 2 * 48000 * 2)) / 8d;

    /// <summary>Free bytes on a file save's target volume; null for Live output or an unset path.</summary>
    private long? OutputFreeBytes()
        => _destination.SelectedIndex == 0 && !string.IsNullOrWhiteSpace(_fileRow.Path)
            ? ByteSize.TryGetAvailableBytes(_fileRow.Path)
            : null;

    /// <summary>Projected output size for a file save, or null where no estimate applies (Live output, unknown runtime).</summary>
    private long? OutputEstimateBytes(PipelineOptions options)
        => _destination.SelectedIndex == 0 && EstimateDurationSeconds(options) is { } seconds
            ? (long)(OutputBytesPerSecond() * seconds)
            : null;

    /// <summary>
    /// Best-effort, pre-run worst-case RAM estimate: the workload's NV12 frame
    /// buffers (FrameBufferWorkAheadCapacity frames each; Combine holds two feeds)
    /// plus the reused output batches plus map overhead and a fixed constant for
    /// the graph, contexts, and codec work space.
    /// </summary>
    private Control? MakeRamRow(PipelineOptions options)
    {
        if (RamEstimateBytes(options) is not { } estimatedBytes)
        {
            return null;
        }

        var totalBytes = ByteSize.TryGetTotalPhysicalBytes();
        var valueText = totalBytes is { } total
            ? Strings.OutputSummaryRamWithTotal(ByteSize.Format(estimatedBytes), ByteSize.Format(total))
            : Strings.OutputSummaryRamValue(ByteSize.Format(estimatedBytes));
        // The row turns amber when what is left of total RAM after the estimate drops below 4 GiB
        // (4,294,967,296 bytes). An estimate above the total gives a negative remainder, which
        // also warns.
        bool warn = totalBytes is { } physical && physical - estimatedBytes < RamHeadroomBytes;
        return MakeSummaryRow(Strings.OutputSummaryRam, valueText, valueBrush: warn ? Palette.AmberBrush : null);
    }

    /// <summary>Worst-case working-set estimate, or null until the source size is known.</summary>
    private long? RamEstimateBytes(PipelineOptions options)
    {
        if (_inputSize is not { } input)
        {
            return null;
        }

        // The clamp keeps an unset (-1) or out-of-range dropdown index from indexing past the
        // preset table. The same clamp guards every Resolutions lookup in this class.
        var output = Resolutions[Math.Clamp(_resolution.SelectedIndex, 0, Resolutions.Length - 1)];
        return EstimateRamBytes(options, input, (output.Width, output.Height), _mapBytes);
    }

    private static long EstimateRamBytes(PipelineOptions options, (int Width, int Height) input, (int Width, int Height) output, long mapBytes)
    {
        var sourceFps = GlobalVariableHolder.SourceFps ?? RamFallbackFps;
        // Buffered frames per feed are the builder's resolved frame-buffer size plus the
        // work-ahead capacity. The fallback of 30 fps is used only when the source rate is
        // unknown.
        var inputFrames = PipelineBuilderCommon.ResolveFrameBufferFrames(options, sourceFps)
            + options.FrameBufferWorkAheadCapacity;
        // Combine reads two feeds, so the input-side buffers count twice. The output buffers and
        // the map bytes count once.
        var feedCount = options.Mode == ProcessingMode.Stitch ? 2 : 1;
        var inputFrameBytes = FrameBytes(input);
        // Example for one 1080p feed to 1080p output, where inputFrames is 100: 1.6e9 + 148 x
        // 3,110,400 + 56 x 3,110,400, about 2.23e9 bytes before map bytes.
        return RamFixedBytes
            + feedCount * (inputFrames + RamInputOverheadFrames) * inputFrameBytes
            + RamOutputFrames * FrameBytes(output)
            + mapBytes;
    }

    /// <summary>NV12 = 1.5 bytes/pixel (Y plane + half-size interleaved UV).</summary>
    private static long FrameBytes((int Width, int Height) size) => (long)size.Width * size.Height * 3 / 2;

    /// <summary>
    /// Resolves the input frame size (and stitch-map bytes) the estimate needs, off
    /// the UI thread: the known source size, else the preview snapshot's header read
    /// through SkiaSharp's codec, and the stitch maps' wh.npy entry. Runs on every
    /// step entry; the summary rebuilds only when the values change.
    /// </summary>
    private async Task RefreshRamInputsAsync()
    {
        // Each call takes a new generation number. A slower resolve that lands after a newer call
        // has started sees a different _ramGeneration and drops its result, so stale sizes never
        // overwrite fresh ones.
        var generation = ++_ramGeneration;
        var options = GlobalVariableHolder.Options;
        var stitch = options.Mode == ProcessingMode.Stitch;
        var snapshot = options.VideoSnapshotPath ?? string.Empty;
        var maps = options.StitchMapsPath ?? string.Empty;
        var size = GlobalVariableHolder.SourceWidth is { } width && GlobalVariableHolder.SourceHeight is { } height
            ? ((int Width, int Height)?)(width, height)
            : null;
        long mapBytes = 0;

        // Disk reads happen only when they can add something: a single source with no known size
        // but a snapshot on disk, or a stitch run with a maps file. Otherwise the size comes
        // straight from the holder and the map bytes stay 0.
        if ((size is null && !stitch && File.Exists(snapshot)) || (stitch && File.Exists(maps)))
        {
            (size, mapBytes) = await Task.Run(() => (
                size ?? ReadImageSize(snapshot),
                stitch ? ReadStitchMapBytes(maps) : 0L)).ConfigureAwait(true);
            // This check runs only after the await. Inputs can change while the background read is
            // running, and it has to catch that.
            if (generation != _ramGeneration)
            {
                return;
            }
        }
        // If nothing changed, the summary is left alone. Every step entry calls this method, and
        // rebuilding each time would recreate all the summary rows for no reason.
        if (_inputSize == size && _mapBytes == mapBytes)
        {
            return;
        }
        _inputSize = size;
        _mapBytes = mapBytes;
        BuildSummary();
    }

    /// <summary>Dimensions from the preview snapshot's header; null on an unreadable image (a diagnostic is logged).</summary>
    private static (int Width, int Height)? ReadImageSize(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            using var codec = SKCodec.Create(stream);
            // SKCodec.Create returns null for data it cannot decode. That path returns no size
            // without throwing.
            return codec is null ? null : (codec.Info.Width, codec.Info.Height);
        }
        catch (Exception exception)
        {
            // The estimate simply omits the input buffers; an unreadable snapshot is
            // not a problem the user can act on, but it earns a diagnostic line.
            Logger.Log("Snapshot size read failed: " + exception.Message);
            return null;
        }
    }

    /// <summary>Bytes the stitch maps take once loaded: width x height from the wh.npy entry, 5 float32 planes.</summary>
    private static long ReadStitchMapBytes(string path)
    {
        try
        {
            var whMap = NumpyParser.ReadInt32ArrayFromNpz(path, "wh.npy");
            // The entry must hold exactly two values (width, height); any other shape counts as no
            // map cost. Example: 4000 x 2000 x 5 planes x 4 bytes = 160,000,000 bytes.
            return whMap.Data.Length == 2 ? (long)whMap.Data[0] * whMap.Data[1] * 5 * sizeof(float) : 0L;
        }
        catch (Exception exception)
        {
            Logger.Log("Stitch map size read failed: " + exception.Message);
            return 0L;
        }
    }

    /// <summary>Seconds of footage a run produces: the play range's length, else the source length (past the start for a single source); null when unknown.</summary>
    private static double? EstimateDurationSeconds(PipelineOptions options)
    {
        bool stitched = options.Mode == ProcessingMode.Stitch;
        // Stitch runs take their range from the right-side timing fields.
        var start = stitched ? options.RightVideoStartTime : options.VideoStartTime;
        var end = stitched ? options.RightVideoEndTime : options.VideoEndTime;
        if (end is { } rangeEnd)
        {
            // The range is measured from the start, or from 0 when there is no start. A start past
            // the end clamps to 0 seconds instead of going negative.
            return Math.Max(0, rangeEnd - (start ?? 0));
        }
        if (GlobalVariableHolder.SourceDurationSeconds is { } sourceSeconds)
        {
            // For a single source, only the part after the start point is counted. A stitch run
            // here uses the full source length.
            return stitched ? sourceSeconds : Math.Max(0, sourceSeconds - (start ?? 0));
        }
        return null;
    }

    private string DescribeOutputSettings()
    {
        var resolution = Resolutions[Math.Clamp(_resolution.SelectedIndex, 0, Resolutions.Length - 1)];
        var encoder = _encoder.SelectedIndex > 0 && _encoder.SelectedIndex < _encoderLabels.Count
            ? _encoderLabels[_encoder.SelectedIndex]
            : Strings.OutputSummaryAuto;
        var bitrate = _bitrate.IsAuto
            ? Strings.OutputSummaryBitrateAuto(_bitrate.Megabits)
            : Strings.OutputSummaryBitrate(_bitrate.Megabits);
        return Strings.OutputSummaryOutputValue($"{resolution.Width}x{resolution.Height}", encoder, bitrate);
    }

    /// <summary>Stitch: the per-side file counts; single: the first file's redacted base name with "+N more".</summary>
    private static string DescribeSource(PipelineOptions options)
    {
        if (options.Mode == ProcessingMode.Stitch)
        {
            var left = options.LeftInput?.Count ?? 0;
            var right = options.RightInput?.Count ?? 0;
            // The summary shows the side counts when at least one side has files. It does not
            // require both sides here; Submit enforces that separately.
            return left + right != 0 ? Strings.OutputSourceSides(left, right) : Strings.OutputNotSelected;
        }
        var files = options.Input;
        if (files == null || files.Count == 0)
        {
            return Strings.OutputNotSelected;
        }
        // The file name goes through LogRedactor.Scrub before it is displayed in the summary.
        var name = LogRedactor.Scrub(Path.GetFileName(files[0]));
        return files.Count == 1 ? name : Strings.OutputSourceMore(name, files.Count - 1);
    }

    /// <summary>Fixed-view target or the dynamic zoom corridor, plus the plane-alignment suffix when the correction is on.</summary>
    private static string DescribeFraming(PipelineOptions options)
    {
        // "is not > 0" is true for null as well as for zero or negative values. Both factors must
        // be positive before the ! accesses below can run.
        if (options.MinZoomFactor is not > 0 || options.MaxZoomFactor is not > 0)
        {
            // A custom config without explicit zoom factors: the processor's defaults apply.
            return Strings.OutputZoomDefaults;
        }
        // A fixed view and a sport without variable zoom show only the minimum factor. Only
        // variable-zoom sports show the min to max range.
        var zoom = options.FixedViewTarget != null
            ? Strings.OutputZoomFixed(options.MinZoomFactor!.Value)
            : !SportTraits.HasVariableZoom(options.Sport)
                ? Strings.OutputZoomConstant(options.MinZoomFactor!.Value)
                : Strings.OutputZoomRange(options.MinZoomFactor!.Value, options.MaxZoomFactor!.Value);
        return options.EnableAutoCameraAlignment ? Strings.OutputZoomTiltCorrected(zoom) : zoom;
    }

    private Control MakeSummaryRow(string key, string value, int? step = null, IBrush? valueBrush = null)
    {
        var grid = new Grid
        {
            ColumnDefinitions = ColumnDefinitions.Parse("110,*,Auto"),
            Margin = new Thickness(0, 11, 0, 11),
            MinHeight = 32,
        };
        var keyText = AcText.Make(key, Typography.FieldLabel);
        keyText.VerticalAlignment = VerticalAlignment.Center;
        var valueText = new TextBlock
        {
            Text = value,
            FontSize = 12.5,
            Foreground = valueBrush ?? Palette.TextInputBrush,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(keyText, 0);
        Grid.SetColumn(valueText, 1);
        grid.Children.Add(keyText);
        grid.Children.Add(valueText);
        if (step is { } target)
        {
            // Each Edit button captures its own step number. Rows built without a step get no
            // button.
            var edit = new AcButton(Strings.OutputEdit, () => _host.GoToStep(target), variant: "ghost", size: "sm", icon: null) { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(edit, 2);
            grid.Children.Add(edit);
        }
        return grid;
    }

    // ---- destination rows ------------------------------------------------

    /// <summary>Service URL + stream key fields; the outbound mirror of the source step's live card. The Paste button reads the system clipboard on click.</summary>
    private AcTextField MakeUrlField()
    {
        var field = new AcTextField(Strings.OutputServiceUrl, "rtmp://live.example.com/app");
        field.AddTrailingAction(Strings.SourcePaste, async () =>
        {
            if (TopLevel.GetTopLevel(this)?.Clipboard is not { } clipboard)
            {
                return;
            }
            var text = await clipboard.TryGetTextAsync();
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }
            field.Text = text.Trim();
            _host.ShowToast(Strings.OutputServiceUrlPasted);
        });
        return field;
    }

    private AcTextField MakeKeyField()
    {
        var field = new AcTextField(Strings.OutputStreamKey, isPassword: true);
        field.AddTrailingAction(Strings.SourcePaste, async () =>
        {
            if (TopLevel.GetTopLevel(this)?.Clipboard is not { } clipboard)
            {
                return;
            }
            var text = await clipboard.TryGetTextAsync();
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }
            field.Text = text.Trim();
            _host.ShowToast(Strings.OutputStreamKeyPasted);
        });
        return field;
    }

    private void OnDestinationChanged(int index)
    {
        _filePanel.IsVisible = index == 0;
        _livePanel.IsVisible = index == 1;
        BuildSummary();
    }

    private void OnResolutionChanged()
    {
        if (_bitrate.IsAuto)
        {
            // In auto mode, changing the resolution re-derives the bitrate. A manual value is
            // kept.
            _bitrate.SetAuto(AutoMegabitsForResolution());
        }
        SyncBitrateHint();
        BuildSummary();
    }

    private void OnBitrateChanged()
    {
        if (_bitrate.IsAuto)
        {
            _bitrate.SetAuto(AutoMegabitsForResolution());
        }
        SyncBitrateHint();
        BuildSummary();
    }

    /// <summary>Marks the encoder choice as the user's, so Commit writes it.</summary>
    private void OnEncoderChanged()
    {
        _encoderTouched = true;
        BuildSummary();
    }

    private void SyncBitrateHint()
        => _bitrateHint.Text = _bitrate.IsAuto
            ? Strings.OutputBitrateAuto
            : Strings.OutputBitrateManual(_bitrate.Megabits);

    /// <summary>Auto bitrate (Mbps) for the selected output height.</summary>
    private double AutoMegabitsForResolution()
    {
        var entry = Resolutions[Math.Clamp(_resolution.SelectedIndex, 0, Resolutions.Length - 1)];
        // 720p gives 5 Mbps, 1080p 8, 1440p 16, and any other height (4K) 40.
        return entry.Height switch
        {
            720 => 5,
            1080 => 8,
            1440 => 16,
            _ => 40,
        };
    }

    private async void BrowseOutput()
    {
        var result = await GlobalVariableHolder.DialogService.ShowSaveToLocalFileDialog(
            Strings.OutputSaveDialog, DialogService.SUPPORTED_VIDEO_SAVE_FORMATS, "Autocam_video", ".mkv",
            AppState.Load().OutputFolder);
        if (string.IsNullOrWhiteSpace(result))
        {
            return;
        }
        _fileRow.Path = result;
        BuildSummary();
        // A path with no directory part leaves the remembered output folder unchanged.
        if (Path.GetDirectoryName(result) is { Length: > 0 } folder)
        {
            AppState.SaveOutputFolder(folder);
        }
    }

    private async void BrowseLogo()
    {
        var result = await GlobalVariableHolder.DialogService.SelectFilesFromLocalFilesystem(
            Strings.OutputLogoDialog, DialogService.SUPPORTED_LOGO_FORMATS);
        // Only the first selected file becomes the logo. An empty selection leaves the current
        // path in place.
        if (result.Length > 0)
        {
            _logoRow.Path = result[0];
        }
    }

    /// <summary>Takes the first logo-format path in a drop; rejected files and extra files get a toast.</summary>
    private void DropLogo(IReadOnlyList<string> paths)
    {
        var (accepted, rejected) = DialogService.SplitByPattern(paths, DialogService.SUPPORTED_LOGO_FORMATS);
        foreach (var name in rejected)
        {
            // Every rejected file gets its own toast before the accepted ones are considered.
            _host.ShowToast(Strings.DropRejected(Path.GetFileName(name)), Palette.Amber);
        }
        if (accepted.Count == 0)
        {
            return;
        }
        if (accepted.Count > 1)
        {
            _host.ShowToast(Strings.DropFirstUsed(Path.GetFileName(accepted[0]), accepted.Count - 1), null, true);
        }
        _logoRow.Path = accepted[0];
    }

    /// <summary>Detects the available encoders off the UI thread; a failure lets the next entry retry.</summary>
    private async Task LoadEncodersAsync()
    {
        _encoderBusy.IsVisible = true;
        try
        {
            // The detection property is read on a thread-pool thread. ConfigureAwait(true) brings
            // the continuation back to the UI thread before the controls below are touched.
            var detected = await Task.Run(() => FFmpegUtils.DetectedEncodersAsync).ConfigureAwait(true);
            _encoderLabels.Clear();
            // "Auto" is always re-added at index 0. Index 0 means no explicit codec everywhere
            // else in this class.
            _encoderLabels.Add(Strings.OutputEncoderAuto);
            _encoderLabels.AddRange(detected.Keys);
            _encoder.SetItems(_encoderLabels);
            SyncEncoderSelection();
            BuildSummary();
        }
        catch (Exception exception)
        {
            // Clearing the flag lets the next OnEntered retry detection. The dropdown keeps its
            // previous list.
            _encodersLoaded = false;
            Logger.Log($"Encoder detection failed: {exception}");
        }
        finally
        {
            _encoderBusy.IsVisible = false;
        }
    }

    /// <summary>Projects the persisted <see cref="PipelineOptions.VideoCodecName"/> onto the dropdown once detection lands; a codec the build no longer has stays on "Auto".</summary>
    private void SyncEncoderSelection()
    {
        // Once the user has picked an encoder, later detection results or option reloads do not
        // move the selection.
        if (_encoderTouched)
        {
            return;
        }
        var codec = GlobalVariableHolder.Options.VideoCodecName;
        int index = 0;
        if (!string.IsNullOrEmpty(codec))
        {
            // FindIndex may match index 0, but found > 0 ignores that case. A persisted codec
            // missing from the detected list stays on Auto.
            int found = _encoderLabels.FindIndex(
                label => FFmpegUtils.AllVideoEncoders.TryGetValue(label, out var name) && name == codec);
            if (found > 0)
            {
                index = found;
            }
        }
        _encoder.SelectedIndex = index;
    }

    // ---- seed & commit ---------------------------------------------------

    private void SeedFromOptions()
    {
        if (_seeded)
        {
            return;
        }
        _seeded = true;

        var options = GlobalVariableHolder.Options;

        // Resolution: look the persisted (width,height) up in the preset table; anything
        // outside it lands on Full HD.
        int preset = Array.FindIndex(Resolutions, entry => entry.Width == options.OutputWidth && entry.Height == options.OutputHeight);
        // A persisted size that is not in the table, including 0 x 0, falls back to Full HD at
        // index 1.
        _resolution.SelectedIndex = preset >= 0 ? preset : 1;

        // Only a positive bitrate the user set (dirty key) seeds manual mode; otherwise auto.
        if (PipelineSettings.IsDirty(GlobalVariableHolder.DirtySettingsKeys, "video-bitrate") && options.VideoBitrate > 0)
        {
            // Options store bits per second, and the control works in Mbps. For example, 8,000,000
            // becomes 8.
            _bitrate.SetManual(options.VideoBitrate / 1e6);
        }
        else
        {
            _bitrate.SetAuto(AutoMegabitsForResolution());
        }

        // The toggle is inverted: checked means muted, so it maps to EnableAudio false. Commit
        // writes it back the same way.
        _mute.IsChecked = !options.EnableAudio;
        _logoRow.Path = options.IconPath;

        if (!string.IsNullOrEmpty(options.OutputPath))
        {
            if (MediaTools.IsNetworkStreamOutput(options.OutputPath))
            {
                // Saved as url/key; the key held in the holder splits back into its own field.
                SetDestination(1);
                var url = options.OutputPath!;
                var key = GlobalVariableHolder.OutputStreamKey;
                if (!string.IsNullOrEmpty(key)
                    && url.EndsWith("/" + key, StringComparison.Ordinal))
                {
                    // The extra 1 also removes the slash that ApplyDestination put before the key.
                    url = url[..(url.Length - key.Length - 1)];
                    _keyField.Text = key;
                }
                _urlField.Text = url;
            }
            else
            {
                _fileRow.Path = options.OutputPath;
            }
        }
        SyncBitrateHint();
    }

    /// <summary>Writes the destination + option rows into <see cref="GlobalVariableHolder.Options"/> and marks them dirty; false when the destination check fails.</summary>
    private bool Commit(bool requireDestination = true)
    {
        var options = GlobalVariableHolder.Options;
        var dirty = GlobalVariableHolder.DirtySettingsKeys;

        if (!ApplyDestination(options, dirty, requireDestination))
        {
            return false;
        }

        // Resolution from the preset table.
        var resolution = Resolutions[Math.Clamp(_resolution.SelectedIndex, 0, Resolutions.Length - 1)];
        options.OutputWidth = resolution.Width;
        options.OutputHeight = resolution.Height;

        PipelineSettings.MarkDirty(dirty, "output-resolution");

        if (_bitrate.IsAuto)
        {
            // Auto bitrate: the resolution's default value, with the manual key left clean.
            options.VideoBitrate = (int)Math.Round(AutoMegabitsForResolution() * 1e6);
            // In auto mode the value is still written to options, but the dirty key is removed.
            // The next seed then reads it as auto again, not manual.
            dirty.Remove(PipelineSettings.NormalizeKey("video-bitrate"));
        }
        else
        {
            // The rounded value stays within int for the Mbps ranges the control supports.
            // Example: 12.5 Mbps becomes 12,500,000.
            options.VideoBitrate = (int)Math.Round(_bitrate.Megabits * 1e6);
            PipelineSettings.MarkDirty(dirty, "video-bitrate");
        }

        if (_encoderTouched)
        {
            // "Auto" maps to null; the encoder key is only marked dirty when the user
            // touched the dropdown, so a preset-seeded choice isn't overwritten.
            options.VideoCodecName = _encoder.SelectedIndex > 0
                && _encoder.SelectedIndex < _encoderLabels.Count
                && FFmpegUtils.AllVideoEncoders.TryGetValue(_encoderLabels[_encoder.SelectedIndex], out var codec)
                    ? codec
                    : null;
            PipelineSettings.MarkDirty(dirty, "video-encoder");
        }

        options.EnableAudio = !_mute.IsChecked;
        // Audio, logo and resolution are marked dirty on every commit, even when unchanged. Only
        // bitrate and encoder have conditional dirty handling.
        PipelineSettings.MarkDirty(dirty, "disable-audio");

        options.IconPath = string.IsNullOrWhiteSpace(_logoRow.Path) ? null : _logoRow.Path;
        PipelineSettings.MarkDirty(dirty, "overlay-icon");

        return true;
    }

    /// <summary>File vs live-stream destination into Options + dirty keys; with nothing usable set, defers to <see cref="NoDestination"/>.</summary>
    private bool ApplyDestination(PipelineOptions options, ISet<string> dirty, bool required)
    {
        if (_destination.SelectedIndex == 0)
        {
            if (string.IsNullOrWhiteSpace(_fileRow.Path))
            {
                return NoDestination(required, Strings.OutputChooseTargetError, _fileRow.Flash);
            }
            options.OutputPath = _fileRow.Path;
            // A file destination clears the held stream key and leaves the "output" key clean.
            // Only a live destination marks it dirty.
            GlobalVariableHolder.OutputStreamKey = null;
            dirty.Remove(PipelineSettings.NormalizeKey("output"));
            return true;
        }

        var destination = _urlField.Text.Trim();
        if (destination.Length == 0)
        {
            return NoDestination(required, Strings.OutputServiceUrlError, _urlField.Flash);
        }
        // The scheme is checked before trimming and appending the key, so a bare key can never
        // become the whole destination.
        if (!MediaTools.IsNetworkStreamOutput(destination))
        {
            return NoDestination(required, Strings.OutputServiceUrlSchemeError, _urlField.Flash);
        }
        // Trailing slashes are trimmed first, so "app/" plus the key joins with exactly one slash,
        // as SeedFromOptions expects when splitting it.
        destination = destination.TrimEnd('/');

        var key = _keyField.Text.Trim();
        if (key.Length != 0)
        {
            destination += "/" + key;
            // The key is registered with the redactor before it is stored as part of OutputPath.
            LogRedactor.Register(key);
        }
        options.OutputPath = destination;
        // An empty key is held as null, which SeedFromOptions treats as no key to split off.
        GlobalVariableHolder.OutputStreamKey = key.Length == 0 ? null : key;
        PipelineSettings.MarkDirty(dirty, "output");
        return true;
    }

    /// <summary>Surfaces a missing destination when the caller requires one (toast + flash) and returns false; otherwise returns true.</summary>
    private bool NoDestination(bool required, string message, Action flash)
    {
        if (required)
        {
            _host.ShowToast(message, Palette.Red);
            flash();
        }
        // When a destination is not required (preset saving), a missing destination commits the
        // remaining options and reports success.
        return !required;
    }

    public override void OnProcessingStateChanged()
    {
        SyncSubmitButton();
    }

    private void SyncSubmitButton()
    {
        // In job-editing mode the button always reads Save changes, whatever the processing state.
        if (_host.IsEditingJob)
        {
            _submit.Text = Strings.OutputSaveChanges;
            _submit.Icon = Icons.Check;
            return;
        }
        bool processing = _host.IsProcessing;
        _submit.Text = processing ? Strings.QueueAddToQueue : Strings.OutputStart;
        _submit.Icon = processing ? Icons.Plus : Icons.Play;
    }

    private void Submit()
    {
        // Commit runs first. The later checks read OutputPath and the inputs from the options it
        // just wrote.
        if (!Commit())
        {
            return;
        }

        // A file save checks up front that its output folder is writable.
        if (_destination.SelectedIndex == 0
            && FolderWriteError(GlobalVariableHolder.Options.OutputPath!) is { } folderError)
        {
            _host.ShowToast(folderError, Palette.Red);
            _fileRow.Flash();
            return;
        }

        // Without its source files the run can't start: send the user back to the source step.
        var sourceResolved = GlobalVariableHolder.Options.Mode == ProcessingMode.Stitch
            ? GlobalVariableHolder.Options.LeftInput.Count > 0 && GlobalVariableHolder.Options.RightInput.Count > 0
            : GlobalVariableHolder.Options.Input.Count > 0;
        if (!sourceResolved)
        {
            _host.ShowToast(GlobalVariableHolder.Options.Mode == ProcessingMode.Stitch
                ? Strings.SourceSelectBothFiles
                : Strings.SourceSelectFileFirst, Palette.Red);
            _host.RequestSourceFlash();
            _host.GoToStep(SourceStepNumber);
            return;
        }

        // A seeded field polygon has to be checked on Field marking first.
        if (GlobalVariableHolder.SeededPolygonMode is { } seededMode)
        {
            _host.ShowToast(Strings.OutputCheckFieldMarking, Palette.Amber);
            _host.GoToStep(FieldMarkingStepNumber);
            return;
        }

        int markedPoints = GlobalVariableHolder.Options.FieldPolygonPoints?.Count ?? 0;
        // Exactly 10 points skips the field gate. Any other count, including 0, asks the user
        // first.
        if (markedPoints != AcFieldCanvas.MaxPoints)
        {
            ConfirmUnmarkedField(markedPoints);
        }
        else
        {
            ConfirmResources();
        }
    }

    /// <summary>
    /// An error message for an unwritable output folder, or null when a test file
    /// can be created there.
    /// </summary>
    private static string? FolderWriteError(string outputPath)
    {
        // GetFullPath gives a bare file name a directory. The ?? covers a root path, where
        // GetDirectoryName returns null.
        var folder = Path.GetDirectoryName(Path.GetFullPath(outputPath)) ?? outputPath;
        try
        {
            Directory.CreateDirectory(folder);
            // The random name avoids collisions with existing files. DeleteOnClose removes the
            // probe file when the handle is disposed, so a successful check leaves nothing behind.
            using var handle = File.Create(
                Path.Combine(folder, $".autocam_write_test_{Guid.NewGuid():N}"),
                bufferSize: 1, FileOptions.DeleteOnClose);
            return null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            Logger.Log($"Output folder '{folder}' is not writable: {exception.Message}");
            return Strings.OutputFolderUnwritable(folder, exception.Message);
        }
    }

    /// <summary>Modal: run without field marking or keep defining the corner lines.</summary>
    private void ConfirmUnmarkedField(int marked)
    {
        ShowGate(
            Strings.OutputFieldGateTitle,
            Strings.OutputFieldGateBody(marked),
            proceed: ConfirmResources,
            backLabel: Strings.OutputFieldGateGoBack,
            back: () => _host.GoToStep(FieldMarkingStepNumber));
    }

    /// <summary>
    /// Modal (only when a heuristic flags it): the run's estimated peak RAM exceeds
    /// total physical RAM, or its projected output size exceeds the free space on
    /// the output's volume. Each independent; proceeding starts the run.
    /// </summary>
    private void ConfirmResources()
    {
        var options = GlobalVariableHolder.Options;
        var lines = new List<string>();

        // The RAM gate fires only when the estimate exceeds total RAM outright. The amber summary
        // warning already fires at 4 GiB of headroom.
        if (RamEstimateBytes(options) is { } estimatedBytes
            && ByteSize.TryGetTotalPhysicalBytes() is { } totalBytes
            && estimatedBytes > totalBytes)
        {
            lines.Add(Strings.OutputRamGateLine(ByteSize.Format(estimatedBytes), ByteSize.Format(totalBytes)));
        }
        // The disk gate likewise needs the projected size to exceed free space. It never fires for
        // Live output or an unknown runtime, because the estimate is null there.
        if (OutputEstimateBytes(options) is { } outputBytes
            && OutputFreeBytes() is { } freeBytes
            && outputBytes > freeBytes)
        {
            lines.Add(Strings.OutputDiskGateLine(ByteSize.Format(outputBytes), ByteSize.Format(freeBytes)));
        }

        // With no flagged resource, the run starts with no modal shown.
        if (lines.Count == 0)
        {
            SubmitConfirmed();
            return;
        }
        lines.Add(Strings.OutputResourceGateQuestion);
        // Cancel on the resource gate only closes the modal and keeps the user on this step.
        ShowGate(Strings.OutputResourceGateTitle, string.Join("\n\n", lines),
            proceed: SubmitConfirmed, backLabel: Strings.OutputResourceGateCancel, back: () => { });
    }

    /// <summary>Shared two-button gate body: an amber proceed button and a dark back button.</summary>
    private void ShowGate(string title, string text, Action proceed, string backLabel, Action back)
    {
        var body = new TextBlock { Text = text, FontSize = 12, Foreground = Palette.Text3Brush, TextWrapping = TextWrapping.Wrap };
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                new AcButton(Strings.OutputFieldGateProceed, () => { _host.CloseModal(); proceed(); }, variant: "amber", size: "sm", icon: null),
                new AcButton(backLabel, () => { _host.CloseModal(); back(); }, variant: "dark", size: "sm", icon: null),
            },
        };
        var content = new StackPanel { Spacing = 12, Children = { body, buttons } };
        _host.ShowModal(content, title, 460);
    }

    /// <summary>The single place Output decides "start now": gates passed, Commit already validated the destination.</summary>
    private void SubmitConfirmed() => _host.SubmitJob(GlobalVariableHolder.ProcessingRequest);

    /// <summary>Commits without requiring a destination, then opens the preset dialog with the overridden advanced settings.</summary>
    private void SavePreset()
    {
        // A missing destination does not block a preset save. A failed URL scheme check does not
        // either, because required is false.
        if (!Commit(requireDestination: false))
        {
            return;
        }
        var overriddenAdvanced = PipelineSettings
            .DescribeSettings(GlobalVariableHolder.Options, GlobalVariableHolder.DirtySettingsKeys)
            .Where(entry => PipelineSettings.IsAdvancedKey(entry.Item1))
            .ToList();
        PresetSavePrompt.Show(_host, SuggestedPresetName(), overriddenAdvanced, SaveToLibrary, keep => _ = ExportPresetAsync(keep));
    }

    private void SaveToLibrary(string name, IReadOnlyCollection<string> advancedKeys)
    {
        try
        {
            // A null result from Save is treated as a rejected name, not as an exception.
            if (PresetStore.Save(name, GlobalVariableHolder.Options, GlobalVariableHolder.DirtySettingsKeys, advancedKeys) == null)
            {
                _host.ShowToast(Strings.PresetNameInvalid, Palette.Red);
                return;
            }
            _host.ShowToast(Strings.PresetSavedToast(name));
        }
        catch (Exception exception) when (exception is PipelineConfigException or ArgumentException or InvalidOperationException or IOException)
        {
            Logger.Log($"Failed to save preset: {exception}");
            _host.ShowToast(Strings.PresetSaveFailed(exception.Message), Palette.Red);
        }
    }

    private async Task ExportPresetAsync(IReadOnlyCollection<string> advancedKeys)
    {
        var result = await GlobalVariableHolder.DialogService.ShowSaveToLocalFileDialog(
            Strings.OutputSavePresetDialog, DialogService.SUPPORTED_CONFIG_FORMATS, "Autocam_preset", ".json", null);
        if (string.IsNullOrWhiteSpace(result))
        {
            return;
        }
        try
        {
            PresetStore.Write(result, GlobalVariableHolder.Options, GlobalVariableHolder.DirtySettingsKeys, advancedKeys);
            _host.ShowToast(Strings.OutputPresetSaved);
        }
        catch (Exception exception) when (exception is PipelineConfigException or ArgumentException or InvalidOperationException or IOException)
        {
            Logger.Log($"Failed to export preset: {exception}");
            _host.ShowToast(Strings.OutputPresetSaveFailed(exception.Message), Palette.Red);
        }
    }

    /// <summary>Sport + rig, e.g. "Downhill - Single", filtered to the store's name rules.</summary>
    private static string SuggestedPresetName()
    {
        var options = GlobalVariableHolder.Options;
        var modeName = options.Mode == ProcessingMode.Stitch ? Strings.OutputRigStitch : Strings.OutputRigSingle;
        // The suggestion is sanitized, so it already passes the store's name rules before the user
        // edits it.
        return PresetStore.Sanitize(Strings.SportName(options.Sport) + " - " + modeName);
    }
}
