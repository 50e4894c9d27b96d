/*
 * Builds one comma-separated field string that describes the OS, machine model, CPU, RAM, GPUs,
 * ONNX Runtime execution providers, FFmpeg encoders and UI locale. The report is sent at most once
 * per interval, gated by a timestamp stored in AppState. Each probe branches per platform: the
 * Windows registry, macOS command-line tools, or Linux sysfs and procfs files. Probes swallow
 * their own errors and return null, or "n/a (ExceptionType)", so one failing source does not lose
 * the whole report. Small helpers at the end (RegistryValue, ReadFile, Run, Join, JoinAll)
 * normalise missing or blank values to null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using Core.ML;
using Nornevia;
using Microsoft.ML.OnnxRuntime;
using Microsoft.Win32;

namespace Core.Utils.Logging;

/// <summary>
/// One-off hardware/software report, sent to the addon's endpoint at most once a
/// month, to help triage reported problems. Deliberately non-specific: no serial
/// numbers, no MAC or IP addresses, no account or license identifiers, and no GPU
/// temperatures, clocks or load — just enough to say what machine this is.
/// </summary>
public static class HardwareReport
{
    /// <summary>
    /// Compared against the last saved send time, in UTC.
    /// </summary>
    private static readonly TimeSpan Interval = TimeSpan.FromDays(30);

    /// <summary>Sends the report once a month; no-op otherwise. Never blocks and never throws.</summary>
    public static void LogIfDue()
    {
        var last = AppState.Load().HardwareLoggedAt;
        if (last is not null && DateTime.UtcNow - last.Value < Interval)
        {
            return;
        }

        // The timestamp is saved before collection starts. A collection or send that fails is
        // therefore not retried until the interval passes again.
        AppState.SaveHardwareLoggedAt(DateTime.UtcNow);
        // Runs in the background and is not awaited. The catch keeps collection failures in the
        // local log instead of an unobserved faulted task.
        _ = Task.Run(async () =>
        {
            try
            {
                var fields = await CollectAsync().ConfigureAwait(false);
                Logger.LogToRemote("Autocam.Core.Hardware", fields, true);
            }
            catch (Exception ex)
            {
                Logger.Log("[hardware] report failed: " + ex.Message, true);
            }
        });
    }

    public static async Task<string> CollectAsync()
    {
        // Completes before the execution-provider query below. Messages from the wait go to the
        // local log.
        WindowsMlRuntime.WaitForRegistration(message => Logger.Log(message, true));

        // Read once and reused by Gpus, which on macOS reports the CPU brand string as the GPU.
        var cpu = Cpu();
        return Logger.Fields(
            ("os", Os()),
            ("arch", RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant()),
            ("process_arch", RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant()),
            ("model", Model()),
            ("cpu", cpu),
            ("cores", Environment.ProcessorCount),
            ("ram_gb", Math.Round(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1_073_741_824.0, 1)),
            ("gpu", Gpus(cpu)),
            ("eps", ExecutionProviders()),
            ("encoders", await EncodersAsync().ConfigureAwait(false)),
            ("locale", CultureInfo.CurrentUICulture.Name));
    }

    private static string? Os()
    {
        var description = RuntimeInformation.OSDescription;
        // Falls back to the plain runtime description when sw_vers yields nothing.
        if (OperatingSystem.IsMacOS())
        {
            var version = Run("sw_vers", "-productVersion");
            if (version is not null) return $"macOS {version} ({description})";
        }

        return description;
    }

    private static string? Model()
    {
        if (OperatingSystem.IsWindows())
        {
            // Join keeps whichever of manufacturer and product is present, so a missing value does
            // not leave a stray space.
            return Join(
                RegistryValue(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemManufacturer"),
                RegistryValue(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName"));
        }

        if (OperatingSystem.IsMacOS())
        {
            return Run("sysctl", "-n hw.model");
        }

        return Join(ReadFile("/sys/class/dmi/id/sys_vendor"), ReadFile("/sys/class/dmi/id/product_name"));
    }

    private static string? Cpu()
    {
        if (OperatingSystem.IsWindows())
        {
            return RegistryValue(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString");
        }

        if (OperatingSystem.IsMacOS())
        {
            return Run("sysctl", "-n machdep.cpu.brand_string");
        }

        var cpuinfo = ReadFile("/proc/cpuinfo");
        if (cpuinfo is null) return null;
        // The first "model name" line supplies the text after its first colon. For example, "model
        // name\t: X CPU" gives "X CPU". Without such a line, the result is null.
        var model = cpuinfo.Split('\n').FirstOrDefault(line => line.StartsWith("model name", StringComparison.Ordinal));
        return model?.Split(':', 2).ElementAtOrDefault(1)?.Trim();
    }

    private static string? Gpus(string? cpu)
    {
        // WindowsGpus is a lazy iterator, so registry errors surface while JoinAll enumerates it,
        // inside this try.
        try
        {
            if (OperatingSystem.IsWindows()) return JoinAll(WindowsGpus(), "; ");
        }
        catch (Exception ex)
        {
            return "n/a (" + ex.GetType().Name + ")";
        }

        // Apple Silicon has no discrete GPU card; the SoC brand *is* the GPU.
        if (OperatingSystem.IsMacOS()) return cpu is not null && cpu.StartsWith("Apple", StringComparison.Ordinal) ? cpu : null;

        // A machine with no matching cards yields null rather than an empty string.
        return JoinAll(LinuxGpus(), "; ");
    }

    /// <summary>Video adapters from the display-driver class key, in adapter order.</summary>
    [SupportedOSPlatform("windows")]
    private static IEnumerable<string> WindowsGpus()
    {
        const string ClassKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";
        using var video = Registry.LocalMachine.OpenSubKey(ClassKey);
        if (video is null) yield break;

        // Only subkeys whose names are all ASCII digits, such as "0000", are treated as adapters.
        // An adapter that cannot be opened or has no DriverDesc is skipped.
        foreach (var index in video.GetSubKeyNames().Where(name => name.All(char.IsAsciiDigit)))
        {
            RegistryKey? adapter;
            try { adapter = video.OpenSubKey(index); } catch (Exception) { continue; }
            if (adapter is null) continue;
            using var _ = adapter;
            if (adapter.GetValue("DriverDesc") is not string name) continue;

            var details = new List<string>();
            // The 64-bit size value is preferred, with the older value as fallback. The result
            // looks like "Name (8 GB, <driver version>)", using an invariant decimal point.
            if ((Bytes(adapter.GetValue("HardwareInformation.qwMemorySize")) ?? Bytes(adapter.GetValue("HardwareInformation.MemorySize"))) is { } bytes)
            {
                details.Add(Math.Round(bytes / 1_073_741_824.0, 1).ToString(CultureInfo.InvariantCulture) + " GB");
            }

            if (adapter.GetValue("DriverVersion") is string driver) details.Add(driver);
            yield return details.Count > 0 ? $"{name} ({string.Join(", ", details)})" : name;
        }
    }

    /// <summary>
    /// Registry DWORDs arrive as int and are reinterpreted as unsigned, so -1 reads as
    /// 4,294,967,295. Binary values of 4 or 8 bytes are decoded in machine byte order, and any
    /// other shape gives null.
    /// </summary>
    private static long? Bytes(object? value) => value switch
    {
        long l => l,
        int i => (uint)i,
        byte[] { Length: 4 } raw => BitConverter.ToUInt32(raw),
        byte[] { Length: 8 } raw => BitConverter.ToInt64(raw),
        _ => null,
    };

    // DRM cards under /sys, with the vendor's marketing name from the udev hardware
    // database where it is installed, or the raw PCI device id otherwise.
    private static IEnumerable<string> LinuxGpus()
    {
        if (!Directory.Exists("/sys/class/drm")) yield break;

        // The pattern "card?" matches exactly one character after "card", so card0 to card9 are
        // listed but connector entries such as "card0-HDMI-A-1" are not.
        foreach (var card in Directory.EnumerateDirectories("/sys/class/drm", "card?"))
        {
            var vendor = ReadFile(Path.Combine(card, "device", "vendor"));
            if (vendor is null) continue;

            // An unmapped vendor id appears as "vendor <id>". The raw device id file is used when
            // no udev model name is found.
            var name = (vendor switch { "0x10de" => "NVIDIA", "0x1002" => "AMD", "0x8086" => "Intel", _ => "vendor " + vendor })
                + " " + (UdevModel(card) ?? ReadFile(Path.Combine(card, "device", "device")));

            var driver = Driver(card);
            yield return driver is null ? name : name + " (" + driver + ")";
        }
    }

    private static string? UdevModel(string card)
    {
        // The card's PCI_SLOT_NAME from uevent, for example "0000:01:00.0", names the udev record
        // "/run/udev/data/+pci:0000:01:00.0". The model is read from that record's
        // "E:ID_MODEL_FROM_DATABASE=" line.
        var slot = ReadFile(Path.Combine(card, "device", "uevent"))?
            .Split('\n').FirstOrDefault(line => line.StartsWith("PCI_SLOT_NAME=", StringComparison.Ordinal))?
            .Split('=', 2)[1].Trim();
        if (slot is null) return null;

        var record = ReadFile("/run/udev/data/+pci:" + slot);
        var model = record?.Split('\n')
            .FirstOrDefault(line => line.StartsWith("E:ID_MODEL_FROM_DATABASE=", StringComparison.Ordinal))?
            .Split('=', 2)[1].Trim();
        return string.IsNullOrEmpty(model) ? null : model;
    }

    // The kernel driver is the suffix of the sysfs driver symlink; its version, where
    // exported, is in /sys/module/<driver>/version.
    private static string? Driver(string card)
    {
        try
        {
            // LinkTarget is null when the entry is not a symlink. For a target such as
            // ".../drivers/foo", the driver is "foo", joined with its module version when one
            // exists.
            var link = new DirectoryInfo(Path.Combine(card, "device", "driver")).LinkTarget;
            if (link is null) return null;
            var driver = Path.GetFileName(link);
            return Join(driver, ReadFile("/sys/module/" + driver + "/version"));
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string? ExecutionProviders()
    {
        try
        {
            OnnxModel.EnsureOrtLoggingConfigured();
            // Providers are keyed by short name and sorted case-insensitively, so the output is
            // alphabetical, not in priority order. Each key collects the device types reported for
            // it, for example "CPU:cpu".
            var order = new SortedDictionary<string, SortedSet<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in OrtEnv.Instance().GetAvailableProviders())
            {
                order.TryAdd(ShortName(name), []);
            }

            // Device enumeration failing here is ignored, so the plain provider names are still
            // reported.
            try
            {
                foreach (var device in OrtEnv.Instance().GetEpDevices())
                {
                    var name = ShortName(device.EpName);
                    order.TryAdd(name, []);
                    order[name].Add(device.HardwareDevice.Type.ToString().ToLowerInvariant());
                }
            }
            catch (Exception)
            {
            }

            return string.Join(", ", order.Select(pair =>
                pair.Value.Count > 0 ? pair.Key + ":" + string.Join("+", pair.Value) : pair.Key));
        }
        catch (Exception ex)
        {
            return "n/a (" + ex.GetType().Name + ")";
        }
    }

    /// <summary>
    /// Example: "CPUExecutionProvider" becomes "CPU".
    /// </summary>
    private static string ShortName(string provider) => provider.Replace("ExecutionProvider", string.Empty, StringComparison.Ordinal);

    private static async Task<string?> EncodersAsync()
    {
        try
        {
            // Only the dictionary's values are listed, in its enumeration order.
            return string.Join(", ", (await FFmpegUtils.DetectedEncodersAsync.ConfigureAwait(false)).Values);
        }
        catch (Exception ex)
        {
            return "n/a (" + ex.GetType().Name + ")";
        }
    }

    [SupportedOSPlatform("windows")]
    private static string? RegistryValue(string key, string name)
    {
        try
        {
            using var subkey = Registry.LocalMachine.OpenSubKey(key);
            // Only non-blank string values count, and they are returned trimmed. Other value
            // types, or a missing key, give null.
            return subkey?.GetValue(name) is string value && value.Trim().Length > 0 ? value.Trim() : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string? ReadFile(string path)
    {
        try
        {
            // A missing, empty or unreadable file all give null, so callers can chain with Join
            // and ??.
            return File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } text ? text : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string? Run(string file, string arguments)
    {
        try
        {
            var psi = new ProcessStartInfo(file, arguments)
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var process = System.Diagnostics.Process.Start(psi);
            if (process is null) return null;
            // Output is read to the end before waiting, so the child cannot stall on a full pipe.
            // The 3-second limit bounds only the wait after output closes. Only the first line is
            // returned.
            var output = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit(3000);
            return output.Length > 0 ? output.Split('\n')[0].Trim() : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Example: ("A", null) gives "A", and (null, null) gives null.
    /// </summary>
    private static string? Join(string? left, string? right) =>
        left is null ? right : right is null ? left : left + " " + right;

    private static string? JoinAll(IEnumerable<string> parts, string separator) =>
        string.Join(separator, parts) is { Length: > 0 } all ? all : null;
}
