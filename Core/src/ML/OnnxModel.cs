using Google.Protobuf;
using Microsoft.ML.OnnxRuntime;
using Core.Utils.Logging;

namespace Core.ML;

/// <summary>
/// Base class for ONNX Runtime models with common functionality.
/// </summary>
public abstract class OnnxModel : IDisposable
{
    /// <summary>
    /// Guards the one-time environment creation against concurrent model constructors.
    /// </summary>
    private static readonly object OrtLoggingSync = new();
    private static bool _ortLoggingConfigured;
    /// <summary>
    /// Reading this calls OrtEnv.Instance(), which creates the environment if none exists.
    /// EnsureOrtLoggingConfigured must run before the first read, or the log callback can no longer
    /// be installed.
    /// </summary>
    private static readonly Lazy<HashSet<string>> BuiltInProviders = new(() => OrtEnv.Instance().GetAvailableProviders().ToHashSet(StringComparer.OrdinalIgnoreCase));

    // Default decryption key for model files
    private static readonly byte[] DefaultDecryptionKey = new byte[256];

    /// <summary>
    /// Loads ONNX model file from disk, optionally decrypting it.
    /// </summary>
    /// <param name="path">Path to the .onnx file</param>
    /// <param name="decrypt">Whether to decrypt the file (XOR with key)</param>
    /// <returns>Model file bytes</returns>
    public static byte[] LoadFromDisk(string path, bool decrypt = false)
    {
        var fileBytes = File.ReadAllBytes(path);

        if (!decrypt)
            return fileBytes;

        // Only the first DefaultDecryptionKey.Length bytes are XORed, so a shorter file cannot be
        // processed. A small file here is reported as a likely placeholder rather than a real
        // model.
        if (fileBytes.Length < DefaultDecryptionKey.Length)
        {
            throw new Exception("Error loading ONNX model - file too small (possibly git lfs error)");
        }

        // Only the leading block, one key byte per file byte, is transformed. Every byte after the
        // key length is returned exactly as read.
        for (int i = 0; i < DefaultDecryptionKey.Length; i++)
        {
            fileBytes[i] = (byte)(fileBytes[i] ^ DefaultDecryptionKey[i]);
        }

        return fileBytes;
    }

    /// <summary>
    /// Protected constructor for derived classes to initialize common ONNX Runtime setup.
    /// </summary>
    /// <param name="modelPath">Path to the ONNX model file</param>
    /// <param name="executionProviders">Execution providers in priority order (e.g., CUDA, CPU)</param>
    /// <param name="decrypt">Whether to decrypt the model file</param>
    /// <param name="verbose">Whether to enable verbose logging</param>
    /// <param name="timeExecution">Whether to collect session profiling for inference timing</param>
    protected OnnxModel(string modelPath, Dictionary<string, Dictionary<string, string>>? executionProviders = null, bool decrypt = false, bool verbose = false, bool timeExecution = false)
    {
        _verbose = verbose;
        _timeExecution = timeExecution;

        _modelBytes = LoadFromDisk(modelPath, decrypt);

        // Create session options and configure execution providers
        _sessionOptions = ConfigureExecutionProviders(executionProviders);

        if (_verbose)
            Logger.Log($"[OnnxModel] Model bytes loaded and execution providers configured", true);
    }

    /// <summary>
    /// Configures execution providers for the ONNX Runtime session.
    /// If CUDA is present, it will be added with the specified options.
    /// CPU is always added as a fallback (unless specified otherwise).
    /// </summary>
    /// <param name="executionProviders">Execution providers in priority order (e.g., CUDA, CPU)</param>
    protected SessionOptions ConfigureExecutionProviders(Dictionary<string, Dictionary<string, string>>? executionProviders)
    {
        EnsureOrtLoggingConfigured();
        WindowsMlRuntime.WaitForRegistration(m => Logger.Log(m, true));
        var sessionOptions = new SessionOptions();

        // Default to CPU if empty/null
        if (executionProviders == null || executionProviders.Count == 0)
        {
            if (_verbose)
                Logger.Log($"[OnnxModel] Using EP: CPU", true);
            return sessionOptions;
        }

        // Configure execution providers in priority order
        foreach (var (epName, epOpts) in executionProviders)
        {
            try
            {
                // CPU provider is always available, no need to explicitly configure it
                if (string.Equals(epName, "CPU", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(epName, "CPUExecutionProvider", StringComparison.OrdinalIgnoreCase))
                {
                    if (_verbose)
                        Logger.Log($"[OnnxModel] Using EP: CPU", true);
                    continue;
                }

                if (string.Equals(epName, "CUDA", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(epName, "CUDAExecutionProvider", StringComparison.OrdinalIgnoreCase))
                {
                    // Use the specialized method for CUDA
                    if (epOpts is { Count: > 0 })
                    {
                        using var cudaOptions = new OrtCUDAProviderOptions();
                        cudaOptions.UpdateOptions(epOpts);
                        sessionOptions.AppendExecutionProvider_CUDA(cudaOptions);
                    }
                    else
                    {
                        sessionOptions.AppendExecutionProvider_CUDA(0);
                    }
                }
                else if (!IsBuiltInProvider(epName))
                {
                    AppendPluginExecutionProvider(sessionOptions, epName, epOpts);
                }
                else if (string.Equals(epName, "OpenVINO", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(epName, "OpenVINOExecutionProvider", StringComparison.OrdinalIgnoreCase))
                {
                    // Try the requested device specification first, then its single devices.
                    AppendOpenVinoExecutionProvider(sessionOptions, epName, epOpts);
                }
                else
                {
                    sessionOptions.AppendExecutionProvider(epName, epOpts);
                }

                if (_verbose)
                    Logger.Log($"[OnnxModel] Using EP: {epName}", true);
            }
            catch (Exception ex)
            {
                Logger.Log($"[OnnxModel] Warning: Failed to add execution provider '{epName}': {ex.Message}", true);
                // One failing provider aborts the whole configuration with no fallback to later
                // entries. The options are disposed here because the caller never receives them.
                sessionOptions.Dispose();
                throw;
            }
        }

        return sessionOptions;
    }

    /// <summary>
    /// Gets the combined set of execution providers this library can make available:
    /// the ORT build's built-in providers plus any registered as plugin execution provider libraries.
    /// </summary>
    public static HashSet<string> GetRegisteredProviderNames()
    {
        EnsureOrtLoggingConfigured();
        WindowsMlRuntime.WaitForRegistration(m => Logger.Log(m, true));

        var providerNames = new HashSet<string>(BuiltInProviders.Value, StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var device in OrtEnv.Instance().GetEpDevices())
                providerNames.Add(device.EpName);
        }
        catch (Exception ex)
        {
            Logger.Log($"[OnnxModel] Warning: could not enumerate execution provider devices: {ex.Message}", true);
        }

        return providerNames;
    }

    private static bool IsBuiltInProvider(string epName) => BuiltInProviders.Value.Contains(epName);

    private void AppendPluginExecutionProvider(SessionOptions sessionOptions, string epName, Dictionary<string, string>? epOpts)
    {
        var env = OrtEnv.Instance();
        var candidates = env.GetEpDevices()
            .Where(device => string.Equals(device.EpName, epName, StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (candidates.Count == 0)
            throw new InvalidOperationException($"Execution provider '{epName}' is not registered on this machine.");

        var selectedDevice = SelectPluginDevice(epName, candidates, epOpts);

        // The device_type option is consumed by the selection above; the plugin EP is
        // pinned to its one device by the session's EP/device pairing.
        var providerOptions = epOpts == null
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>(epOpts, StringComparer.OrdinalIgnoreCase);
        // A copy is edited so the caller's dictionary keeps device_type for later models.
        providerOptions.Remove("device_type");
        AddCacheOptions(epName, selectedDevice, providerOptions);

        sessionOptions.AppendExecutionProvider(env, new[] { selectedDevice }, providerOptions);

        Logger.Log($"[OnnxModel] Using EP: {epName} ({selectedDevice.HardwareDevice.Type} {selectedDevice.HardwareDevice.Vendor})", true);
    }

    /// <summary>
    /// The NvTensorRTRTX EP compiles TensorRT engines; unless a cache path is given,
    /// they are cached in the directory provided for this execution provider.
    /// </summary>
    private static void AddCacheOptions(string epName, OrtEpDevice device, Dictionary<string, string> options)
    {
        if (string.Equals(epName, "NvTensorRTRTXExecutionProvider", StringComparison.OrdinalIgnoreCase))
        {
            // An explicitly supplied cache path always wins over the default directory.
            if (options.ContainsKey("nv_runtime_cache_path"))
                return;

            var cacheDirectory = EpCache.DirectoryFor(epName);
            // When no directory is available, no cache option is added and the provider uses its
            // own default.
            if (cacheDirectory != null)
                options["nv_runtime_cache_path"] = cacheDirectory;
        }
    }

    /// <summary>
    /// Picks the plugin EP's hardware device. For non-OpenVINO plugins, prefer the GPU,
    /// then the NPU, then anything else. For OpenVINO, the devices named in device_type
    /// (default "AUTO:NPU,GPU") are tried in the order given.
    /// </summary>
    private static OrtEpDevice SelectPluginDevice(
        string epName,
        List<OrtEpDevice> candidates,
        Dictionary<string, string>? epOpts)
    {
        bool isOpenVinoPlugin =
            string.Equals(epName, "OpenVINOExecutionProvider", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(epName, "OpenVINO", StringComparison.OrdinalIgnoreCase);

        if (!isOpenVinoPlugin)
        {
            // OrderBy is stable, so devices of the same family keep the order GetEpDevices
            // reported.
            return candidates
                .OrderBy(device => device.HardwareDevice.Type switch
                {
                    OrtHardwareDeviceType.GPU => 0,
                    OrtHardwareDeviceType.NPU => 1,
                    _ => 2
                })
                .First();
        }

        // Keep one candidate per OpenVINO device id (the last one listed).
        candidates = candidates
            .Select((device, index) => (device, identity: device.EpMetadata.Entries.TryGetValue("ov_device", out var id) ? id : $"#{index}"))
            .GroupBy(entry => entry.identity, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Last().device)
            .ToList();

        var deviceTypeRequest = epOpts != null && epOpts.TryGetValue("device_type", out var requested)
            ? requested
            : "AUTO:NPU,GPU";
        // Only the part after the mode prefix lists devices. For example, "AUTO:NPU,GPU" yields
        // tokens NPU then GPU, and "GPU" with no colon is taken whole.
        int colon = deviceTypeRequest.IndexOf(':');
        foreach (var token in (colon < 0 ? deviceTypeRequest : deviceTypeRequest[(colon + 1)..])
                     .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // npu.0/gpu.0/etc. are OpenVINO devices, not ORT hardware families.
            if (Enum.TryParse<OrtHardwareDeviceType>(token.Split('.')[0], true, out var wantedType))
            {
                // The first token whose family is present wins, so the order in device_type sets
                // the priority.
                var match = candidates.FirstOrDefault(device => device.HardwareDevice.Type == wantedType);
                if (match != null)
                    return match;
            }
        }

        throw new InvalidOperationException(
            $"No OpenVINO device of type '{deviceTypeRequest}' is present " +
            $"(available: {string.Join(", ", candidates.Select(device => device.HardwareDevice.Type))}).");
    }

    /// <summary>
    /// Shared by all instances and threads for the life of the process.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> ResolvedOpenVinoDeviceTypes =
        new(StringComparer.OrdinalIgnoreCase);

    private void AppendOpenVinoExecutionProvider(SessionOptions sessionOptions, string epName, Dictionary<string, string>? epOpts)
    {
        string? requested = epOpts != null && epOpts.TryGetValue("device_type", out var value) ? value : null;

        // Skip the device probing handshake once a specification is known to be loadable.
        if (requested != null && ResolvedOpenVinoDeviceTypes.TryGetValue(requested, out var resolvedDeviceType))
        {
            var knownOptions = WithOpenVinoDeviceType(epOpts, resolvedDeviceType);
            try
            {
                sessionOptions.AppendExecutionProvider(epName, knownOptions);
                Logger.Log($"[OnnxModel] Using EP: {epName} ({DescribeOpenVinoDevice(knownOptions)})", true);
                return;
            }
            catch
            {
                // A cached form that stops loading is forgotten, and full probing runs again
                // below.
                ResolvedOpenVinoDeviceTypes.TryRemove(requested, out _);
            }
        }

        // GetOpenVinoProviderOptionCandidates always yields at least the original options. This
        // means the loop runs at least once, and lastError is set whenever no candidate succeeds.
        Exception? lastError = null;
        foreach (var candidateOptions in GetOpenVinoProviderOptionCandidates(epOpts))
        {
            try
            {
                sessionOptions.AppendExecutionProvider(epName, candidateOptions);
                Logger.Log($"[OnnxModel] Using EP: {epName} ({DescribeOpenVinoDevice(candidateOptions)})", true);
                if (requested != null && candidateOptions != null &&
                    candidateOptions.TryGetValue("device_type", out var resolved))
                {
                    ResolvedOpenVinoDeviceTypes[requested] = resolved;
                }
                return;
            }
            catch (Exception ex)
            {
                lastError = ex;
                if (_verbose)
                    Logger.Log($"[OnnxModel] Warning: Failed to add execution provider '{epName}' with {DescribeOpenVinoDevice(candidateOptions)}: {ex.Message}", true);
            }
        }
        // Rethrowing the last failure keeps its original stack trace.
        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(lastError!).Throw();
    }

    private static IEnumerable<Dictionary<string, string>?> GetOpenVinoProviderOptionCandidates(Dictionary<string, string>? epOpts)
    {
        // The caller's options are tried unchanged first and may be null.
        yield return epOpts;
        if (epOpts == null || !epOpts.TryGetValue("device_type", out var deviceTypeRequest))
            yield break;

        int colon = deviceTypeRequest.IndexOf(':');
        if (colon < 0)
            yield break;

        string mode = deviceTypeRequest[..colon];
        if (!string.Equals(mode, "AUTO", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(mode, "HETERO", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(mode, "MULTI", StringComparison.OrdinalIgnoreCase))
            yield break;

        var devices = deviceTypeRequest[(colon + 1)..]
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // A single-device list has no narrower form to fall back to.
        if (devices.Length < 2)
            yield break;

        // Try each listed device on its own, keeping the mode prefix except for CPU.
        foreach (var device in devices)
        {
            // For example, "HETERO:GPU,CPU" yields the original, then "HETERO:GPU", then plain
            // "CPU".
            string candidate = string.Equals(device, "CPU", StringComparison.OrdinalIgnoreCase)
                ? "CPU"
                : $"{mode}:{device}";
            yield return WithOpenVinoDeviceType(epOpts, candidate);
        }
    }

    /// <summary>
    /// Both callers pass non-null epOpts, since device_type was read from them. The copy leaves the
    /// caller's dictionary unchanged.
    /// </summary>
    private static Dictionary<string, string>? WithOpenVinoDeviceType(Dictionary<string, string>? epOpts, string deviceType)
        => new(epOpts!, StringComparer.OrdinalIgnoreCase)
        {
            ["device_type"] = deviceType
        };

    private static string DescribeOpenVinoDevice(Dictionary<string, string>? epOpts)
        => epOpts != null && epOpts.TryGetValue("device_type", out var deviceType)
            ? $"device_type={deviceType}"
            : "default options";

    public static void EnsureOrtLoggingConfigured()
    {
        lock (OrtLoggingSync)
        {
            // The ORT environment can be created only once per process. If something else created
            // it first, the log callback is not installed, and only the log level below is
            // applied.
            if (!_ortLoggingConfigured && !OrtEnv.IsCreated)
            {
                EnvironmentCreationOptions envOptions = new()
                {
                    logId = "Autocam.OnnxRuntime",
                    logLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_WARNING,
                    loggingFunction = HandleOrtLogMessage,
                    loggingParam = 0
                };
                OrtEnv.CreateInstanceWithOptions(ref envOptions);
            }

            try
            {
                // Setting the level can fail on an environment not created here; that is tolerated
                // so provider setup still proceeds.
                OrtEnv.Instance().EnvLogLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_WARNING;
            }
            catch
            {
            }

            // The flag is set even when the environment came from elsewhere, so creation is never
            // attempted again.
            _ortLoggingConfigured = true;
        }
    }

    private static void HandleOrtLogMessage(
        IntPtr param,
        OrtLoggingLevel severity,
        string category,
        string logId,
        string codeLocation,
        string message)
    {
        // Blank messages from the runtime are dropped.
        if (string.IsNullOrWhiteSpace(message))
            return;

        try
        {
            // This runs on the runtime's native callback, so any logging failure is swallowed.
            Logger.Log($"[OnnxRuntime] {message}", true);
        }
        catch
        {
            // Native callbacks must never throw through ONNX Runtime.
        }
    }

    /// <summary>
    /// Updates the input and output dimensions of an ONNX model.
    /// </summary>
    /// <param name="modelBytes">The model.onnx bytes</param>
    /// <param name="inputDims">A dictionary with name of input tensor as key and list of integers and strings as values. Integers are treated as a fixed size on that particular dimension, strings are treated as a dynamic size on that dimension and a new Dim Param will be generated. Use the same strings for dimensions that are meant to be the same.</param>
    /// <param name="outputDims">A dictionary with name of output tensor as key and list of integers and strings as values. Integers are treated as a fixed size on that particular dimension, strings are treated as a dynamic size on that dimension and a new Dim Param will be generated. Use the same strings for dimensions that are meant to be the same.</param>
    /// <returns>The same model with updated dimensions</returns>
    protected static byte[] UpdateInputsOutputsDims(byte[] modelBytes, Dictionary<string, List<object>> inputDims, Dictionary<string, List<object>>? outputDims = null)
    {
        var model = Onnx.ModelProto.Parser.ParseFrom(modelBytes);

        // Create a set of existing dim_param values to avoid collisions
        HashSet<string> dimParamSet = [];

        // Collects every dim_param already present so generated names cannot collide with them.
        void InitDimParamSet(IEnumerable<Onnx.ValueInfoProto> valueInfos)
        {
            foreach (var valueInfo in valueInfos)
            {
                if (valueInfo?.Type?.TensorType?.Shape != null)
                {
                    foreach (var dim in valueInfo.Type.TensorType.Shape.Dim)
                    {
                        if (dim != null && !string.IsNullOrEmpty(dim.DimParam))
                        {
                            dimParamSet.Add(dim.DimParam);
                        }
                    }
                }
            }
        }

        void UpdateDim(Onnx.ValueInfoProto tensor, object dim, int j, string name)
        {
            if (tensor?.Type?.TensorType?.Shape == null)
                return;

            // Axes beyond the tensor's rank are ignored silently, so extra entries in the list
            // have no effect.
            if (j < 0 || j >= tensor.Type.TensorType.Shape.Dim.Count)
                return;

            var dimProto = tensor.Type.TensorType.Shape.Dim[j];
            if (dimProto == null)
                return;

            if (dim is int intValue)
            {
                if (intValue >= 0)
                {
                    // An existing fixed size may only be restated, never changed.
                    if (dimProto.HasDimValue)
                    {
                        if (dimProto.DimValue != intValue)
                        {
                            throw new InvalidOperationException($"Unable to set dimension value to {intValue} for axis {j} of {name}. " +
                                $"Contradicts existing dimension value {dimProto.DimValue}.");
                        }
                    }
                    else
                    {
                        dimProto.DimValue = intValue;
                    }
                }
                else
                {
                    // A negative int requests a generated symbolic name, such as "images_2" for
                    // axis 2 of "images". A clash with an existing name throws rather than
                    // silently tying two axes together.
                    string symbolicDimension = $"{name}_{j}";
                    if (dimParamSet.Contains(symbolicDimension))
                    {
                        throw new InvalidOperationException($"Unable to generate unique dim_param for axis {j} of {name}. " +
                            $"Please manually provide a dim_param value.");
                    }
                    dimProto.DimParam = symbolicDimension;
                }
            }
            else if (dim is string strValue)
            {
                // String names are not checked against existing ones, so reusing a name
                // deliberately ties axes together.
                dimProto.DimParam = strValue;
            }
            else
            {
                throw new ArgumentException("Only int or string is accepted as dimension value, incorrect type: " + dim?.GetType().Name);
            }
        }

        InitDimParamSet(model.Graph.Input);
        InitDimParamSet(model.Graph.Output);
        InitDimParamSet(model.Graph.ValueInfo);

        foreach (var inputTensor in model.Graph.Input)
        {
            // Tensors not named in the dictionary are left unchanged, and names in the dictionary
            // that match no tensor are ignored.
            if (inputDims.TryGetValue(inputTensor.Name, out var dims))
            {
                for (int j = 0; j < dims.Count; j++)
                {
                    UpdateDim(inputTensor, dims[j], j, inputTensor.Name);
                }
            }
        }

        outputDims ??= [];
        foreach (var outputTensor in model.Graph.Output)
        {
            if (outputDims.TryGetValue(outputTensor.Name, out var dims))
            {
                for (int j = 0; j < dims.Count; j++)
                {
                    UpdateDim(outputTensor, dims[j], j, outputTensor.Name);
                }
            }
        }

        // The edited model is returned as new bytes, and the input array is not modified.
        return model.ToByteArray();
    }

    /// <summary>
    /// Prints timing statistics for model execution.
    /// </summary>
    public void PrintStats()
    {
        // Guards against dividing by zero before any run.
        if (_totalRuns == 0)
        {
            Logger.Log("[OnnxModel] No runs recorded yet.", true);
            return;
        }

        Logger.Log($"\n[OnnxModel] Statistics over {_totalRuns} runs:", true);
        // Averages are plain means in milliseconds. For example, 3 runs totalling 45.0 ms report
        // 15.00ms.
        Logger.Log($"[OnnxModel]   Average Total Time:      {_totalRunTime / _totalRuns:F2}ms", true);
        Logger.Log($"[OnnxModel]   Average Preprocess Time: {_totalPreprocessTime / _totalRuns:F2}ms", true);
        Logger.Log($"[OnnxModel]   Average Inference Time:  {_totalInferenceTime / _totalRuns:F2}ms", true);
        Logger.Log($"[OnnxModel]   Average Postprocess Time: {_totalPostprocessTime / _totalRuns:F2}ms", true);
    }

    protected void UpdateStats(double totalTime, double preprocessTime, double inferenceTime, double postprocessTime)
    {
        _totalRuns++;
        _totalRunTime += totalTime;
        _totalPreprocessTime += preprocessTime;
        _totalInferenceTime += inferenceTime;
        _totalPostprocessTime += postprocessTime;
    }

    protected void ResetStats()
    {
        _totalRuns = 0;
        _totalRunTime = 0;
        _totalPreprocessTime = 0;
        _totalInferenceTime = 0;
        _totalPostprocessTime = 0;
    }

    public virtual void Dispose()
    {
        _session?.Dispose();
        _sessionOptions?.Dispose();
        // An empty array rather than null, so later reads of the field do not hit null.
        _modelBytes = [];
        GC.SuppressFinalize(this);
    }

    protected InferenceSession _session = null!;
    protected SessionOptions _sessionOptions = null!;
    protected string _inputName = null!;
    protected byte[] _modelBytes = null!;
    protected bool _timeExecution;

    // Accumulated statistics since the model loaded.
    protected int _totalRuns = 0;
    protected double _totalRunTime = 0;
    protected double _totalPreprocessTime = 0;
    protected double _totalInferenceTime = 0;
    protected double _totalPostprocessTime = 0;

    protected bool _verbose = false;
}
