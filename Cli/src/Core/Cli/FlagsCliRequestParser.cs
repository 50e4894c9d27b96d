/*
 * Turns a raw argument array into a CliInvocation and builds the help text. Parse first hands the
 * arguments to TryParseBuiltinCommand, which strips a leading worker prefix and answers the
 * activate, help and update commands on its own. Any other input is read as flags, checked for
 * unknown keys and merged over an optional JSON config file. The merged document then yields a
 * canonical flag list and, unless a help or winml-download flag asks for something else, a
 * validated run request whose mode picks basic or stitch. Config, argument and file errors surface
 * as CliUsageException, while BuildUsageText only formats text through the Flag and AddOption
 * helpers.
 */
using Core.Runtime;

namespace Core.Cli;

/// <summary>
/// Parses the frontend flag contract into a normalized run request.
/// Every option is a flag of the form <c>--name value</c>; bare words other than the builtin commands are not accepted.
/// </summary>
public static class FlagsCliRequestParser
{
    /// <summary>
    /// Width the option syntax is padded to; PadRight leaves longer syntax unchanged, so its
    /// description then simply follows after one space instead of lining up.
    /// </summary>
    private const int HelpOptionColumnWidth = 40;

    /// <summary>
    /// Parses command-line arguments into a normalized invocation.
    /// </summary>
    /// <param name="args">Command-line arguments.</param>
    /// <returns>A normalized help, update, activate, or processing invocation.</returns>
    public static CliInvocation Parse(string[] args)
    {
        // This check sits outside the try, so a null array surfaces as ArgumentNullException
        // rather than being turned into a usage error.
        ArgumentNullException.ThrowIfNull(args);

        // args is passed by ref so a stripped worker prefix is gone before flag parsing; builtin
        // is non-null whenever this returns true.
        if (TryParseBuiltinCommand(ref args, out var isWorker, out var builtin))
        {
            // Builtin commands carry no flags, and IsWorker is overwritten here, replacing the
            // false that the activate branch sets.
            return builtin! with { EffectiveFlags = Array.Empty<string>(), IsWorker = isWorker };
        }

        // Errors from config loading, validation and argument or file access are rethrown as
        // CliUsageException so callers can treat them as command-line mistakes.
        try
        {
            var cliFlags = PipelineSettings.ParseFlagArguments(args);
            // Key validation runs on the CLI flags alone, before the config merge, so an unknown
            // flag typed on the command line is rejected even when the config file is fine.
            PipelineSettingsValidator.ValidateKnownKeys(
                cliFlags,
                PipelineSettingsConfigScope.RunConfig,
                "CLI");

            // Config values form the base and CLI values replace matching keys.
            var merged = BuildMergedFlags(cliFlags);

            var effectiveFlags = new List<string>();
            // The canonical list comes from the merged document, so config-file values appear in
            // it too, including for the help invocations below.
            effectiveFlags.AddRange(PipelineSettings.FormatFlags(merged));
            IReadOnlyList<string> canonical = effectiveFlags.AsReadOnly();

            // The help checks use cliFlags, not the merged document, so a help key inside a config
            // file does not turn a run into help; help-dev is tested first and wins when both are
            // given.
            if (cliFlags.Contains("help-dev"))
            {
                return new CliInvocation(CliCommandKind.Help, IncludeHiddenHelp: true, EffectiveFlags: canonical);
            }

            if (cliFlags.Contains("help"))
            {
                return new CliInvocation(CliCommandKind.Help, EffectiveFlags: canonical);
            }

            // Like help, this is only triggered from the command line and is checked after both
            // help forms.
            if (cliFlags.Contains("winml-download"))
            {
                return new CliInvocation(CliCommandKind.WinMlDownload, EffectiveFlags: canonical);
            }

            // The run request is built from merged values and validated as a whole; any mode other
            // than Stitch maps to RunBasic.
            var request = PipelineSettings.BuildRunRequest(merged);
            PipelineSettingsValidator.ValidateForRun(request);
            var commandKind = request.Options.Mode == ProcessingMode.Stitch
                ? CliCommandKind.RunStitch
                : CliCommandKind.RunBasic;
            // Only this run path keeps the worker marker; the help and winml-download invocations
            // above leave IsWorker at its false default.
            return new CliInvocation(commandKind, request, EffectiveFlags: canonical, IsWorker: isWorker);
        }
        catch (PipelineConfigException ex)
        {
            // Only the message is carried over; the original exception is not attached.
            throw new CliUsageException(ex.Message);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            // The filter limits conversion to these three types; any other exception propagates
            // unchanged.
            throw new CliUsageException(ex.Message);
        }
    }

    /// <summary>
    /// Builds CLI help text.
    /// </summary>
    /// <param name="includeHiddenOptions">True when developer-only options should be shown.</param>
    /// <returns>Help text.</returns>
    public static string BuildUsageText(bool includeHiddenOptions = false)
    {
        // The fixed header lists the commands, the two processing forms and the config-override
        // note; option lines follow in groups.
        var lines = new List<string>
        {
            "Autocam CLI",
            string.Empty,
            "Commands:",
            "  update",
            "  activate <licence-key>",
            "  help",
            string.Empty,
            "Processing:",
            $"  {Flag("mode")} basic {Flag("input")} <path[;;path2...]> [options]",
            $"  {Flag("mode")} stitch {Flag("input-left")} <path[;;path2...]> {Flag("input-right")} <path[;;path2...]> {Flag("stitch-maps")} <path> [options]",
            string.Empty,
            "Notes:",
            "  CLI checks for updates on every invocation and prints availability.",
            "  Use 'update' command to start download/install flow.",
            "  You can preload flags from JSON with " + Flag("config") + " <path>; direct CLI flags override config values.",
        };

        lines.Add(string.Empty);
        lines.Add("Choose mode:");
        // Each option line is built by Flag and AddOption so all descriptions start at the same
        // column.
        AddOption(lines, Flag("mode", "<value>"), "Select the processing pipeline: basic or stitch.");

        lines.Add(string.Empty);
        lines.Add("Basic-specific options:");
        AddOption(lines, Flag("input", "<path[;;path2...]>"), "Input video path or paths for basic mode.");
        AddOption(lines, Flag("start", "<seconds>"), "Start processing at this timestamp (for live inputs: seconds after the first received frame).");
        AddOption(lines, Flag("end", "<seconds>"), "End processing at this timestamp (for live inputs: seconds after the first received frame).");

        lines.Add(string.Empty);
        lines.Add("Stitch-specific options:");
        AddOption(lines, Flag("input-left", "<path[;;path2...]>"), "Left camera video path or paths for stitch mode.");
        AddOption(lines, Flag("input-right", "<path[;;path2...]>"), "Right camera video path or paths for stitch mode.");
        AddOption(lines, Flag("start-left", "<seconds>"), "Start the left input at this timestamp (for live inputs: seconds after the first received frame).");
        AddOption(lines, Flag("start-right", "<seconds>"), "Start the right input at this timestamp (for live inputs: seconds after the first received frame).");
        AddOption(lines, Flag("end-left", "<seconds>"), "End the left input at this timestamp (for live inputs: seconds after the first received frame).");
        AddOption(lines, Flag("end-right", "<seconds>"), "End the right input at this timestamp (for live inputs: seconds after the first received frame).");
        AddOption(lines, Flag("stitch-maps", "<path>"), "Load stitch calibration maps from this path.");
        AddOption(lines, Flag("enable-timestamp-sync"), "Align two RTSP streams using PRFT/NTP frame timestamps.");
        AddOption(lines, Flag("color-match", "<true|false>"), "Match brightness and color of both cameras (yuv420p/nv12 format only). Defaults to true.");

        lines.Add(string.Empty);
        lines.Add("Common options:");
        AddOption(lines, Flag("sport", "<value>"), "Select the sport: soccer, basketball, handball, futsal, or other. Defaults to soccer.");
        AddOption(lines, Flag("config", "<path>"), "Load flag values from a JSON config file.");
        AddOption(lines, Flag("output", "<path>"), "Write the processed video to this path.");
        AddOption(lines, Flag("output-resolution", "<value>"), "Set the output resolution as WIDTHxHEIGHT or 720p, 1080p, 1440p, 2160p, 4k.");
        AddOption(lines, Flag("video-encoder", "<codec>"), "Select the video encoder codec.");
        AddOption(lines, Flag("encode-options", "<value>"), "Pass encoder/muxer options as JSON or key=value pairs.");
        AddOption(lines, Flag("video-bitrate", "<value>"), "Set the target video bitrate.");
        AddOption(lines, Flag("disable-audio"), "Disable outputting audio.");
        AddOption(lines, Flag("allow-frame-drop", "<true|false>"), "Allow frame dropping when the pipeline can't keep up. Defaults to false.");
        AddOption(lines, Flag("direct-streaming", "<true|false>"), "Stream live outputs directly instead of relaying through local HLS. Defaults to false.");

        AddOption(lines, Flag("video-snapshot", "<path>"), "Load a field marking video snapshot from this path.");
        AddOption(lines, Flag("keypoint-model", "<path>"), "Specify keypoint detector model path.");
        AddOption(lines, Flag("ball-model", "<path>"), "Specify ball detector model path.");
        AddOption(lines, Flag("ball-img-width", "<int>"), "Set the ball detector input image width.");
        AddOption(lines, Flag("ball-confidence", "<value>"), "Set the minimum ball detection confidence from 0 to 1.");
        AddOption(lines, Flag("detect-interval", "<seconds>"), "Set the time between detection passes.");
        AddOption(lines, Flag("execution-provider", "<value>"), "Select the inference provider: auto, cpu, cuda, dml, openvino[:device], trt-rtx, migraphx, coreml.");
        AddOption(lines, Flag("buffer-seconds", "<seconds>"), "Set how many seconds of frames to keep in buffer for tracking.");
        AddOption(lines, Flag("field-polygon", "<x1,y1;x2,y2;...>"), "Specify playing field polygon coordinates.");
        AddOption(lines, Flag("disable-camera-rotation"), "Disable automatic camera angling/rotation compensation.");
        AddOption(lines, Flag("camera-hfov", "<degrees>"), "Set the horizontal camera field of view.");
        AddOption(lines, Flag("camera-vfov", "<degrees>"), "Set the vertical camera field of view.");
        AddOption(lines, Flag("camera-pitch", "<degrees>"), "Set a manual camera pitch, overriding the automatic value. Positive tilts down.");
        AddOption(lines, Flag("camera-roll", "<degrees>"), "Set a manual camera roll, overriding the automatic value.");
        AddOption(lines, Flag("render-threads", "<int>"), "Set the number of render worker threads.");
        AddOption(lines, Flag("track-smoothing", "<value>"), "Set the camera tracking smoothing factor.");
        AddOption(lines, Flag("enable-tracking-log"), "Log camera tracking coordinates.");
        AddOption(lines, Flag("min-zoom", "<value>"), "Set the minimum camera zoom.");
        AddOption(lines, Flag("max-zoom", "<value>"), "Set the maximum camera zoom.");
        AddOption(lines, Flag("fixed-view", "<u,v>"), "Hold the camera on this normalized point (0..1) at the minimum zoom instead of tracking the ball.");
        AddOption(lines, Flag("overlay-icon", "<path>"), "Draw an overlay image from this path.");
        AddOption(lines, Flag("overlay-scale", "<value>"), "Set the overlay image scale from 0 to 1, relative to the output video width.");

        // The hidden section, including the exit-code table, is added only for developer help; the
        // table is text here and nothing in this method enforces those codes.
        if (includeHiddenOptions)
        {
            lines.Add(string.Empty);
            lines.Add("Hidden options:");
            AddOption(lines, Flag("dev-flags", "<value>"), "Set internal developer flags: first char '1' enables Chrome trace, second char '1' enables debug draw overlays, third char '1' enables the mock detect stage (testing: randomly drops the detected ball).");
            AddOption(lines, Flag("disable-once-watermark"), "Disable ONCE watermark rendering.");
            AddOption(lines, Flag("internal-pix-fmt", "<value>"), "Override internal pipeline pixel format. Allowed values: rgb24|bgr24|yuv420p|nv12|bgra.");
            AddOption(lines, Flag("preview-frame", "<path>"), "Write a ~1 fps BGRA preview frame of the rendered output to this path.");
            AddOption(lines, Flag("winml-download"), "Windows only: register and download the Windows ML execution providers (the step the GUI runs at start), print the result and exit.");
            lines.Add(string.Empty);
            lines.Add("Hidden commands:");
            AddOption(lines, "worker --config <path> [run flags]", "Headless worker for the GUI: no update check, '@acgui' JSON events on stdout, pause|resume|stop on stdin.");
            lines.Add(string.Empty);
            lines.Add("Exit codes:");
            lines.Add("  0  success: the command did what was asked.");
            lines.Add("  1  failed: the command started and then failed.");
            lines.Add("  2  usage error: the command line or the config file is wrong.");
            lines.Add("  3  canceled: a stop request ended the command.");
            lines.Add("  4  refused: the license does not allow this run.");
            lines.Add("  5  limited: no valid license, so the output stops at the 10-minute limit.");
        }

        // Lines are joined with the platform newline and no trailing newline is added.
        return string.Join(Environment.NewLine, lines);
    }

    private static string Flag(string key)
    {
        // Every option is rendered with the double-dash prefix the parser expects.
        return "--" + key;
    }

    private static string Flag(string key, string valueSyntax)
    {
        // For example Flag("input", "<path>") gives "--input <path>".
        return Flag(key) + " " + valueSyntax;
    }

    private static void AddOption(List<string> lines, string syntax, string description)
    {
        // For example "--mode <value>" (14 characters) is padded to 40, so after the two-space
        // indent and one space its description starts at column 43.
        lines.Add("  " + syntax.PadRight(HelpOptionColumnWidth) + " " + description);
    }

    /// <summary>
    /// Detects the worker prefix and the activate/update/help commands. A single
    /// <c>--help</c> or <c>--update</c> is handled here; other flag-style input
    /// flows through the run path. CLI-only.
    /// </summary>
    /// <param name="args">Command-line arguments; a leading worker prefix is removed.</param>
    /// <param name="worker">True when the arguments started with the worker prefix.</param>
    /// <param name="invocation">Normalized builtin command when one was found.</param>
    /// <returns>True when builtin command handling should stop run parsing.</returns>
    private static bool TryParseBuiltinCommand(ref string[] args, out bool worker, out CliInvocation? invocation)
    {
        // The worker prefix is only recognized as the first argument, compared after trimming and
        // ignoring case.
        worker = args.Length > 0 && string.Equals(args[0].Trim(), "worker", StringComparison.OrdinalIgnoreCase);
        if (worker)
        {
            // Slicing assigns a new array to the ref parameter, so the caller's args no longer
            // holds the prefix.
            args = args[1..];
        }

        // This also rejects a lone "worker" argument, since nothing remains after the prefix is
        // removed.
        if (args.Length == 0)
        {
            throw new CliUsageException("Missing arguments. Use --mode <basic|stitch> or 'help'.");
        }

        if (string.Equals(args[0].Trim(), "activate", StringComparison.OrdinalIgnoreCase))
        {
            // Exactly one key must follow activate; a whitespace-only key is rejected, but a
            // non-blank key is stored without trimming.
            if (args.Length != 2 || string.IsNullOrWhiteSpace(args[1]))
            {
                throw new CliUsageException("Usage: activate <licence-key>.");
            }

            // IsWorker set here is later replaced by Parse with the detected prefix value.
            invocation = new CliInvocation(CliCommandKind.Activate, ActivationToken: args[1], IsWorker: false);
            return true;
        }

        // The short forms are only accepted as the sole argument; "--help --mode basic" goes on to
        // the flag path, while "help --mode basic" fails the double-dash check below.
        if (args.Length == 1)
        {
            // Trimming and lowercasing let "HELP", " --Update" and similar spellings match.
            var arg = args[0].Trim().ToLowerInvariant();
            if (arg is "--help-dev" or "help-dev")
            {
                invocation = new CliInvocation(CliCommandKind.Help, IncludeHiddenHelp: true);
                return true;
            }

            if (arg is "help" or "--help" or "-h")
            {
                invocation = new CliInvocation(CliCommandKind.Help);
                return true;
            }

            if (arg is "update" or "--update" or "-u")
            {
                invocation = new CliInvocation(CliCommandKind.Update);
                return true;
            }
        }

        // Only the first argument is checked for a bare word here; later tokens are left to the
        // flag parser.
        if (!args[0].StartsWith("--", StringComparison.Ordinal))
        {
            throw new CliUsageException($"Unknown command '{args[0]}'.");
        }

        // Returning false with a null invocation tells Parse to continue with flag parsing.
        invocation = null;
        return false;
    }

    /// <summary>
    /// Combines frontend configuration JSON with CLI flags.
    /// CLI values override keys present in the config document.
    /// </summary>
    private static PipelineSettingsDocument BuildMergedFlags(PipelineSettingsDocument cliFlags)
    {
        // The config path is taken from the CLI flags only, so a config key inside the loaded file
        // is not followed from here.
        var configPath = PipelineSettings.GetOptional(cliFlags, "config");
        // A missing or blank path gives an empty document, so the merge below returns just the CLI
        // flags.
        var configFlags = string.IsNullOrWhiteSpace(configPath)
            ? new PipelineSettingsDocument()
            : PipelineSettings.LoadDocument(configPath, PipelineSettingsConfigScope.RunConfig);
        // Config is passed first and CLI second, matching the documented rule that CLI values
        // override config values.
        return PipelineSettings.Merge(configFlags, cliFlags);
    }
}
