using System.Runtime.Versioning;
using System.Text;
using System.Diagnostics;
using Core.Runtime;
using Core.Utils.Logging;
using Core.Utils.Process;

namespace Core.Utils.Update;

/// <summary>
/// The part of the update that cannot run inside the process being replaced: verifying
/// what was downloaded, taking the running instance out of the way and putting the new
/// version in its place.
/// </summary>
/// <remarks>
/// The swap cannot run in the process it removes: a detached helper process performs it
/// after this instance has exited, and relaunches the new version when asked to.
/// </remarks>
internal static class UpdateApplier
{
    private const string StagePrefix = ".autocam-update-";
    private const string StartMarkerFileName = "installer_started.txt";

    private static readonly TimeSpan InstallerStartTimeout = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan StaleStageAge = TimeSpan.FromDays(1);

    // The installed version's own folder on Windows. Null elsewhere and in a development
    // build.
    public static string? RunningInstanceRoot =>
        EnvironmentResolver.IsWindows && !EnvironmentResolver.IsDevelopmentEnvironment ? InstallTarget : null;

    // The running version's root folder, without a trailing separator.
    private static string InstallTarget =>
        Path.TrimEndingDirectorySeparator(EnvironmentResolver.RootPath);

    /// <summary>What the helper needs to know, and any work files it will leave behind it.</summary>
    public sealed record Helper(string Executable, IReadOnlyList<string> Args, string LogPath, string? Stage, string? StartMarker = null);

    /// <summary>
    /// The file name of the downloaded payload for this update.
    /// </summary>
    /// <remarks>
    /// On Windows this is the full installer, which <see cref="WindowsHelper"/> runs silently
    /// before relaunching what is installed.
    /// </remarks>
    public static string PayloadFileName
    {
        get
        {
            if (EnvironmentResolver.IsWindows) return "Autocam_Installer.exe";
            // The image: it is mounted in place and its app copied out.
            if (EnvironmentResolver.IsMacOS) return "Autocam.dmg";
            return "Autocam.zip";
        }
    }

    /// <summary>
    /// Where a new version must be able to take the place of the one that is running:
    /// the running version's own folder if that folder can be written to.
    /// </summary>
    /// <remarks>
    /// null on Windows, where the update goes through the installer.
    /// </remarks>
    /// <param name="reason">Why not, when the result is null.</param>
    public static string? FindInPlaceTarget(out string? reason)
    {
        reason = null;
        if (EnvironmentResolver.IsWindows) return null;
        if (EnvironmentResolver.IsDevelopmentEnvironment)
        {
            reason = "this is a development build";
            return null;
        }

        var target = InstallTarget;
        // A translocated app runs from a read-only randomised path, so replacing it in place
        // cannot work.
        if (target.Contains("/AppTranslocation/", StringComparison.Ordinal))
        {
            reason = $"the app is translocated ({target})";
            return null;
        }

        // The folder to replace: the macOS Autocam.app or the Linux install directory, with
        // its parent directory checked along with it.
        var parent = Path.GetDirectoryName(target) ?? target;
        // The parent must be writable on every platform because the stage is created beside the
        // target there; on Linux the install folder itself must be writable too.
        var unwritable = !IsWritable(parent) ? parent : EnvironmentResolver.IsLinux && !IsWritable(target) ? target : null;
        if (unwritable != null) reason = $"no write access to {unwritable}";
        return unwritable == null ? target : null;
    }

    /// <summary>
    /// Another process running an executable from inside the given install folder.
    /// </summary>
    public static bool OtherInstanceRunning(string target)
    {
        // Prefix match against the full path. A process whose path cannot be seen
        // at all - another user's, or one that exits while it is being looked at -
        // counts as not running from there.
        var prefix = target + Path.DirectorySeparatorChar;
        var running = false;
        foreach (var process in System.Diagnostics.Process.GetProcesses())
        {
            using (process)
            {
                // Any exception, including one for a process that cannot be inspected, leaves that
                // process counted as not running.
                try { if (process.Id != Environment.ProcessId && process.MainModule?.FileName?.StartsWith(prefix, StringComparison.Ordinal) == true) running = true; }
                catch { }
            }
        }
        return running;
    }

    /// <summary>
    /// A fresh folder under the temp folder to download into and unpack in.
    /// </summary>
    public static string CreateWorkDir() =>
        Directory.CreateDirectory(Path.Combine(EnvironmentResolver.TempPath, $"update-{Guid.NewGuid():N}")).FullName;

    /// <summary>
    /// Stages the new version where it must end up, and builds the helper that puts it in
    /// place, closes this instance and takes over.
    /// </summary>
    /// <remarks>
    /// On macOS and Linux the new version is unpacked next to its eventual location, so the
    /// swap needs no copying. A stage that could not be prepared is removed again.
    /// </remarks>
    public static async Task<Helper> PrepareAsync(string workDir, string payload, string? target, string version, bool relaunch, Action<string>? log, CancellationToken ct)
    {
        var logPath = Path.Combine(workDir, "update.log");
        // A failure reported by an earlier run must not be reported again.
        File.Delete(StatusPath);
        if (EnvironmentResolver.IsWindows) return WindowsHelper(workDir, payload, relaunch, logPath);
        if (target == null) throw new InvalidOperationException("no in-place update target");

        // The stage sits in the target's parent, on the same volume, so the helper can swap by
        // rename instead of copying.
        var stage = Path.Combine(Path.GetDirectoryName(target)!, StagePrefix + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(stage);
            string newAppTarget;
            if (EnvironmentResolver.IsMacOS)
            {
                newAppTarget = await StageMacAsync(payload, stage, target, version, log, ct);
            }
            else
            {
                newAppTarget = StageLinux(payload, stage, target, ct);
            }

            const string script = "apply_update.sh";
            var scriptPath = Path.Combine(workDir, script);
            // The script is copied out of the assembly into the work folder because the helper
            // must run it after this process and its files are gone.
            using (var res = typeof(UpdateApplier).Assembly.GetManifestResourceStream(script) ?? throw new InvalidOperationException($"{script} resource missing"))
            using (var outFile = File.Create(scriptPath))
                res.CopyTo(outFile);

            // Arguments are the pid to wait for, the folder to replace, the staged app target,
            // the stage folder, "1" to relaunch or "0", the helper's log and the failure file.
            return new Helper(
                "/usr/bin/nohup",
                ["/bin/bash", scriptPath, Environment.ProcessId.ToString(), target, newAppTarget, stage, relaunch ? "1" : "0", logPath, StatusPath],
                logPath, stage);
        }
        catch
        {
            // Any failure, including cancellation, removes the half-built stage before the
            // exception is passed on.
            DeleteDirectory(stage);
            throw;
        }
    }

    /// <summary>Throws away a stage that the helper did not have or did not succeed with.</summary>
    public static void DiscardStage(string? stage)
    {
        if (stage != null) DeleteDirectory(stage);
    }

    /// <summary>Where a failed update's reason is handed over, in the temp folder.</summary>
    private static string StatusPath => Path.Combine(EnvironmentResolver.TempPath, "update_failed.txt");

    /// <summary>
    /// The failure a previous update reported, read once, or null.
    /// </summary>
    public static string? TakeFailure()
    {
        try
        {
            if (!File.Exists(StatusPath)) return null;
            // A file holding only blank text still counts as a failure, reported as "unknown
            // error".
            var reason = File.ReadLines(StatusPath).FirstOrDefault()?.Trim() ?? "";
            // The file is deleted on reading, so each failure is reported once.
            File.Delete(StatusPath);
            return reason.Length > 0 ? reason : "unknown error";
        }
        catch { return null; }
    }

    /// <summary>
    /// Removes stage folders next to the install folder that a run left behind.
    /// </summary>
    /// <remarks>
    /// A stage that still holds an <c>old</c> folder is only logged; other stages are
    /// removed once they are older than <see cref="StaleStageAge"/>.
    /// </remarks>
    public static Task CleanupLeftoversAsync() => Task.Run(() =>
    {
        try
        {
            if (EnvironmentResolver.IsWindows || EnvironmentResolver.IsDevelopmentEnvironment) return;
            var parent = Path.GetDirectoryName(InstallTarget);
            if (parent == null) return;
            foreach (var dir in Directory.EnumerateDirectories(parent, StagePrefix + "*"))
                if (Directory.Exists(Path.Combine(dir, "old"))) Logger.Log($"[update] a previous version was left in {dir}", logToErrorStream: true);
                else if (DateTime.UtcNow - Directory.GetLastWriteTimeUtc(dir) > StaleStageAge) DeleteDirectory(dir);
        }
        catch { }
    });

    private static async Task<string> StageMacAsync(string dmg, string stage, string target, string version, Action<string>? log, CancellationToken ct)
    {
        var mountPoint = Path.Combine(EnvironmentResolver.TempPath, $"mnt-{Guid.NewGuid():N}");
        var stagedAppPath = Path.Combine(stage, "new.app");
        try
        {
            // The image is mounted read-only at a private mount point with no Finder window;
            // without -mountpoint the volume path would not be known.
            await RunCheckedAsync("hdiutil", ["attach", dmg, "-nobrowse", "-readonly", "-noverify", "-noautoopen", "-quiet", "-mountpoint", mountPoint], ct);
            var apps = Directory.GetDirectories(mountPoint, "*.app");
            // Exactly one app is accepted, so the bundle to copy is never ambiguous.
            if (apps.Length != 1) throw new InvalidDataException($"expected one .app in the update image, found {apps.Length}");
            // ditto copies the bundle preserving symlinks, permissions and extended attributes,
            // which the signature check that follows depends on.
            await RunCheckedAsync("ditto", [apps[0], stagedAppPath], ct);
        }
        finally
        {
            // Not cancellable: a cancellation that reaches this finally must not leave the
            // image attached.
            await ProcessRunner.RunAsync("hdiutil", ["detach", mountPoint, "-force", "-quiet"], "", log: null, logError: null);
        }

        // The copy is verified, not the mounted image, so what gets installed is exactly what was
        // checked.
        await RunCheckedAsync("codesign", ["--verify", "--deep", "--strict", stagedAppPath], ct);
        var newTeam = await TeamIdentifierAsync(stagedAppPath, ct);
        var installedTeam = await TeamIdentifierAsync(target, ct);
        // Both apps are read the same way; if neither has a team, both report "not set" and the
        // check passes.
        if (newTeam != installedTeam)
            throw new InvalidDataException($"team identifier mismatch: installed {installedTeam}, update {newTeam}");

        var plist = Path.Combine(stagedAppPath, "Contents", "Info.plist");
        var bundleId = await PlistValueAsync(plist, "CFBundleIdentifier", ct);
        var bundleVersion = await PlistValueAsync(plist, "CFBundleShortVersionString", ct);
        if (bundleId != MacBundleId)
            throw new InvalidDataException($"unexpected bundle identifier {bundleId}");
        // The bundle must carry exactly the announced version string; no normalising is done, so
        // "1.2" and "1.2.0" differ.
        if (bundleVersion != version)
            throw new InvalidDataException($"update bundle is version {bundleVersion}, update signal says {version}");
        log?.Invoke($"* staged and verified {stagedAppPath} (team {newTeam})");
        return stagedAppPath;
    }

    private static string StageLinux(string zip, string stage, string target, CancellationToken ct)
    {
        System.IO.Compression.ZipFile.ExtractToDirectory(zip, stage);
        // Extraction itself is not cancellable; cancellation is checked only once it finishes.
        ct.ThrowIfCancellationRequested();

        var extracted = Directory.GetDirectories(stage);
        if (extracted.Length != 1) throw new InvalidDataException($"expected one folder in the update archive, found {extracted.Length}");
        var newTarget = Path.Combine(extracted[0], "AutocamGUI");
        // On Linux the execute bit must survive extraction, or the relaunch would fail.
        if (!File.Exists(newTarget) || (!OperatingSystem.IsWindows() && !File.GetUnixFileMode(newTarget).HasFlag(UnixFileMode.UserExecute)))
            throw new InvalidDataException($"{newTarget} is missing or not executable");

        // Native libraries of the installed version that the archive lacks are carried over.
        foreach (var libraryFile in Directory.EnumerateFiles(target, "*.so*"))
        {
            var replacement = Path.Combine(extracted[0], Path.GetFileName(libraryFile));
            // Libraries the archive does contain are never overwritten by the installed ones.
            if (!File.Exists(replacement)) File.Copy(libraryFile, replacement);
            ct.ThrowIfCancellationRequested();
        }

        return extracted[0];
    }

    // Waits until the Windows helper reports through the marker file that the installer
    // started, or why it did not.
    public static async Task WaitForInstallerStartAsync(string marker, CancellationToken ct)
    {
        var deadline = DateTime.UtcNow + InstallerStartTimeout;
        while (DateTime.UtcNow < deadline)
        {
            var state = "";
            // The marker may be half-written or locked while the helper writes it; an IOException
            // just retries on the next poll.
            try { if (File.Exists(marker)) state = (await File.ReadAllTextAsync(marker, ct)).Trim(); } catch (IOException) { }
            // Trim removes the line ending Set-Content adds.
            if (state == "started") return;
            // Anything else the helper wrote is the reason it never will be.
            if (state.Length > 0) throw new InvalidOperationException("the installer did not start: " + state);
            await Task.Delay(200, ct);
        }
        throw new TimeoutException("the installer did not start within " + InstallerStartTimeout.TotalMinutes.ToString("F0") + " minutes");
    }

    /// <summary>
    /// The helper on Windows, which runs the downloaded installer silently.
    /// </summary>
    /// <remarks>
    /// It waits for this instance to exit, relaunches the GUI after a successful install if
    /// asked to, and otherwise records the failure and runs the installer again with its
    /// wizard.
    /// </remarks>
    private static Helper WindowsHelper(string workDir, string installer, bool relaunch, string logPath)
    {
        // Single-quoted PowerShell strings take no escapes except a doubled quote, so O'Brien
        // becomes 'O''Brien'.
        static string Quote(string s) => "'" + s.Replace("'", "''") + "'";
        var gui = Path.Combine(AppContext.BaseDirectory, "AutocamGUI.exe");
        // The silent run's log.
        var silentLog = Path.Combine(workDir, "update_installer.log");
        // The wizard fallback's own log, so it is not mistaken for the silent run's.
        var wizardLog = Path.Combine(workDir, "update_installer_wizard.log");
        var startMarker = Path.Combine(workDir, StartMarkerFileName);
        // The transcript records the whole helper run in logPath, including the output lines
        // written below.
        var script = $"Start-Transcript -Path {Quote(logPath)}; " +
            $"try {{ $p = Start-Process -FilePath {Quote(installer)} -ArgumentList '/SILENT','/SUPPRESSMSGBOXES','/NORESTART',{Quote($"/LOG=\"{silentLog}\"")} -PassThru -ErrorAction Stop }} " +
            $"catch {{ Set-Content -LiteralPath {Quote(startMarker)} -Value ('failed: ' + $_) -Encoding UTF8; exit 1 }}; Set-Content -LiteralPath {Quote(startMarker)} -Value 'started' -Encoding UTF8; " +
            "Write-Output \"installer started as pid $($p.Id)\"; " +
            $"$autocam = Get-Process -Id {Environment.ProcessId} -ErrorAction SilentlyContinue; " +
            "if ($autocam -and -not $autocam.WaitForExit(60000)) { Write-Output 'Autocam has not exited; the installer closes it' }; " +
            "$p.WaitForExit(); $code = $p.ExitCode; Write-Output \"installer exit code: $code\"; " +
            "if ($code -eq 0) { " + (relaunch ? $"Start-Process -FilePath {Quote(gui)}; " : "") + "exit 0 }; " +
            // The failure file names the silent run's log and its exit code.
            $"Set-Content -LiteralPath {Quote(StatusPath)} -Value ('the installer failed (exit code ' + $code + '), details in ' + {Quote(silentLog)}); " +
            "Write-Output 'running the installer again with its wizard'; " +
            $"try {{ $w = Start-Process -FilePath {Quote(installer)} -ArgumentList '/NORESTART',{Quote($"/LOG=\"{wizardLog}\"")} -Wait -PassThru -ErrorAction Stop; $wizard = $w.ExitCode }} " +
            "catch { $wizard = 'none, it did not start'; Write-Output $_ }; " +
            // The status file stays once the wizard fails: its message already names the silent run's log.
            "Write-Output \"wizard exit code: $wizard\"; if ($wizard -eq 0) { Remove-Item -LiteralPath " + Quote(StatusPath) + " -Force -ErrorAction SilentlyContinue }";

        // The script is passed whole through -Command so no script file has to outlive this
        // process.
        return new Helper("powershell.exe", ["-NoProfile", "-NonInteractive", "-WindowStyle", "Hidden",
            "-ExecutionPolicy", "Bypass", "-Command", script], logPath, null, startMarker);
    }

    private static async Task<string> RunCheckedAsync(string exe, IReadOnlyList<string> args, CancellationToken ct)
    {
        var output = new StringBuilder();
        var exit = await ProcessRunner.RunAsync(exe, args, "",
            log: line => output.AppendLine(line), logError: line => output.AppendLine(line), ct: ct);
        ct.ThrowIfCancellationRequested();
        // The error names only the first argument, such as "hdiutil attach", along with the tool's
        // combined output.
        if (exit != 0) throw new InvalidOperationException($"{exe} {args[0]} failed ({exit}): {output.ToString().Trim()}");
        return output.ToString();
    }

    private static async Task<string> TeamIdentifierAsync(string app, CancellationToken ct)
    {
        var output = await RunCheckedAsync("codesign", ["-dv", app], ct);
        // 15 is the length of "TeamIdentifier=", so the slice keeps the value after the equals
        // sign.
        return output.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("TeamIdentifier=", StringComparison.Ordinal))?[15..] ?? "not set";
    }

    private static async Task<string> PlistValueAsync(string plist, string key, CancellationToken ct) =>
        (await RunCheckedAsync("/usr/libexec/PlistBuddy", ["-c", $"Print :{key}", plist], ct)).Trim();

    private static bool IsWritable(string dir)
    {
        // A probe with a random name cannot clash with an existing file or with another run's
        // probe.
        var probe = Path.Combine(dir, $".autocam-write-test-{Guid.NewGuid():N}");
        try
        {
            File.WriteAllBytes(probe, []);
            File.Delete(probe);
            return true;
        }
        catch { return false; }
    }

    private static void DeleteDirectory(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); } catch { }
    }

    private const string MacBundleId = "sport.once.autocam.app";
}
