using System.Diagnostics;
using Microsoft.ML.OnnxRuntime;
using Microsoft.Windows.AI.MachineLearning;

namespace Core.ML;

// Windows ML is ORT with registered execution provider plugins. Nothing is hard-wired
// to a vendor library: the catalog's providers are enumerated, and whichever ones
// this runner knows how to use are installed and registered
// (`List the devices here: https://onnxruntime.ai/docs/execution-providers/#summary-of-supported-execution-providers`).
// `RegisterInstalledAsync` registers what Windows ML has already downloaded, in the background.
// `EnsureReadyAsync` does the downloading.
public static class WindowsMlRuntime
{
    static readonly TimeSpan RegisterTimeout = TimeSpan.FromSeconds(10);

    // The providers a runner would actually pick; anything else Windows ML offers is neither installed nor registered.
    static readonly HashSet<string> SupportedProviders = new(StringComparer.OrdinalIgnoreCase)
    {
        "NvTensorRTRTXExecutionProvider",   // NVIDIA
        "OpenVINOExecutionProvider",        // Intel
        "MIGraphXExecutionProvider",        // AMD
    };

    static readonly object Gate = new();
    static Task? _registration;      // registering what's already downloaded, in the background
    static long _registrationStartedAt;
    static Task<IReadOnlyList<string>>? _ensure;  // the catalog, downloaded on demand
    static long? _registeredMs;       // time `RegisterInstalledAsync` took
    static int _waitTimedOut;

    public static bool IsSupported => true;

    public static bool EnsureReadyFailed { get; private set; }

    // Start registering in the background so a later ONNX Runtime call doesn't pay for it.
    public static void BeginRegistration(Action<string> log)
    {
        lock (Gate)
        {
            if (_registration is not null)
            {
                return;
            }
            _registrationStartedAt = Stopwatch.GetTimestamp();
            _registration = Task.Run(() => RegisterInstalledAsync(log));
        }
    }

    // Bounded wait for the background registration to finish. Registering is what makes
    // `OnnxModel` see the providers at all, so it has to start before the first ONNX Runtime call.
    public static void WaitForRegistration(Action<string> log)
    {
        Task? t;
        long started;
        lock (Gate) { t = _registration; started = _registrationStartedAt; }
        if (t is null || t.IsCompleted)
        {
            return;
        }
        // The 10 s budget counts from when registration started, not from this call, so a late
        // caller waits only for what is left and a caller after the deadline does not wait at all.
        TimeSpan remaining = RegisterTimeout - Stopwatch.GetElapsedTime(started);
        if (remaining > TimeSpan.Zero)
        {
            try
            {
                if (t.Wait(remaining))
                {
                    return;
                }
            }
            catch (AggregateException ex)
            {
                // Wait wraps a fault from RegisterInstalledAsync in an AggregateException; the
                // caller still goes on without the providers.
                log($"[winml] registering installed execution providers failed: {FirstLine(ex.InnerException ?? ex)}");
                return;
            }
        }
        // The exchange makes the timeout message appear once per process even when several callers
        // give up waiting.
        if (!t.IsCompleted && Interlocked.Exchange(ref _waitTimedOut, 1) == 0)
        {
            log($"[winml] registering installed execution providers still running after {RegisterTimeout.TotalSeconds:F0} s; continuing without them");
        }
    }

    // Register what Windows ML has already downloaded, then describe the runtime.
    static async Task RegisterInstalledAsync(Action<string> log)
    {
        try
        {
            OnnxModel.EnsureOrtLoggingConfigured();
            Stopwatch watch = Stopwatch.StartNew();
            await RegisterSupportedAsync(download: false, log);
            // Set only when the registration pass got through without throwing, so Describe shows
            // a timing only for a completed pass.
            _registeredMs = watch.ElapsedMilliseconds;
        }
        catch (Exception ex)
        {
            log($"[winml] execution provider catalog unavailable: {FirstLine(ex)}");
        }
        // Description runs even when registration threw, so the log still names the runtime and
        // devices in use.
        try
        {
            log($"[runner] {Describe()}");
        }
        catch (Exception ex)
        {
            log($"[winml] runtime description unavailable: {FirstLine(ex)}");
        }
    }

    // Download the catalog's execution providers (GPU, NPU... whichever applies) and
    // register them. Slow, done at most once, needs Windows 11 24H2 or later; on older
    // systems or when the download fails the runner says so and `Describe`
    // reports CPU, so the log still explains a slow numeric pass.
    public static Task<IReadOnlyList<string>> EnsureReadyAsync(Action<string> log)
    {
        lock (Gate)
        {
            // ??= under the lock keeps one download task for every caller; a failed run is cached
            // too, so a later call returns the same empty list instead of retrying.
            return _ensure ??= Task.Run(async () =>
            {
                try
                {
                    return await EnsureReadyCoreAsync(log);
                }
                catch (Exception ex)
                {
                    log($"[winml] execution provider catalog unavailable: {FirstLine(ex)}");
                    EnsureReadyFailed = true;
                    // The cast lets the lambda's catch branch match the
                    // Task<IReadOnlyList<string>> type of the try branch.
                    return (IReadOnlyList<string>)Array.Empty<string>();
                }
            });
        }
    }

    public static string Describe()
    {
        List<string> parts = new();
        string runtime;
        try
        {
            // Called again because Describe may run on its own, before any registration pass.
            OnnxModel.EnsureOrtLoggingConfigured();   // a quiet ORT, before its version call logs
            runtime = $"ORT {OrtEnv.Instance().GetVersionString()}";
        }
        catch (Exception ex)
        {
            runtime = $"ORT n/a ({FirstLine(ex)})";
        }
        parts.Add(_registeredMs is { } ms ? $"{runtime}, registered in {ms} ms" : runtime);
        try
        {
            parts.Add($"catalog: {CatalogStates()}");
        }
        catch (Exception ex)
        {
            parts.Add($"catalog unavailable ({FirstLine(ex)})");
        }
        try
        {
            IReadOnlyList<OrtEpDevice> devices = OrtEnv.Instance().GetEpDevices();
            // Grouped by provider, e.g. two GPU devices under one EP show as "OpenVINO(GPU Intel,
            // NPU Intel)".
            IEnumerable<string> providers = devices.GroupBy(device => device.EpName).Select(group =>
                $"{ShortName(group.Key)}({string.Join(", ", group.Select(device => $"{device.HardwareDevice.Type} {device.HardwareDevice.Vendor}"))})");
            parts.Add($"EPs: {string.Join(", ", providers)}");
            // One device can appear under several providers; deduplicating on HardwareKey lists
            // each physical device once.
            IEnumerable<string> hardware = devices.Select(device => device.HardwareDevice).DistinctBy(HardwareKey).Select(DescribeHardware);
            parts.Add($"devices: {string.Join(", ", hardware)}");
        }
        catch (Exception ex)
        {
            parts.Add($"EP devices n/a ({FirstLine(ex)})");
        }
        return $"Windows ML: {string.Join("; ", parts)}";
    }

    static async Task<IReadOnlyList<string>> EnsureReadyCoreAsync(Action<string> log)
    {
        Task? registration;
        // Waiting for the background registration first keeps two passes from calling
        // EnsureReadyAsync or TryRegister on the same provider at once.
        lock (Gate) { registration = _registration; }
        if (registration is not null)
        {
            await registration;
        }
        Stopwatch watch = Stopwatch.StartNew();
        try
        {
            OnnxModel.EnsureOrtLoggingConfigured();
            ExecutionProviderCatalog catalog = ExecutionProviderCatalog.GetDefault();
            // Snapshot taken before downloading, so only providers that became Ready in this call
            // are reported as installed.
            Dictionary<string, ExecutionProviderReadyState> before = ReadyStates(catalog);
            if (!await RegisterSupportedAsync(download: true, log))
            {
                EnsureReadyFailed = true;
            }
            // A provider missing from the snapshot counts as new; one already Ready before is left
            // out even though it was registered again.
            List<string> installed = ReadyStates(catalog)
                .Where(entry => entry.Value == ExecutionProviderReadyState.Ready
                              && (!before.TryGetValue(entry.Key, out ExecutionProviderReadyState was) || was != ExecutionProviderReadyState.Ready))
                .Select(entry => ShortName(entry.Key))
                .ToList();
            if (installed.Count == 0)
            {
                log($"[winml] catalog checked in {watch.Elapsed.TotalSeconds:F0} s, nothing new");
            }
            else
            {
                log($"[winml] catalog installed in {watch.Elapsed.TotalSeconds:F0} s: {string.Join(", ", installed)}");
                // The runtime is described again only when something changed, since
                // RegisterInstalledAsync already logged the state at startup.
                log($"[runner] {Describe()}");
            }
            return installed;
        }
        catch (Exception ex)
        {
            log($"[winml] catalog download failed after {watch.Elapsed.TotalSeconds:F0} s (needs Windows 11 24H2 and Windows Update): {FirstLine(ex)}");
            EnsureReadyFailed = true;
            return Array.Empty<string>();
        }
    }

    // Registers the supported, certified providers. Ready ones are registered directly;
    // the others are made ready first. Without download, providers not present are skipped.
    static async Task<bool> RegisterSupportedAsync(bool download, Action<string> log)
    {
        bool ok = true;
        foreach (ExecutionProvider provider in ExecutionProviderCatalog.GetDefault().FindAllProviders())
        {
            // Skipped are unsupported names, uncertified providers and, without download,
            // NotPresent ones; any other state is made ready below, as that is the only place a
            // download can start.
            if (!SupportedProviders.Contains(provider.Name)
                || provider.Certification != ExecutionProviderCertification.Certified
                || (!download && provider.ReadyState == ExecutionProviderReadyState.NotPresent))
            {
                continue;
            }
            try
            {
                if (provider.ReadyState != ExecutionProviderReadyState.Ready)
                {
                    ExecutionProviderReadyResult ready = await provider.EnsureReadyAsync();
                    if (ready.Status != ExecutionProviderReadyResultState.Success)
                    {
                        log($"[winml] {ShortName(provider.Name)} not ready: {ready.Status} {ready.DiagnosticText}");
                        ok = false;
                        // A provider that could not be made ready is not registered, but the loop
                        // keeps going so one vendor's failure doesn't block the others.
                        continue;
                    }
                }
                if (!provider.TryRegister())
                {
                    log($"[winml] {ShortName(provider.Name)} registration failed");
                    ok = false;
                }
            }
            catch (Exception ex)
            {
                log($"[winml] {ShortName(provider.Name)} unavailable: {FirstLine(ex)}");
                ok = false;
            }
        }
        // False when any attempted provider failed; skipped providers don't count against it.
        return ok;
    }

    static string CatalogStates()
    {
        IEnumerable<string> parts = ExecutionProviderCatalog.GetDefault().FindAllProviders()
            .Select(provider => $"{ShortName(provider.Name)}={provider.ReadyState}");
        return string.Join(", ", parts);
    }

    static Dictionary<string, ExecutionProviderReadyState> ReadyStates(ExecutionProviderCatalog catalog)
    {
        Dictionary<string, ExecutionProviderReadyState> states = new(StringComparer.OrdinalIgnoreCase);
        foreach (ExecutionProvider provider in catalog.FindAllProviders())
        {
            states[provider.Name] = provider.ReadyState;
        }
        return states;
    }

    // The provider name without its `ExecutionProvider` suffix.
    static string ShortName(string providerName) => providerName.Replace("ExecutionProvider", "", StringComparison.Ordinal);

    /// <summary>
    /// Description and LUID are part of the key so two identical adapters with the same vendor and
    /// device id still show up separately.
    /// </summary>
    static string HardwareKey(OrtHardwareDevice device) =>
        $"{device.Type}|{device.Vendor}|{device.DeviceId}|{Metadata(device, "Description")}|{Metadata(device, "LUID")}";

    static string DescribeHardware(OrtHardwareDevice device)
    {
        // Falls back to the vendor when the metadata has no description or an empty one.
        string description = Metadata(device, "Description") ?? device.Vendor;
        string? adapter = Metadata(device, "DxgiAdapterNumber");
        return adapter is null ? $"{device.Type} {description}" : $"{device.Type} {description} (adapter {adapter})";
    }

    static string? Metadata(OrtHardwareDevice device, string key) =>
        device.Metadata.Entries.TryGetValue(key, out string? value) && !string.IsNullOrEmpty(value) ? value : null;

    static string FirstLine(Exception ex)
    {
        // The inner message of an aggregate is shown, since the outer one only says that one or
        // more errors occurred.
        string message = ex is AggregateException aggregate && aggregate.InnerException is not null
            ? aggregate.InnerException.Message
            : ex.Message;
        // Only the first line is kept so each log entry stays on a single line; a message with no
        // line break is returned whole.
        int newLine = message.IndexOfAny(new[] { '\r', '\n' });
        return newLine < 0 ? message : message[..newLine];
    }
}
