/*
 * Reads stitcher standard-output lines of the form "@stitch " followed by a JSON object. Phase
 * events become localized progress labels; the highest match count, a frame-size warning and the
 * latest error are recorded. TryConsumeStdOut handles each line as it arrives, and LocalizedError
 * afterwards maps the recorded error code to a message. One lock guards all recorded state, so
 * lines can be consumed on one thread while the properties are read on another.
 */
using System;
using System.Text.Json;
using System.Threading;
using Core.Utils.Logging;
using GUI.Localization;

namespace GUI.Windows.Wizard;

/// <summary>
/// Reads the Stitcher's NDJSON progress protocol.
/// </summary>
internal sealed class StitchProgressTracker
{
    private const string Prefix = "@stitch ";

    private readonly Lock _gate = new();
    private string? _errorCode;
    private string? _errorMessage;
    private bool _frameSizeMismatch;
    /// <summary>
    /// Highest "matches" value seen in any attempt_result event; 0 until one arrives.
    /// </summary>
    private int _bestMatches;

    public string? ErrorCode { get { using (_gate.EnterScope()) return _errorCode; } }

    public string? ErrorMessage { get { using (_gate.EnterScope()) return _errorMessage; } }

    public int BestMatches { get { using (_gate.EnterScope()) return _bestMatches; } }

    /// <param name="detail">Localized label of an event that moves the indicator to another phase; empty otherwise.</param>
    /// <returns>Whether <paramref name="line"/> was such a phase event.</returns>
    public bool TryConsumeStdOut(string line, out string detail)
    {
        detail = string.Empty;
        // The match is ordinal and includes the trailing space; every other output line returns
        // false untouched.
        if (!line.StartsWith(Prefix, StringComparison.Ordinal))
            return false;

        try
        {
            // Parses only the text after the prefix: '@stitch {"event":"done"}' parses
            // '{"event":"done"}'. Malformed JSON is caught and returns false.
            using var document = JsonDocument.Parse(line.AsMemory(Prefix.Length));
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return false;

            return Consume(root, out detail);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    public string? LocalizedError()
    {
        lock (_gate)
        {
            // For no_match, an earlier frame_size_mismatch warning selects the frame-size message.
            // For unexpected, a message containing "TimeoutExpired" selects the read-timeout text.
            // No error, an empty code or an unknown code gives null.
            return _errorCode switch
            {
                "no_match" => _frameSizeMismatch ? Strings.SourceStitchErrorFrameSize : Strings.SourceStitchRequirements,
                "calibration_missing" => Strings.SourceStitchErrorCalibrationMissing,
                "calibration_invalid" => Strings.SourceStitchErrorCalibrationInvalid,
                "calibration_count" => Strings.SourceStitchErrorCalibrationCount,
                "save_failed" => Strings.SourceStitchErrorSaveFailed,
                "unexpected" => _errorMessage?.Contains("TimeoutExpired", StringComparison.Ordinal) == true
                    ? Strings.SourceStitchErrorReadTimeout
                    : Strings.SourceStitchErrorUnexpected(_errorMessage ?? string.Empty),
                _ => null,
            };
        }
    }

    private bool Consume(JsonElement root, out string detail)
    {
        detail = string.Empty;
        // A missing or non-string "event" gives empty text and falls to the default case.
        switch (Str(root, "event"))
        {
            case "sync_start":
                detail = Strings.SourceStitchPhaseSyncingAudio;
                return true;
            case "video_sync_start":
                detail = Strings.SourceStitchPhaseSyncingVideo;
                return true;
            case "sync_done":
                detail = Strings.SourceStitchPhaseSynced;
                return true;
            case "attempt_start":
                // A missing or non-integer index or total shows as 0.
                detail = Strings.SourceStitchPhaseMatching(Int(root, "index"), Int(root, "total"));
                return true;
            case "compose":
                detail = Strings.SourceStitchPhaseComposing;
                return true;
            case "done":
                detail = Strings.SourceStitchPhaseDone;
                return true;
            case "attempt_result":
                using (_gate.EnterScope())
                    _bestMatches = Math.Max(_bestMatches, Int(root, "matches"));
                return false;
            case "warning":
                Logger.Log("Stitcher warning " + Str(root, "code") + ": " + Str(root, "message"));
                // The flag stays set once raised; only LocalizedError reads it, for no_match.
                if (Str(root, "code") == "frame_size_mismatch")
                    using (_gate.EnterScope())
                        _frameSizeMismatch = true;
                return false;
            case "error":
                // A later error overwrites an earlier one; missing fields are stored as empty
                // strings.
                using (_gate.EnterScope())
                {
                    _errorCode = Str(root, "code");
                    _errorMessage = Str(root, "message");
                }
                return false;
            default:
                return false;
        }
    }

    private static string Str(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
               ? value.GetString() ?? string.Empty : string.Empty;

    /// <summary>
    /// Missing, non-numeric, fractional or out-of-range values all give 0.
    /// </summary>
    private static int Int(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
           && value.TryGetInt32(out var number)
               ? number : 0;
}
