/*
 * Converts pipeline settings between three forms: command-line flag arrays, JSON config files and
 * PipelineOptions objects. PipelineSettingsDocument is the shared intermediate, holding normalized
 * keys with zero or more string values each. ParseFlagArguments and ReadDocument fill a document,
 * and BuildOptions and ApplyFlags turn a document into options through a common step plus a
 * basic-mode or stitch-mode step. CreateGuiSettingsDocument and WriteDocument go the other way
 * when saving. Static key sets decide which keys each file scope accepts and which are
 * GUI-controlled, advanced, tied to a source video or presence-only. Values are parsed and
 * formatted with the invariant culture, and bad input becomes a PipelineConfigException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Core.Utils.Media;

namespace Core.Runtime
{
    public static class PipelineSettings
    {
        /// <summary>
        /// Separates several input paths packed into one value. GetInputList splits on it, so
        /// "a.mp4;;b.mp4" gives two inputs, while a single ';' stays inside a path.
        /// </summary>
        public const string PathSeparator = ";;";
        /// <summary>
        /// Device list used when an OpenVINO provider is chosen without a device.
        /// TryFormatExecutionProvider writes a provider with this device back as plain "openvino".
        /// </summary>
        public const string DefaultOpenVinoDeviceType = "AUTO:NPU,GPU";
        /// <summary>
        /// These names are the dictionary keys stored in DetectExecutionProviders.
        /// TryFormatExecutionProvider compares them case-insensitively to map them back to short
        /// flag values.
        /// </summary>
        public const string TensorRtRtxProviderName = "NvTensorRTRTXExecutionProvider";
        public const string MiGraphXProviderName = "MIGraphXExecutionProvider";
        public const string OpenVinoProviderName = "OpenVINOExecutionProvider";

        /// <summary>
        /// Key names are lower-case and hyphenated, exactly as NormalizeKey produces them, so a
        /// flag read from the command line or from JSON compares equal to these constants.
        /// </summary>
        public const string KeyMode = "mode";
        public const string KeyInput = "input";
        public const string KeyStart = "start";
        public const string KeyEnd = "end";
        public const string KeyInputLeft = "input-left";
        public const string KeyInputRight = "input-right";
        public const string KeyStartLeft = "start-left";
        public const string KeyStartRight = "start-right";
        public const string KeyEndLeft = "end-left";
        public const string KeyEndRight = "end-right";
        public const string KeyStitchMaps = "stitch-maps";
        public const string KeyEnableTimestampSync = "enable-timestamp-sync";
        public const string KeyColorMatch = "color-match";
        public const string KeyConfig = "config";
        /// <summary>
        /// The version key is never stored in a document. ReadDocument pulls it out into
        /// fileVersion, and WriteDocument stamps the current application version under it on every
        /// save.
        /// </summary>
        public const string KeyFileVersion = "version";
        public const string KeySport = "sport";
        public const string KeyOutput = "output";
        public const string KeyOutputResolution = "output-resolution";
        public const string KeyVideoEncoder = "video-encoder";
        public const string KeyVideoBitrate = "video-bitrate";
        public const string KeyDisableAudio = "disable-audio";
        public const string KeyEncodeOptions = "encode-options";
        public const string KeyDirectStreaming = "direct-streaming";
        public const string KeyAllowFrameDrop = "allow-frame-drop";
        public const string KeyVideoSnapshot = "video-snapshot";
        public const string KeyKeypointModel = "keypoint-model";
        public const string KeyBallModel = "ball-model";
        public const string KeyBallImgWidth = "ball-img-width";
        public const string KeyBallConfidence = "ball-confidence";
        public const string KeyDetectInterval = "detect-interval";
        public const string KeyExecutionProvider = "execution-provider";
        public const string KeyBufferSeconds = "buffer-seconds";
        public const string KeyFieldPolygon = "field-polygon";
        public const string KeyDisableCameraRotation = "disable-camera-rotation";
        public const string KeyCameraHfov = "camera-hfov";
        public const string KeyCameraVfov = "camera-vfov";
        public const string KeyCameraPitch = "camera-pitch";
        public const string KeyCameraRoll = "camera-roll";
        public const string KeyRenderThreads = "render-threads";
        public const string KeyTrackSmoothing = "track-smoothing";
        public const string KeyEnableTrackingLog = "enable-tracking-log";
        public const string KeyMinZoom = "min-zoom";
        public const string KeyMaxZoom = "max-zoom";
        public const string KeyFixedView = "fixed-view";
        public const string KeyOverlayIcon = "overlay-icon";
        public const string KeyOverlayScale = "overlay-scale";
        public const string KeyHelp = "help";
        public const string KeyHelpDev = "help-dev";
        public const string KeyDevFlags = "dev-flags";
        public const string KeyDisableOnceWatermark = "disable-once-watermark";
        public const string KeyInternalPixelFormat = "internal-pix-fmt";
        public const string KeyPreviewFrame = "preview-frame";
        public const string KeyWinMlDownload = "winml-download";

        /// <summary>
        /// Holds every key constant except the version key, compared case-insensitively. It is the
        /// accepted key set for run configs and the base from which GuiSettingsKeys and the
        /// advanced keys are derived. Passed as the dirty set, it also makes SaveRunConfig emit
        /// every setting.
        /// </summary>
        private static readonly HashSet<string> RunConfigKeys = new(new[]
        {
            KeyMode,
            KeyInput,
            KeyStart,
            KeyEnd,
            KeyInputLeft,
            KeyInputRight,
            KeyStartLeft,
            KeyStartRight,
            KeyEndLeft,
            KeyEndRight,
            KeyStitchMaps,
            KeyEnableTimestampSync,
            KeyColorMatch,
            KeyConfig,
            KeySport,
            KeyOutput,
            KeyOutputResolution,
            KeyVideoEncoder,
            KeyVideoBitrate,
            KeyDisableAudio,
            KeyEncodeOptions,
            KeyDirectStreaming,
            KeyVideoSnapshot,
            KeyKeypointModel,
            KeyBallModel,
            KeyBallImgWidth,
            KeyBallConfidence,
            KeyDetectInterval,
            KeyExecutionProvider,
            KeyBufferSeconds,
            KeyAllowFrameDrop,
            KeyFieldPolygon,
            KeyDisableCameraRotation,
            KeyCameraHfov,
            KeyCameraVfov,
            KeyCameraPitch,
            KeyCameraRoll,
            KeyRenderThreads,
            KeyTrackSmoothing,
            KeyEnableTrackingLog,
            KeyMinZoom,
            KeyMaxZoom,
            KeyFixedView,
            KeyOverlayIcon,
            KeyOverlayScale,
            KeyHelp,
            KeyHelpDev,
            KeyDevFlags,
            KeyDisableOnceWatermark,
            KeyInternalPixelFormat,
            KeyPreviewFrame,
            KeyWinMlDownload,
        }, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Keys that steer the program rather than the pipeline. They are excluded from GUI
        /// settings files and are never counted as advanced.
        /// </summary>
        private static readonly HashSet<string> MetaKeys = new(new[]
        {
            KeyHelp,
            KeyHelpDev,
            KeyWinMlDownload,
            KeyConfig,
        }, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Keys that have their own GUI control. IsAdvancedKey treats any other run-config key that
        /// is not a meta key as advanced. When advanced keys are not accepted,
        /// LoadGuiSettingsConfig keeps only these.
        /// </summary>
        private static readonly HashSet<string> GuiControlledKeys = new(new[]
        {
            KeyMode,
            KeySport,
            KeyOutput,
            KeyOutputResolution,
            KeyVideoBitrate,
            KeyVideoEncoder,
            KeyDisableAudio,
            KeyOverlayIcon,
            KeyFieldPolygon,
            KeyMinZoom,
            KeyMaxZoom,
            KeyFixedView,
            KeyCameraHfov,
            KeyCameraPitch,
            KeyCameraRoll,
            KeyDisableCameraRotation,
            KeyStitchMaps,
            KeyVideoSnapshot,
            KeyEnableTimestampSync,
            KeyStart,
            KeyEnd,
            KeyStartLeft,
            KeyStartRight,
            KeyEndLeft,
            KeyEndRight,
            KeyInput,
            KeyInputLeft,
            KeyInputRight,
        }, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// RunConfigKeys minus MetaKeys, so it must be initialized after both. It is the key set
        /// allowed in a GUI settings file and the filter applied when such a file is loaded.
        /// </summary>
        private static readonly HashSet<string> GuiSettingsKeys = new(RunConfigKeys.Where(key => !MetaKeys.Contains(key)), StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Keys that describe a particular source video: the input paths and trim times.
        /// LoadGuiSettingsConfig strips them first, so loading a settings file never replaces the
        /// current sources or their ranges.
        /// </summary>
        public static readonly IReadOnlySet<string> SourceBoundKeys = new HashSet<string>(new[]
        {
            KeyInput,
            KeyInputLeft,
            KeyInputRight,
            KeyStart,
            KeyEnd,
            KeyStartLeft,
            KeyStartRight,
            KeyEndLeft,
            KeyEndRight,
        }, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Flags whose meaning is their mere presence. A JSON true becomes a value-less entry and a
        /// JSON false adds nothing. When a GUI settings file gives one of these flags a value, the
        /// loader reports it as ignored.
        /// </summary>
        private static readonly HashSet<string> PresenceOnlyKeys = new(new[]
        {
            KeyDisableAudio,
            KeyDisableCameraRotation,
            KeyEnableTrackingLog,
            KeyEnableTimestampSync,
            KeyHelp,
            KeyHelpDev,
            KeyWinMlDownload,
            KeyDisableOnceWatermark,
        }, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Example: "  --Ball_Model " is trimmed, loses its leading dashes, has underscores turned
        /// into hyphens and is lower-cased, giving "ball-model". A null key throws.
        /// </summary>
        public static string NormalizeKey(string key) => key.Trim().TrimStart('-').Replace('_', '-').ToLowerInvariant();

        /// <summary>
        /// Records a changed setting so that CreateGuiSettingsDocument will emit it. Keys are
        /// normalized first, so "Video_Bitrate" and "--video-bitrate" mark the same entry even in a
        /// set with an ordinal comparer.
        /// </summary>
        public static void MarkDirty(ISet<string> dirtyKeys, string key)
        {
            ArgumentNullException.ThrowIfNull(dirtyKeys);
            dirtyKeys.Add(NormalizeKey(key));
        }

        /// <summary>
        /// Marks each key in turn. A null key throws from NormalizeKey, and any keys before it stay
        /// added.
        /// </summary>
        public static void MarkDirty(ISet<string> dirtyKeys, params string[] keys)
        {
            foreach (var key in keys) MarkDirty(dirtyKeys, key);
        }

        /// <summary>
        /// Normalizes the query the same way MarkDirty does, so a lookup matches whatever dashes,
        /// underscores or case the caller used. Works with any ISet, including the case-insensitive
        /// RunConfigKeys that SaveRunConfig passes.
        /// </summary>
        public static bool IsDirty(ISet<string> dirtyKeys, string key)
        {
            ArgumentNullException.ThrowIfNull(dirtyKeys);
            return dirtyKeys.Contains(NormalizeKey(key));
        }

        /// <summary>
        /// Reads tokens pairwise. Each token must start with "--", and the next token is its value
        /// unless it also starts with "--". Example: "--mode stitch --disable-audio --camera-pitch
        /// -5" gives mode=stitch, disable-audio with a null value and camera-pitch=-5, because a
        /// single dash does not mark a flag. A repeated flag adds another value rather than
        /// replacing the earlier one.
        /// </summary>
        public static PipelineSettingsDocument ParseFlagArguments(string[] args)
        {
            var flags = new PipelineSettingsDocument();

            for (var index = 0; index < args.Length; index++)
            {
                var token = args[index];
                if (!token.StartsWith("--", StringComparison.Ordinal))
                    throw new PipelineConfigException($"Invalid token '{token}'. Expected --<flag>.");

                // A token made only of dashes, such as "--" or "---", normalizes to an empty key
                // and is rejected just below.
                var key = NormalizeKey(token[2..]);
                if (string.IsNullOrWhiteSpace(key))
                    throw new PipelineConfigException("Empty flag name is not allowed.");

                // When a value is taken, index is advanced an extra step so the loop does not read
                // that value as the next flag.
                if (index + 1 < args.Length && !args[index + 1].StartsWith("--", StringComparison.Ordinal))
                {
                    flags.Add(key, args[index + 1]);
                    index++;
                }
                else
                    flags.Add(key);
            }

            return flags;
        }

        /// <summary>
        /// Reads the JSON file, then checks that every key belongs to the scope's known set before
        /// validating the values. Unknown keys are reported with the file path as context. Any
        /// failure propagates as an exception, and no document is returned.
        /// </summary>
        public static PipelineSettingsDocument LoadDocument(string path, PipelineSettingsConfigScope scope)
        {
            var document = ReadDocument(path, out _);
            PipelineSettingsValidator.ValidateKnownKeys(document, scope, $"config file '{path}'");
            PipelineSettingsValidator.ValidateConfig(document, scope);
            return document;
        }

        /// <summary>
        /// Parses a JSON object into a document. The version property is returned through
        /// fileVersion as text when it is a string or number, and as null otherwise; it is kept out
        /// of the document. A missing file, a root that is not an object and malformed JSON all end
        /// in a PipelineConfigException.
        /// </summary>
        private static PipelineSettingsDocument ReadDocument(string path, out string? fileVersion)
        {
            if (!File.Exists(path))
                throw new PipelineConfigException($"Config file '{path}' was not found.");

            var document = new PipelineSettingsDocument();
            fileVersion = null;
            try
            {
                // The whole file is read as text. Values are copied out as strings before the
                // JsonDocument is disposed at the end of the try block.
                using var json = JsonDocument.Parse(File.ReadAllText(path));
                if (json.RootElement.ValueKind != JsonValueKind.Object)
                    throw new PipelineConfigException("Config JSON must be an object.");

                foreach (var property in json.RootElement.EnumerateObject())
                {
                    // Property names are normalized, so a JSON key written as "Video_Bitrate"
                    // matches the "video-bitrate" constant.
                    var normalized = NormalizeKey(property.Name);
                    if (normalized == KeyFileVersion)
                        fileVersion = property.Value.ValueKind is JsonValueKind.String or JsonValueKind.Number
                            ? property.Value.ToString()
                            : null;
                    else
                        AddJsonPropertyValues(document, normalized, property.Value);
                }
            }
            catch (JsonException exception)
            {
                throw new PipelineConfigException($"Invalid config JSON: {exception.Message}");
            }

            return document;
        }

        /// <summary>
        /// Writes only the settings whose keys are marked dirty, so an untouched setting stays out
        /// of the file. The document is validated for the GUI settings scope first; if validation
        /// throws, nothing is written.
        /// </summary>
        public static void SaveGuiSettingsConfig(string path, PipelineOptions options, ISet<string> dirtyKeys)
        {
            ArgumentNullException.ThrowIfNull(options);
            ArgumentNullException.ThrowIfNull(dirtyKeys);
            var document = CreateGuiSettingsDocument(options, dirtyKeys);
            PipelineSettingsValidator.ValidateConfig(document, PipelineSettingsConfigScope.GuiSettingsConfig);
            WriteDocument(path, document);
        }

        /// <summary>
        /// Passing RunConfigKeys as the dirty set makes every setting count as changed.
        /// CreateGuiSettingsDocument emits no input paths, encode options or direct-streaming flag,
        /// so those are added here.
        /// </summary>
        public static void SaveRunConfig(string path, PipelineOptions options)
        {
            ArgumentNullException.ThrowIfNull(options);
            var document = CreateGuiSettingsDocument(options, RunConfigKeys);
            if (options.Mode == ProcessingMode.Stitch)
            {
                // Inputs are written only for the active mode: the left and right lists in stitch
                // mode, the single list otherwise. A list with several paths becomes several
                // values under one key.
                foreach (var input in options.LeftInput)
                    document.Add(KeyInputLeft, input);
                foreach (var input in options.RightInput)
                    document.Add(KeyInputRight, input);
            }
            else
            {
                foreach (var input in options.Input)
                    document.Add(KeyInput, input);
            }

            // Encoded as "key::value" pairs joined by ';', the text form ParseEncodeOptions reads.
            // For example, {preset: fast, crf: 23} becomes "preset::fast;crf::23".
            if (options.EncodeOptions is { Count: > 0 })
            {
                document.Add(KeyEncodeOptions, string.Join(';',
                    options.EncodeOptions.Select(pair => pair.Key + "::" + pair.Value)));
            }

            // Only a true value is written; when the option is false the key is left out.
            if (options.DirectStreaming)
                document.Add(KeyDirectStreaming, "true");

            PipelineSettingsValidator.ValidateConfig(document, PipelineSettingsConfigScope.RunConfig);
            WriteDocument(path, document);
        }

        /// <summary>
        /// Returns the entries that a GUI settings save would write for these dirty keys, in
        /// document order. Presence-only entries appear with an empty string as their value. A null
        /// dirtyKeys throws inside CreateGuiSettingsDocument.
        /// </summary>
        public static IReadOnlyList<(string Key, string Value)> DescribeSettings(PipelineOptions options, ISet<string> dirtyKeys)
        {
            ArgumentNullException.ThrowIfNull(options);
            var result = new List<(string, string)>();
            result.AddRange(CreateGuiSettingsDocument(options, dirtyKeys)
                .GetEntries()
                .Select(entry => (entry.Key, entry.Value ?? string.Empty)));
            return result;
        }

        /// <summary>
        /// Applies a GUI settings file onto currentOptions, which is changed in place and returned
        /// inside the result. Source-bound keys are dropped first. Unknown keys, and presence-only
        /// keys that carry a value, are reported as ignored. Advanced keys are skipped when
        /// acceptAdvanced is false. Each remaining key is then tried on its own, so one bad value
        /// does not block the others.
        /// </summary>
        public static PipelineSettingsLoadResult LoadGuiSettingsConfig(string path, PipelineOptions currentOptions, bool acceptAdvanced = true)
        {
            ArgumentNullException.ThrowIfNull(currentOptions);
            var document = ExcludeKeys(ReadDocument(path, out var fileVersion), SourceBoundKeys);
            var ignoredKeys = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            var filteredDocument = new PipelineSettingsDocument();
            foreach (var (key, value) in document.GetEntries())
            {
                // A presence-only key must arrive with a null value, which AddJsonPropertyValues
                // produces only from JSON true. For example, "disable-audio": "yes" is listed as
                // ignored.
                if (!GuiSettingsKeys.Contains(key) ||
                    (value is not null && PresenceOnlyKeys.Contains(key)))
                {
                    ignoredKeys.Add(key);
                }
                else if (acceptAdvanced || GuiControlledKeys.Contains(key))
                {
                    filteredDocument.Add(key, value);
                }
            }

            ProcessingMode mode;
            // A mode value that cannot be parsed is not fatal here. The mode key is reported as
            // ignored and removed, and the current mode is used for the remaining keys. When no
            // mode is given, ResolveMode may still pick stitch because stitch-only keys are
            // present.
            try { mode = ResolveMode(filteredDocument, currentOptions.Mode); }
            catch (PipelineConfigException)
            {
                ignoredKeys.Add(KeyMode);
                filteredDocument = ExcludeKeys(filteredDocument, new HashSet<string> { KeyMode });
                mode = currentOptions.Mode;
            }
            var appliedDocument = new PipelineSettingsDocument();
            // All values of one key are built alone into fresh options for the resolved mode, and
            // if that throws, the whole key is ignored. Example: with an explicit "mode": "basic",
            // a "color-match" entry makes ApplyBasicFlags throw and is ignored. "video-bitrate":
            // "fast" fails TryParseBitrate and is ignored as well, while the other keys are still
            // applied.
            foreach (var group in filteredDocument.GetEntries().GroupBy(entry => entry.Key, StringComparer.OrdinalIgnoreCase))
            {
                var group_document = new PipelineSettingsDocument();
                foreach (var (key, value) in group) group_document.Add(key, value);
                try { BuildOptions(mode, group_document, requireInputs: false); }
                catch (PipelineConfigException) { ignoredKeys.Add(group.Key); continue; }
                foreach (var (key, value) in group) appliedDocument.Add(key, value);
            }
            // Keys that pass on their own are then validated together. If the validator rejects
            // the combination, it throws here, before currentOptions is changed.
            PipelineSettingsValidator.ValidateConfig(BuildOptions(mode, appliedDocument, requireInputs: false));

            // Mode defaults are applied before the file's keys, so the loaded values override the
            // defaults rather than the reverse.
            if (mode != currentOptions.Mode)
                currentOptions.ApplyModeDefaults(mode);
            ApplyFlags(currentOptions, mode, appliedDocument, requireInputs: false);

            // The advanced keys are sorted case-insensitively so that callers get a stable order
            // to report.
            var loadedKeys = new HashSet<string>(appliedDocument.Keys, StringComparer.OrdinalIgnoreCase);
            var advancedKeys = loadedKeys
                .Where(IsAdvancedKey)
                .OrderBy(key => key, StringComparer.OrdinalIgnoreCase)
                .ToList();
            return new PipelineSettingsLoadResult(
                currentOptions,
                loadedKeys,
                appliedDocument,
                [.. ignoredKeys],
                advancedKeys,
                fileVersion);
        }

        /// <summary>
        /// Unlike ResolveMode, this requires the mode to be given explicitly, and it requires
        /// inputs. A run with no input paths for the chosen mode fails before any options are
        /// returned.
        /// </summary>
        public static ProcessingStartRequest BuildRunRequest(PipelineSettingsDocument flags)
        {
            var mode = ParseMode(GetRequired(flags, KeyMode));
            return new ProcessingStartRequest
            {
                Options = BuildOptions(mode, flags, requireInputs: true),
            };
        }

        public static PipelineSettingsDocument Merge(PipelineSettingsDocument fromConfig, PipelineSettingsDocument fromCli)
            => PipelineSettingsDocument.Merge(fromConfig, fromCli);

        /// <summary>
        /// Turns each entry back into one flag token: "--key" for a value-less entry and
        /// "--key=value" otherwise. A key with several values yields one token per value.
        /// </summary>
        public static IEnumerable<string> FormatFlags(PipelineSettingsDocument flags)
        {
            foreach (var (key, value) in flags.GetEntries())
                yield return value is null ? "--" + key : "--" + key + "=" + value;
        }

        /// <summary>
        /// Picks the last value that is not null, empty or whitespace, so later entries win.
        /// Example: values "a", "", "b" give "b"; values "a" and null give "a". An absent key, or
        /// one with only blank values, gives null.
        /// </summary>
        public static string? GetOptional(PipelineSettingsDocument flags, string key)
        {
            var values = flags.GetValues(key);
            if (values == null) return null;
            for (var index = values.Count - 1; index >= 0; index--)
                if (!string.IsNullOrWhiteSpace(values[index])) return values[index];
            return null;
        }

        /// <summary>
        /// GUI settings files accept only GuiSettingsKeys; any other scope uses the full run-config
        /// set.
        /// </summary>
        internal static HashSet<string> GetKnownKeys(PipelineSettingsConfigScope scope)
            => scope == PipelineSettingsConfigScope.GuiSettingsConfig ? GuiSettingsKeys : RunConfigKeys;

        /// <summary>
        /// Both helpers normalize the key first, so callers may pass raw flag text.
        /// </summary>
        internal static bool IsPresenceOnlyKey(string key)
            => PresenceOnlyKeys.Contains(NormalizeKey(key));

        public static bool IsGuiControlledKey(string key) => GuiControlledKeys.Contains(NormalizeKey(key));

        /// <summary>
        /// Advanced means a run-config key that has no GUI control and is not a meta key. For
        /// example, "camera-vfov" and "render-threads" are advanced, while "camera-hfov" and "help"
        /// are not.
        /// </summary>
        public static bool IsAdvancedKey(string key)
        {
            var normalized = NormalizeKey(key);
            return RunConfigKeys.Contains(normalized) &&
                   !GuiControlledKeys.Contains(normalized) &&
                   !MetaKeys.Contains(normalized);
        }

        /// <summary>
        /// Starts from the mode's factory options, so any setting absent from flags keeps that
        /// default, and then applies flags on top. With requireInputs false, a settings document
        /// without input paths still builds.
        /// </summary>
        internal static PipelineOptions BuildOptions(ProcessingMode mode, PipelineSettingsDocument flags, bool requireInputs)
        {
            var options = mode == ProcessingMode.Stitch ? PipelineOptions.CreateStitch() : PipelineOptions.CreateBasic();
            ApplyFlags(options, mode, flags, requireInputs);
            return options;
        }

        /// <summary>
        /// Common keys are applied first in both modes. The mode-specific step then rejects keys
        /// that belong to the other mode.
        /// </summary>
        private static void ApplyFlags(PipelineOptions options, ProcessingMode mode, PipelineSettingsDocument flags, bool requireInputs)
        {
            ApplyCommonFlags(flags, options);
            if (mode == ProcessingMode.Stitch)
                ApplyStitchFlags(flags, options, requireInputs);
            else
                ApplyBasicFlags(flags, options, requireInputs);
        }

        /// <summary>
        /// A key with only blank values counts as missing, because GetOptional skips blank values.
        /// </summary>
        internal static string GetRequired(PipelineSettingsDocument flags, string key)
        {
            var value = GetOptional(flags, key);
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new PipelineConfigException($"Missing required flag --{key}.");
            }

            return value;
        }

        /// <summary>
        /// An absent key, or one with only blank values, returns false and leaves the caller's
        /// value alone. Text present but not an integer throws. With invariant parsing, "1.5" and
        /// "1,000" are both rejected.
        /// </summary>
        internal static bool TryGetInt(PipelineSettingsDocument flags, string key, out int parsed)
        {
            var raw = GetOptional(flags, key);
            if (raw == null)
            {
                parsed = default;
                return false;
            }

            if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
            {
                throw new PipelineConfigException($"Flag --{key} expects an integer value.");
            }

            return true;
        }

        /// <summary>
        /// Float style with the invariant culture accepts "0.5", "-2" and "1e-3" but rejects "0,5".
        /// Absent or blank values return false, as in TryGetInt.
        /// </summary>
        internal static bool TryGetDouble(PipelineSettingsDocument flags, string key, out double parsed)
        {
            var raw = GetOptional(flags, key);
            if (raw == null)
            {
                parsed = default;
                return false;
            }

            if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
            {
                throw new PipelineConfigException($"Flag --{key} expects a number.");
            }

            return true;
        }

        /// <summary>
        /// Unlike the number readers, a key that is present with only blank or null values is an
        /// error here. A bare "--direct-streaming" therefore throws rather than meaning true. After
        /// trimming and lower-casing, the accepted values are true, false, 1 and 0.
        /// </summary>
        internal static bool TryGetBool(PipelineSettingsDocument flags, string key, out bool parsed)
        {
            var raw = GetOptional(flags, key);
            if (raw == null)
            {
                if (flags.Contains(key)) throw new PipelineConfigException($"Flag --{key} expects true/false or 0/1.");
                parsed = default;
                return false;
            }

            switch (raw.Trim().ToLowerInvariant())
            {
                case "1":
                case "true":
                    parsed = true;
                    return true;
                case "0":
                case "false":
                    parsed = false;
                    return true;
                default:
                    throw new PipelineConfigException($"Flag --{key} expects true/false or 0/1.");
            }
        }

        /// <summary>
        /// Copies entries in order, skipping any whose normalized key is in excludedKeys. Lookups
        /// use the comparer of the excluded set, and the kept keys keep their original spelling.
        /// </summary>
        private static PipelineSettingsDocument ExcludeKeys(
            PipelineSettingsDocument document,
            IReadOnlySet<string> excludedKeys)
        {
            var filtered = new PipelineSettingsDocument();
            foreach (var (key, value) in document.GetEntries())
            {
                if (!excludedKeys.Contains(NormalizeKey(key)))
                    filtered.Add(key, value);
            }
            return filtered;
        }

        /// <summary>
        /// Emits one entry for each dirty key that has something to record. Optional values that
        /// are unset or blank are skipped. Presence-only flags are added only when their option is
        /// in the state the flag name describes, for example disable-audio when audio is off.
        /// Mode-specific keys are written only for the matching mode, and input paths are never
        /// written here.
        /// </summary>
        private static PipelineSettingsDocument CreateGuiSettingsDocument(PipelineOptions options, ISet<string> dirtyKeys)
        {
            ArgumentNullException.ThrowIfNull(dirtyKeys);
            var document = new PipelineSettingsDocument();
            if (IsDirty(dirtyKeys, KeyMode))
                document.Add(KeyMode, options.Mode == ProcessingMode.Stitch ? "stitch" : "basic");
            if (IsDirty(dirtyKeys, KeySport))
                document.Add(KeySport, FormatSport(options.Sport));
            if (IsDirty(dirtyKeys, KeyFieldPolygon) && options.FieldPolygonPoints is { Count: > 0 })
                document.Add(KeyFieldPolygon, FormatPolygon(options.FieldPolygonPoints));
            if (IsDirty(dirtyKeys, KeyDisableCameraRotation) && !options.EnableAutoCameraAlignment)
                document.Add(KeyDisableCameraRotation);
            if (IsDirty(dirtyKeys, KeyMinZoom) && options.MinZoomFactor.HasValue)
                document.Add(KeyMinZoom, FormatDouble(options.MinZoomFactor.Value));
            if (IsDirty(dirtyKeys, KeyMaxZoom) && options.MaxZoomFactor.HasValue)
                document.Add(KeyMaxZoom, FormatDouble(options.MaxZoomFactor.Value));
            // The fixed view target is a single point written in the polygon format, so (0.5,
            // 0.25) becomes "0.5,0.25". ApplyCommonFlags reads it back through ParsePolygon and
            // requires exactly one point.
            if (IsDirty(dirtyKeys, KeyFixedView) && options.FixedViewTarget is { } fixedViewTarget)
                document.Add(KeyFixedView, FormatPolygon(new[] { fixedViewTarget }));
            if (IsDirty(dirtyKeys, KeyOutput) && !string.IsNullOrWhiteSpace(options.OutputPath))
                document.Add(KeyOutput, options.OutputPath);
            // Always written as explicit dimensions such as "1920x1080", never as an alias like
            // 1080p.
            if (IsDirty(dirtyKeys, KeyOutputResolution))
                document.Add(KeyOutputResolution, $"{options.OutputWidth}x{options.OutputHeight}");
            if (IsDirty(dirtyKeys, KeyVideoBitrate))
                document.Add(KeyVideoBitrate, options.VideoBitrate.ToString(CultureInfo.InvariantCulture));
            if (IsDirty(dirtyKeys, KeyVideoEncoder) && !string.IsNullOrWhiteSpace(options.VideoCodecName))
                document.Add(KeyVideoEncoder, options.VideoCodecName);
            if (IsDirty(dirtyKeys, KeyDisableAudio) && !options.EnableAudio)
                document.Add(KeyDisableAudio);
            if (IsDirty(dirtyKeys, KeyKeypointModel) && !string.IsNullOrWhiteSpace(options.KeypointDetectorModelPath))
                document.Add(KeyKeypointModel, options.KeypointDetectorModelPath);
            if (IsDirty(dirtyKeys, KeyBallModel) && !string.IsNullOrWhiteSpace(options.BallDetectorModelPath))
                document.Add(KeyBallModel, options.BallDetectorModelPath);
            if (IsDirty(dirtyKeys, KeyBallImgWidth))
                document.Add(KeyBallImgWidth, options.BallDetectorResizeWidth.ToString(CultureInfo.InvariantCulture));
            if (IsDirty(dirtyKeys, KeyBallConfidence))
                document.Add(KeyBallConfidence, FormatDouble(options.DetectorConfidenceThreshold));
            if (IsDirty(dirtyKeys, KeyDetectInterval))
                document.Add(KeyDetectInterval, FormatDouble(options.DetectIntervalSeconds));
            // Nothing is written when no provider is set. The helper throws when more than one
            // provider is set, or one whose name it cannot map.
            if (IsDirty(dirtyKeys, KeyExecutionProvider) &&
                TryFormatExecutionProvider(options.DetectExecutionProviders, out var executionProvider))
                document.Add(KeyExecutionProvider, executionProvider);
            if (IsDirty(dirtyKeys, KeyBufferSeconds))
                document.Add(KeyBufferSeconds, FormatDouble(options.FrameBufferSeconds));
            if (IsDirty(dirtyKeys, KeyAllowFrameDrop))
                document.Add(KeyAllowFrameDrop, options.AllowFrameDrop ? "true" : "false");
            if (IsDirty(dirtyKeys, KeyStitchMaps) && options.Mode == ProcessingMode.Stitch &&
                !string.IsNullOrWhiteSpace(options.StitchMapsPath))
            {
                document.Add(KeyStitchMaps, options.StitchMapsPath);
            }
            if (IsDirty(dirtyKeys, KeyEnableTimestampSync) &&
                options.Mode == ProcessingMode.Stitch && options.EnableStitchTimestampSync)
            {
                document.Add(KeyEnableTimestampSync);
            }
            if (IsDirty(dirtyKeys, KeyColorMatch) && options.Mode == ProcessingMode.Stitch)
                document.Add(KeyColorMatch, options.ColorMatch ? "true" : "false");
            if (IsDirty(dirtyKeys, KeyVideoSnapshot) && !string.IsNullOrWhiteSpace(options.VideoSnapshotPath))
                document.Add(KeyVideoSnapshot, options.VideoSnapshotPath);
            if (IsDirty(dirtyKeys, KeyPreviewFrame) && !string.IsNullOrWhiteSpace(options.PreviewFramePath))
                document.Add(KeyPreviewFrame, options.PreviewFramePath);
            // Trim times for a single source are written only in basic mode, and the left and
            // right pairs only in stitch mode, matching the keys each mode's apply step accepts.
            if (IsDirty(dirtyKeys, KeyStart) && options.Mode == ProcessingMode.Basic && options.VideoStartTime.HasValue)
                document.Add(KeyStart, FormatDouble(options.VideoStartTime.Value));
            if (IsDirty(dirtyKeys, KeyEnd) && options.Mode == ProcessingMode.Basic && options.VideoEndTime.HasValue)
                document.Add(KeyEnd, FormatDouble(options.VideoEndTime.Value));
            if (IsDirty(dirtyKeys, KeyStartLeft) && options.Mode == ProcessingMode.Stitch && options.LeftVideoStartTime.HasValue)
                document.Add(KeyStartLeft, FormatDouble(options.LeftVideoStartTime.Value));
            if (IsDirty(dirtyKeys, KeyStartRight) && options.Mode == ProcessingMode.Stitch && options.RightVideoStartTime.HasValue)
                document.Add(KeyStartRight, FormatDouble(options.RightVideoStartTime.Value));
            if (IsDirty(dirtyKeys, KeyEndLeft) && options.Mode == ProcessingMode.Stitch && options.LeftVideoEndTime.HasValue)
                document.Add(KeyEndLeft, FormatDouble(options.LeftVideoEndTime.Value));
            if (IsDirty(dirtyKeys, KeyEndRight) && options.Mode == ProcessingMode.Stitch && options.RightVideoEndTime.HasValue)
                document.Add(KeyEndRight, FormatDouble(options.RightVideoEndTime.Value));
            if (IsDirty(dirtyKeys, KeyCameraHfov) && options.CameraTextureHorizontalFovDegrees.HasValue)
                document.Add(KeyCameraHfov, FormatDouble(options.CameraTextureHorizontalFovDegrees.Value));
            if (IsDirty(dirtyKeys, KeyCameraPitch) && options.CameraPitchDegrees.HasValue)
                document.Add(KeyCameraPitch, FormatDouble(options.CameraPitchDegrees.Value));
            if (IsDirty(dirtyKeys, KeyCameraRoll) && options.CameraRollDegrees.HasValue)
                document.Add(KeyCameraRoll, FormatDouble(options.CameraRollDegrees.Value));
            if (IsDirty(dirtyKeys, KeyCameraVfov) && options.CameraTextureVerticalFovDegrees.HasValue)
                document.Add(KeyCameraVfov, FormatDouble(options.CameraTextureVerticalFovDegrees.Value));
            if (IsDirty(dirtyKeys, KeyRenderThreads))
                document.Add(KeyRenderThreads, options.RenderThreads.ToString(CultureInfo.InvariantCulture));
            if (IsDirty(dirtyKeys, KeyTrackSmoothing))
                document.Add(KeyTrackSmoothing, FormatDouble(options.TrackSmoothingFactor));
            if (IsDirty(dirtyKeys, KeyEnableTrackingLog) && options.LogTracking)
                document.Add(KeyEnableTrackingLog);
            if (IsDirty(dirtyKeys, KeyOverlayIcon) && !string.IsNullOrWhiteSpace(options.IconPath))
                document.Add(KeyOverlayIcon, options.IconPath);
            if (IsDirty(dirtyKeys, KeyOverlayScale))
                document.Add(KeyOverlayScale, FormatDouble(options.IconNormalizedWidth));
            // Three characters, each '0' or '1', in the order ApplyDeveloperFlags reads them.
            if (IsDirty(dirtyKeys, KeyDevFlags))
                document.Add(KeyDevFlags, FormatDeveloperFlags(options));
            if (IsDirty(dirtyKeys, KeyDisableOnceWatermark) && !options.EnableWatermark)
                document.Add(KeyDisableOnceWatermark);
            if (IsDirty(dirtyKeys, KeyInternalPixelFormat))
                document.Add(KeyInternalPixelFormat, PixelFormatCodec.ToString(options.InternalPixelFormat));
            return document;
        }

        /// <summary>
        /// Each setting changes only when its key is present with a usable value, so absent keys
        /// leave the option untouched; this is what lets LoadGuiSettingsConfig lay a file over the
        /// current options. Presence-only keys are tested with Contains, so they take effect
        /// whatever value they carry. A bad value for any other key throws, and settings applied
        /// before that key stay applied.
        /// </summary>
        private static void ApplyCommonFlags(PipelineSettingsDocument flags, PipelineOptions options)
        {
            if (GetOptional(flags, KeySport) is { } sport)
                options.Sport = ParseSport(sport);
            if (GetOptional(flags, KeyOutput) is { } output)
                options.OutputPath = output;
            if (TryParseOutputResolution(GetOptional(flags, KeyOutputResolution), out var resolution))
            {
                options.OutputWidth = resolution.Width;
                options.OutputHeight = resolution.Height;
            }

            if (GetOptional(flags, KeyVideoEncoder) is { } encoder)
                options.VideoCodecName = encoder;

            if (TryParseBitrate(GetOptional(flags, KeyVideoBitrate), out var bitrate))
                options.VideoBitrate = bitrate;
            if (flags.Contains(KeyDisableAudio))
                options.EnableAudio = false;

            // The parsed dictionary replaces any earlier encode options as a whole; the two are
            // not merged.
            if (GetOptional(flags, KeyEncodeOptions) is { } encodeOptions)
                options.EncodeOptions = ParseEncodeOptions(encodeOptions);
            if (TryGetBool(flags, KeyDirectStreaming, out var directStreaming))
                options.DirectStreaming = directStreaming;

            if (GetOptional(flags, KeyVideoSnapshot) is { } snapshotPath)
                options.VideoSnapshotPath = snapshotPath;
            if (GetOptional(flags, KeyPreviewFrame) is { } previewFrame)
                options.PreviewFramePath = previewFrame;

            if (GetOptional(flags, KeyFieldPolygon) is { } fieldPolygon)
                options.FieldPolygonPoints = ParsePolygon(fieldPolygon);
            if (flags.Contains(KeyDisableCameraRotation))
                options.EnableAutoCameraAlignment = false;
            if (TryGetDouble(flags, KeyMinZoom, out var minimumZoom))
                options.MinZoomFactor = minimumZoom;
            if (TryGetDouble(flags, KeyMaxZoom, out var maximumZoom))
                options.MaxZoomFactor = maximumZoom;
            if (GetOptional(flags, KeyFixedView) is { } fixedView)
            {
                // ParsePolygon cannot return null here, because GetOptional yields only non-blank
                // text. Text holding two points, such as "0.5,0.5;0.2,0.2", throws.
                options.FixedViewTarget = ParsePolygon(fixedView, KeyFixedView) is { Count: 1 } target
                    ? target[0]
                    : throw new PipelineConfigException("Flag --fixed-view expects a single 'u,v' point.");
            }
            if (GetOptional(flags, KeyStitchMaps) is { } stitchMaps)
                options.StitchMapsPath = stitchMaps;
            if (GetOptional(flags, KeyOverlayIcon) is { } iconPath)
                options.IconPath = iconPath;
            if (TryGetDouble(flags, KeyOverlayScale, out var overlayScale))
                options.IconNormalizedWidth = overlayScale;

            if (GetOptional(flags, KeyKeypointModel) is { } keypointModel)
                options.KeypointDetectorModelPath = keypointModel;

            if (GetOptional(flags, KeyBallModel) is { } ballModel)
                options.BallDetectorModelPath = ballModel;

            if (TryGetInt(flags, KeyBallImgWidth, out var ballWidth))
                options.BallDetectorResizeWidth = ballWidth;

            if (TryGetDouble(flags, KeyBallConfidence, out var confidence))
                options.DetectorConfidenceThreshold = confidence;

            if (TryGetDouble(flags, KeyDetectInterval, out var detectInterval))
                options.DetectIntervalSeconds = detectInterval;

            // "auto" parses to null, so it leaves any provider already in the options as it is
            // rather than clearing it.
            if (ParseExecutionProvider(GetOptional(flags, KeyExecutionProvider)) is { } executionProviders)
                options.DetectExecutionProviders = executionProviders;

            if (TryGetDouble(flags, KeyBufferSeconds, out var bufferSeconds))
                options.FrameBufferSeconds = bufferSeconds;

            if (TryGetBool(flags, KeyAllowFrameDrop, out var allowFrameDrop))
                options.AllowFrameDrop = allowFrameDrop;

            if (TryGetDouble(flags, KeyCameraHfov, out var textureHfov))
                options.CameraTextureHorizontalFovDegrees = textureHfov;

            if (TryGetDouble(flags, KeyCameraVfov, out var textureVfov))
                options.CameraTextureVerticalFovDegrees = textureVfov;

            if (TryGetDouble(flags, KeyCameraPitch, out var cameraPitch))
                options.CameraPitchDegrees = cameraPitch;

            if (TryGetDouble(flags, KeyCameraRoll, out var cameraRoll))
                options.CameraRollDegrees = cameraRoll;

            if (TryGetInt(flags, KeyRenderThreads, out var renderThreads))
                options.RenderThreads = renderThreads;

            if (TryGetDouble(flags, KeyTrackSmoothing, out var trackSmoothing))
                options.TrackSmoothingFactor = trackSmoothing;

            if (flags.Contains(KeyEnableTrackingLog))
                options.LogTracking = true;

            // A bare "--dev-flags" with no value counts as "", which turns all three developer
            // options off.
            if (flags.Contains(KeyDevFlags))
                ApplyDeveloperFlags(options, GetOptional(flags, KeyDevFlags) ?? string.Empty);

            if (flags.Contains(KeyDisableOnceWatermark))
                options.EnableWatermark = false;

            if (TryParseInternalPixelFormat(GetOptional(flags, KeyInternalPixelFormat), out var internalPixelFormat))
                options.InternalPixelFormat = internalPixelFormat;
        }

        /// <summary>
        /// Reads each character by position: '1' enables the option, and any other character or a
        /// missing position disables it. Example: "101" enables the Chrome trace and the mock ball
        /// dropout but not the debug overlay, and "1" enables only the trace. Characters after the
        /// third are ignored.
        /// </summary>
        private static void ApplyDeveloperFlags(PipelineOptions options, string devFlags)
        {
            options.EnableChromeTrace = devFlags.Length >= 1 && devFlags[0] == '1';
            options.EnableDebugDrawOverlay = devFlags.Length >= 2 && devFlags[1] == '1';
            options.EnableMockBallDropout = devFlags.Length >= 3 && devFlags[2] == '1';
        }

        private static string FormatDeveloperFlags(PipelineOptions options)
            => string.Create(CultureInfo.InvariantCulture,
                $"{(options.EnableChromeTrace ? '1' : '0')}{(options.EnableDebugDrawOverlay ? '1' : '0')}{(options.EnableMockBallDropout ? '1' : '0')}");

        /// <summary>
        /// Stitch-only keys are rejected when merely present, even without a value. The input list
        /// replaces the current one only when it holds at least one path, so with requireInputs
        /// false the existing inputs stay when none are given.
        /// </summary>
        private static void ApplyBasicFlags(PipelineSettingsDocument flags, PipelineOptions options, bool requireInputs)
        {
            if (flags.Contains(KeyEnableTimestampSync))
                throw new PipelineConfigException("Flag --enable-timestamp-sync is valid only for stitch mode.");
            if (flags.Contains(KeyColorMatch))
                throw new PipelineConfigException("Flag --color-match is valid only for stitch mode.");
            foreach (var key in new[] { KeyStartLeft, KeyStartRight, KeyEndLeft, KeyEndRight })
            {
                if (flags.Contains(key))
                    throw new PipelineConfigException($"Flag --{key} is valid only for stitch mode.");
            }

            var inputs = GetInputList(flags, KeyInput, requireInputs);
            if (inputs.Count > 0)
                options.Input = inputs;

            if (TryGetDouble(flags, KeyStart, out var start))
            {
                options.VideoStartTime = start;
            }

            if (TryGetDouble(flags, KeyEnd, out var end))
            {
                options.VideoEndTime = end;
            }
        }

        /// <summary>
        /// Mirrors ApplyBasicFlags. Timestamp sync is turned on by presence alone, color match
        /// needs an explicit boolean, and the basic start and end keys are rejected. The left and
        /// right lists are checked separately, left first, so with requireInputs set each side
        /// needs at least one path.
        /// </summary>
        private static void ApplyStitchFlags(PipelineSettingsDocument flags, PipelineOptions options, bool requireInputs)
        {
            if (flags.Contains(KeyEnableTimestampSync))
                options.EnableStitchTimestampSync = true;
            if (TryGetBool(flags, KeyColorMatch, out var colorMatch))
                options.ColorMatch = colorMatch;

            foreach (var key in new[] { KeyStart, KeyEnd })
            {
                if (flags.Contains(key))
                    throw new PipelineConfigException($"Flag --{key} is valid only for basic mode; use --{KeyStartLeft}/--{KeyStartRight} and --{KeyEndLeft}/--{KeyEndRight}.");
            }

            var inputLeft = GetInputList(flags, KeyInputLeft, requireInputs);
            if (inputLeft.Count > 0)
                options.LeftInput = inputLeft;

            var inputRight = GetInputList(flags, KeyInputRight, requireInputs);
            if (inputRight.Count > 0)
                options.RightInput = inputRight;

            if (TryGetDouble(flags, KeyStartLeft, out var startLeft))
                options.LeftVideoStartTime = startLeft;
            if (TryGetDouble(flags, KeyStartRight, out var startRight))
                options.RightVideoStartTime = startRight;
            if (TryGetDouble(flags, KeyEndLeft, out var endLeft))
                options.LeftVideoEndTime = endLeft;
            if (TryGetDouble(flags, KeyEndRight, out var endRight))
                options.RightVideoEndTime = endRight;
        }

        /// <summary>
        /// Collects paths from every value of the key, in order. Each value is split on
        /// PathSeparator and empty pieces are dropped; for example, values "a.mp4;;b.mp4" and
        /// "c.mp4" give three paths. It throws only when inputs are required and no path remains.
        /// </summary>
        private static IReadOnlyList<string> GetInputList(PipelineSettingsDocument flags, string key, bool required)
        {
            var list = new List<string>();
            var values = flags.GetValues(key);
            if (values != null)
            {
                foreach (var value in values)
                {
                    if (string.IsNullOrWhiteSpace(value))
                        continue;

                    // TrimEntries strips spaces around each path, so "a.mp4 ;; b.mp4" yields
                    // "a.mp4" and "b.mp4".
                    var paths = value.Split(PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .Where(path => !string.IsNullOrWhiteSpace(path));

                    list.AddRange(paths);
                }
            }

            if (required && list.Count == 0)
            {
                throw new PipelineConfigException($"Flag --{key} must include at least one input path.");
            }

            return list;
        }

        /// <summary>
        /// Maps one JSON value onto document entries. Strings add their text and numbers add their
        /// raw JSON text. Booleans add "true" or "false", except for presence-only keys. Arrays
        /// recurse over their items under the same key, so nested arrays are flattened. Null adds
        /// nothing, and objects throw.
        /// </summary>
        private static void AddJsonPropertyValues(PipelineSettingsDocument flags, string key, JsonElement value)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.Undefined:
                case JsonValueKind.Null:
                    return;
                case JsonValueKind.String:
                    flags.Add(key, value.GetString());
                    return;
                case JsonValueKind.Number:
                    flags.Add(key, value.GetRawText());
                    return;
                case JsonValueKind.True:
                    // For a presence-only key, true becomes a value-less entry, the same form
                    // ParseFlagArguments gives a bare flag. False adds nothing, so the flag stays
                    // off.
                    flags.Add(key, IsPresenceOnlyKey(key) ? null : "true");
                    return;
                case JsonValueKind.False:
                    if (!IsPresenceOnlyKey(key))
                        flags.Add(key, "false");
                    return;
                case JsonValueKind.Array:
                    foreach (var item in value.EnumerateArray())
                        AddJsonPropertyValues(flags, key, item);
                    return;
                default:
                    throw new PipelineConfigException($"Config key '{key}' has unsupported value type '{value.ValueKind}'.");
            }
        }

        /// <summary>
        /// Groups entries by key and writes them out. Keys are sorted case-insensitively, the
        /// parent directory is created when needed, and an existing file is overwritten.
        /// </summary>
        private static void WriteDocument(string path, PipelineSettingsDocument document)
        {
            var output = new SortedDictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            foreach (var group in document.GetEntries().GroupBy(entry => entry.Key, StringComparer.OrdinalIgnoreCase))
            {
                var values = group.Select(entry => entry.Value).ToArray();
                // A key with one value becomes a scalar, and a key with several becomes a JSON
                // array, which AddJsonPropertyValues expands back into separate values on reading.
                output[group.Key] = values.Length == 1
                    ? ConvertDocumentValue(values[0])
                    : values.Select(ConvertDocumentValue).ToArray();
            }

            // Set after the entries, so it replaces any version entry the document held. The value
            // comes from EnvironmentResolver.AppVersion.
            output[KeyFileVersion] = EnvironmentResolver.AppVersion;

            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);
            var json = JsonSerializer.Serialize(output, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(path, json);
        }

        /// <summary>
        /// Restores JSON types so the saved file holds natural values. A null value, which marks a
        /// presence-only flag, becomes true. Integer text such as "1920" becomes a number, decimal
        /// text such as "0.5" becomes a double, and anything else, such as "1920x1080" or a path,
        /// stays a string.
        /// </summary>
        private static object? ConvertDocumentValue(string? value)
        {
            if (value == null) return true;
            if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer)) return integer;
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var real)) return real;
            return value;
        }

        /// <summary>
        /// Accepts three forms, tried in order: a path to an existing JSON file, inline JSON
        /// starting with '{', or "key::value" pairs separated by ';'. Because the file check comes
        /// first, text that names an existing file is always read as a file. Errors while reading
        /// or parsing the file become a PipelineConfigException, and one already of that type
        /// passes through unchanged.
        /// </summary>
        private static Dictionary<string, string> ParseEncodeOptions(string value)
        {
            if (File.Exists(value))
            {
                try
                {
                    return DeserializeEncodeOptionsJson(File.ReadAllText(value));
                }
                catch (Exception exception) when (exception is not PipelineConfigException)
                {
                    throw new PipelineConfigException($"Flag --encode-options: failed to read or parse the file '{value}': {exception.Message}");
                }
            }

            var trimmed = value.Trim();
            if (trimmed.StartsWith('{'))
                return DeserializeEncodeOptionsJson(trimmed);

            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var pair in value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // Only the first "::" splits the pair, so "a::b::c" gives key "a" and value
                // "b::c". A pair without "::", or with an empty key as in "::x", leaves separator
                // at or below zero and throws. A repeated key keeps its last value.
                var separator = pair.IndexOf("::", StringComparison.Ordinal);
                if (separator <= 0)
                {
                    throw new PipelineConfigException("Flag --encode-options expects 'key::value;...' pairs, a JSON string, or a path to a JSON file.");
                }

                result[pair[..separator]] = pair[(separator + 2)..];
            }

            return result;
        }

        /// <summary>
        /// The JSON must be an object whose values are all strings. Non-string values raise a
        /// JsonException, which is rewrapped, and a literal null deserializes to null and is
        /// rejected.
        /// </summary>
        private static Dictionary<string, string> DeserializeEncodeOptionsJson(string json)
        {
            try
            {
                return JsonSerializer.Deserialize<Dictionary<string, string>>(json)
                    ?? throw new PipelineConfigException("Flag --encode-options JSON must be a flat string-to-string object.");
            }
            catch (JsonException exception)
            {
                throw new PipelineConfigException($"Flag --encode-options contains invalid JSON: {exception.Message}");
            }
        }

        /// <summary>
        /// Soccer, and any value without an arm of its own, is written as "soccer", which
        /// ParseSport reads back as Sport.Soccer.
        /// </summary>
        private static string FormatSport(Sport sport)
            => sport switch
            {
                Sport.Basketball => "basketball",
                Sport.Handball => "handball",
                Sport.Futsal => "futsal",
                Sport.Other => "other",
                _ => "soccer",
            };

        /// <summary>
        /// Leading and trailing spaces and letter case are ignored; any other word throws.
        /// </summary>
        private static Sport ParseSport(string value)
        {
            return value.Trim().ToLowerInvariant() switch
            {
                "soccer" => Sport.Soccer,
                "basketball" => Sport.Basketball,
                "handball" => Sport.Handball,
                "futsal" => Sport.Futsal,
                "other" => Sport.Other,
                _ => throw new PipelineConfigException("Flag --sport expects 'soccer', 'basketball', 'handball', 'futsal', or 'other'."),
            };
        }

        /// <summary>
        /// Also ignores spaces and case, so " Stitch " parses; anything other than basic or stitch
        /// throws.
        /// </summary>
        internal static ProcessingMode ParseMode(string mode)
        {
            return mode.Trim().ToLowerInvariant() switch
            {
                "basic" => ProcessingMode.Basic,
                "stitch" => ProcessingMode.Stitch,
                _ => throw new PipelineConfigException("Flag --mode expects 'basic' or 'stitch'."),
            };
        }

        /// <summary>
        /// An explicit mode always wins. Otherwise the presence of any stitch-only key, even
        /// without a value, means stitch mode. For example, a document holding only "start-left"
        /// resolves to Stitch, while one with none of these keys returns fallback. An invalid mode
        /// value throws from ParseMode.
        /// </summary>
        internal static ProcessingMode ResolveMode(PipelineSettingsDocument document, ProcessingMode fallback)
        {
            if (GetOptional(document, KeyMode) is { } mode)
                return ParseMode(mode);
            if (!document.Contains(KeyStitchMaps) && !document.Contains(KeyStartLeft) &&
                !document.Contains(KeyStartRight) && !document.Contains(KeyEndLeft) &&
                !document.Contains(KeyEndRight) && !document.Contains(KeyEnableTimestampSync) &&
                !document.Contains(KeyColorMatch))
            {
                return fallback;
            }
            return ProcessingMode.Stitch;
        }

        /// <summary>
        /// Parses a positive number with an optional k or m suffix, multiplies it out and rounds to
        /// whole bits per second. Example: "2.5M" lower-cases to "2.5m" and gives 2.5 × 1,000,000 =
        /// 2,500,000. "8000k" gives 8,000,000. "3000m" is 3,000,000,000, above int.MaxValue
        /// (2,147,483,647), so it throws. Blank input returns false, and zero or negative values
        /// throw.
        /// </summary>
        private static bool TryParseBitrate(string? value, out int parsedBitrate)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                parsedBitrate = default;
                return false;
            }

            var normalized = value.Trim().ToLowerInvariant();
            var multiplier = 1;
            if (normalized.EndsWith("k", StringComparison.Ordinal))
            {
                multiplier = 1_000;
                normalized = normalized[..^1];
            }
            else if (normalized.EndsWith("m", StringComparison.Ordinal))
            {
                multiplier = 1_000_000;
                normalized = normalized[..^1];
            }

            if (!double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) || parsed <= 0)
            {
                throw new PipelineConfigException("Flag --video-bitrate expects a positive value, optionally suffixed with k/m.");
            }

            var computed = Math.Round(parsed * multiplier);
            if (computed > int.MaxValue)
            {
                throw new PipelineConfigException($"Flag --video-bitrate value '{value.Trim()}' is too large (max {int.MaxValue} bits/s).");
            }

            parsedBitrate = (int)computed;
            return true;
        }

        /// <summary>
        /// Blank input returns false with rgb24 as the out value, and the caller then leaves the
        /// option unchanged. Other text goes to PixelFormatCodec.Parse, and an ArgumentException or
        /// NotSupportedException from it becomes a PipelineConfigException listing the accepted
        /// names.
        /// </summary>
        private static bool TryParseInternalPixelFormat(string? value, out PixelFormat pixelFormat)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                pixelFormat = PixelFormat.rgb24;
                return false;
            }

            try
            {
                pixelFormat = PixelFormatCodec.Parse(value.Trim());
                return true;
            }
            catch (Exception exception) when (exception is ArgumentException or NotSupportedException)
            {
                throw new PipelineConfigException("Flag --internal-pix-fmt expects one of: rgb24, bgr24, yuv420p, nv12, bgra.");
            }
        }

        /// <summary>
        /// Maps the provider dictionary back to the short text that ParseExecutionProvider accepts.
        /// No providers returns false, so nothing is saved; more than one throws. Other provider
        /// names map to fixed short names, compared case-insensitively, and any name not listed
        /// throws. Apart from the OpenVINO device, provider options are not carried into the text.
        /// </summary>
        private static bool TryFormatExecutionProvider(
            Dictionary<string, Dictionary<string, string>>? providers,
            out string value)
        {
            value = string.Empty;
            if (providers == null || providers.Count == 0) return false;

            if (providers.Count != 1)
                throw new PipelineConfigException("Config save only supports one execution provider value.");

            var providerName = providers.Keys.Single();
            if (string.Equals(providerName, OpenVinoProviderName, StringComparison.OrdinalIgnoreCase))
            {
                var options = providers[providerName];
                // A missing options map or device_type counts as the default device. A device
                // equal to DefaultOpenVinoDeviceType is written as plain "openvino", and "GPU" is
                // written as "openvino:GPU".
                var deviceType = options != null && options.TryGetValue("device_type", out var configuredDevice)
                    ? configuredDevice
                    : DefaultOpenVinoDeviceType;
                value = string.Equals(deviceType, DefaultOpenVinoDeviceType, StringComparison.OrdinalIgnoreCase)
                    ? "openvino"
                    : "openvino:" + deviceType;
                return true;
            }

            value = providerName switch
            {
                _ when string.Equals(providerName, "CPUExecutionProvider", StringComparison.OrdinalIgnoreCase) => "cpu",
                _ when string.Equals(providerName, "CUDAExecutionProvider", StringComparison.OrdinalIgnoreCase) => "cuda",
                _ when string.Equals(providerName, "DmlExecutionProvider", StringComparison.OrdinalIgnoreCase) => "dml",
                _ when string.Equals(providerName, TensorRtRtxProviderName, StringComparison.OrdinalIgnoreCase) => "trt-rtx",
                _ when string.Equals(providerName, MiGraphXProviderName, StringComparison.OrdinalIgnoreCase) => "migraphx",
                _ when string.Equals(providerName, "CoreMLExecutionProvider", StringComparison.OrdinalIgnoreCase) => "coreml",
                _ => throw new PipelineConfigException("Config save only supports execution providers: cpu, cuda, dml, openvino[:device], trt-rtx, migraphx, coreml."),
            };
            return true;
        }

        /// <summary>
        /// Parses "x1,y1;x2,y2;..." into points using invariant-culture numbers. For example,
        /// "0.1,0.2; 0.9,0.2" gives (0.1, 0.2) and (0.9, 0.2). Numbers beyond the first two in a
        /// point are ignored, blank input or an empty point list yields null, and key changes only
        /// the error message.
        /// </summary>
        private static IReadOnlyList<(double X, double Y)>? ParsePolygon(string value, string key = KeyFieldPolygon)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            var points = new List<(double x, double y)>();
            foreach (var token in value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var parts = token.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (parts.Length < 2 || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
                {
                    throw new PipelineConfigException($"Flag --{key} expects 'x1,y1;x2,y2;...'.");
                }
                points.Add((x, y));
            }
            return points.Count == 0 ? null : points;
        }

        /// <summary>
        /// Inverse of ParsePolygon, with each coordinate formatted by FormatDouble, so precision
        /// beyond three decimals is lost on save.
        /// </summary>
        private static string FormatPolygon(IReadOnlyList<(double X, double Y)> points)
            => string.Join(";", points.Select(point => FormatDouble(point.X) + "," + FormatDouble(point.Y)));

        /// <summary>
        /// Rounds to at most three decimals and drops trailing zeros: 0.12345 gives "0.123", 2.0
        /// gives "2" and 1.50 gives "1.5". The invariant culture keeps '.' as the decimal separator
        /// that the parsers expect.
        /// </summary>
        private static string FormatDouble(double value)
            => value.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>
        /// Lower-cases the value, then checks the aliases: "1080p" gives 1920×1080, "2k" and
        /// "1440p" give 2560×1440, and "4k" and "2160p" give 3840×2160. Anything else must be
        /// explicit dimensions. Blank input returns false; any other value either parses and
        /// returns true or throws.
        /// </summary>
        private static bool TryParseOutputResolution(string? value, out (int Width, int Height) outputResolution)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                outputResolution = default;
                return false;
            }

            var normalized = value.Trim().ToLowerInvariant();
            outputResolution = normalized switch
            {
                "720p" => (1280, 720),
                "1080p" => (1920, 1080),
                "1440p" => (2560, 1440),
                "2k" => (2560, 1440),
                "2160p" => (3840, 2160),
                "4k" => (3840, 2160),
                _ => ParseResolutionDimensions(normalized),
            };

            return true;
        }

        /// <summary>
        /// The input is already lower-case, so "1280X720" arrives as "1280x720" and splits on 'x'
        /// into 1280 and 720. Exactly two positive integers are required: "1280x", "0x720" and
        /// "1280x720x2" all throw.
        /// </summary>
        private static (int Width, int Height) ParseResolutionDimensions(string value)
        {
            var parts = value.Split('x', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length != 2 || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var width) ||
                !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var height) ||
                width <= 0 || height <= 0)
            {
                throw new PipelineConfigException("Flag --output-resolution expects 'WIDTHxHEIGHT' or a known alias like 1080p/4k.");
            }

            return (width, height);
        }

        /// <summary>
        /// Turns a short provider name into the provider dictionary. Blank input and "auto" return
        /// null, which ApplyCommonFlags treats as no change. cpu and dml carry no per-provider
        /// options, while cuda, trt-rtx, migraphx and coreml carry fixed option maps.
        /// "openvino:device" passes the text after the colon as the device type. Matching is
        /// case-insensitive because the value is lower-cased first.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>>? ParseExecutionProvider(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            var normalized = value.Trim().ToLowerInvariant();
            return normalized switch
            {
                "auto" => null,
                "cpu" => new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
                {
                    ["CPUExecutionProvider"] = null!
                },
                "cuda" => new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
                {
                    ["CUDAExecutionProvider"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["cudnn_conv_use_max_workspace"] = "0"
                    }
                },
                "dml" => new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
                {
                    ["DmlExecutionProvider"] = null!
                },
                "openvino" => CreateOpenVinoExecutionProvider(DefaultOpenVinoDeviceType),
                _ when normalized.StartsWith("openvino:", StringComparison.OrdinalIgnoreCase) =>
                    CreateOpenVinoExecutionProvider(normalized[("openvino:".Length)..]),
                "trt-rtx" => new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
                {
                    [TensorRtRtxProviderName] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                    }
                },
                "migraphx" => new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
                {
                    [MiGraphXProviderName] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                    }
                },
                "coreml" => new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
                {
                    ["CoreMLExecutionProvider"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["AllowLowPrecisionAccumulationOnGPU"] = "1"
                    }
                },
                _ => throw new PipelineConfigException("Flag --execution-provider expects one of: auto, cpu, cuda, dml, openvino[:device], trt-rtx, migraphx, coreml."),
            };
        }

        /// <summary>
        /// The device text is upper-cased, so "gpu" from the lower-cased flag becomes "GPU". Blank
        /// text, as in "openvino:", falls back to DefaultOpenVinoDeviceType.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> CreateOpenVinoExecutionProvider(string deviceType)
        {
            var normalized = string.IsNullOrWhiteSpace(deviceType)
                ? DefaultOpenVinoDeviceType
                : deviceType.Trim().ToUpperInvariant();
            return new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
            {
                [OpenVinoProviderName] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["device_type"] = normalized
                }
            };
        }
    }
}
