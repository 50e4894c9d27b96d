/*
 * Resolves, once per process, the application's version, whether it runs from a development tree,
 * the operating system and architecture, and the folder and file locations the rest of the program
 * reads. Each value sits in its own Lazy field, and many factories read others: RootPath feeds
 * most install-relative paths, and the macOS bundle fields feed the macOS branches. Most path
 * factories check development first, then use RootPath on Windows or Linux and the app bundle on
 * macOS. The temp and persistent folder properties create their directories on first read, while
 * the others only compose paths.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Core.Utils.Logging;

namespace Core.Runtime;

public static class EnvironmentResolver
{
    public static readonly DateTime CurrentVersionCutoffDate = new(2027, 3, 10);

    // Ensures single evaluation of environment properties
    private static readonly Lazy<string> _appVersion = new(() =>
    {
        var assembly = typeof(EnvironmentResolver).Assembly;
        var informationalVersion = assembly
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;

        if (!string.IsNullOrWhiteSpace(informationalVersion))
            return informationalVersion.Split('+')[0];

        return assembly.GetName().Version?.ToString() ?? "0.0.0";
    });

    public static string AppVersion => _appVersion.Value;

    /// <summary>
    /// AppContext.BaseDirectory is the folder holding the running app's assemblies; every ancestor
    /// search and install-relative path below starts from it.
    /// </summary>
    private static readonly Lazy<string> _baseDir = new(() =>
    {
        return AppContext.BaseDirectory;
    }); 


    private static readonly Lazy<bool> _isDevelopmentEnvironment = new(() =>
    {
        // The variable matches in any letter case, e.g. Development or DEVELOPMENT; any other
        // value, or none, falls through to the folder check.
        if (string.Equals(Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT"), "development", StringComparison.InvariantCultureIgnoreCase))
        {
            return true; // Explicitly set environment variable for development
        }

        // Three levels up from a build output folder such as Project/bin/Debug/net8.0 is the
        // project folder, so a .csproj there marks a run from a build output tree.
        var projectDir = new DirectoryInfo(Path.Combine(_baseDir.Value, "..", "..", ".."));

        try
        {
            return projectDir.EnumerateFiles("*.csproj", SearchOption.TopDirectoryOnly).Any();
        }
        catch
        {
            return false; // Directory access failed
        }
    });

    public static bool IsDevelopmentEnvironment => _isDevelopmentEnvironment.Value;

    private static readonly Lazy<OSPlatform> _os = new(() =>
    {
        // Windows is tested before OSX and Linux; a platform matching none gets a custom Unknown
        // value, for which IsWindows, IsMacOS and IsLinux all return false.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return OSPlatform.Windows;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            return OSPlatform.OSX;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            return OSPlatform.Linux;

        return OSPlatform.Create("Unknown");
    });

    public static OSPlatform OS => _os.Value;
    public static bool IsWindows => OS == OSPlatform.Windows;
    public static bool IsMacOS => OS == OSPlatform.OSX;
    public static bool IsLinux => OS == OSPlatform.Linux;

    private static readonly Lazy<Architecture> _arch = new(() =>
    {
        // OSArchitecture reports the operating system's architecture, which can differ from the
        // process architecture, e.g. an x64 process under emulation on an Arm64 machine.
        return RuntimeInformation.OSArchitecture;
    });

    public static Architecture Arch => _arch.Value;

    /// <summary>
    /// Walks from the base directory up through its ancestors and returns the first whose name ends
    /// in .app, e.g. .../Foo.app/Contents/MacOS gives .../Foo.app. An exception during the walk is
    /// logged and, like reaching the filesystem root, ends in InvalidOperationException, so callers
    /// never get a null result.
    /// </summary>
    private static string TryGetMacOSBundlePath()
    {
        try
        {
            var macosBundleDir = new DirectoryInfo(_baseDir.Value);
            while (macosBundleDir != null)
            {
                if (macosBundleDir.Name.EndsWith(".app"))
                {
                    return macosBundleDir.FullName;
                }
                macosBundleDir = macosBundleDir.Parent;
            }
        }
        catch (Exception e)
        {
            Logger.Log($"[resolver] Error getting macOS bundle path: {e.Message}", true);
        }

        throw new InvalidOperationException("MacOS bundle path not found.");
    }

    /// <summary>
    /// Same upward walk, stopping at the first folder that contains .git either as a directory or
    /// as a file, the file form being how git marks worktrees and submodules; with no match it
    /// throws.
    /// </summary>
    private static string TryGetGitRoot()
    {
        try
        {
            var gitDir = new DirectoryInfo(_baseDir.Value);
            while (gitDir != null)
            {
                var gitPath = Path.Combine(gitDir.FullName, ".git");
                if (Directory.Exists(gitPath) || File.Exists(gitPath))
                {
                    return gitDir.FullName;
                }
                gitDir = gitDir.Parent;
            }
        }
        catch (Exception e)
        {
            Logger.Log($"[resolver] Error getting git root path: {e.Message}", true);
        }

        throw new InvalidOperationException("Git root path not found.");
    }

    /// <summary>
    /// The bundle lookup and its Contents/Resources and Contents/MacOS subfolders are cached
    /// separately; Lazy keeps a thrown exception, so outside a bundle every later read of these
    /// rethrows the same InvalidOperationException.
    /// </summary>
    private static readonly Lazy<string> _macOSBundlePath = new(() => TryGetMacOSBundlePath());
    private static readonly Lazy<string> _macOSBundleResourcesPath = new(() => Path.Combine(_macOSBundlePath.Value, "Contents", "Resources"));
    private static readonly Lazy<string> _macOSBundleBinPath = new(() => Path.Combine(_macOSBundlePath.Value, "Contents", "MacOS"));

    private static readonly Lazy<string> _rootPath = new(() =>
    {
        // Development is checked before the platform, so a development run on macOS uses the git
        // root, not a bundle; outside a git tree this throws, and the Lazy rethrows it on each
        // later read.
        if (IsDevelopmentEnvironment)
            return TryGetGitRoot();

        if (OS == OSPlatform.Windows)
            return _baseDir.Value;

        // Calls the bundle search directly, a separate evaluation from the cached
        // _macOSBundlePath.
        if (OS == OSPlatform.OSX)
            return TryGetMacOSBundlePath();

        if (OS == OSPlatform.Linux)
            return _baseDir.Value;

        return _baseDir.Value;
    });

    public static string RootPath => _rootPath.Value;

    /// <summary>
    /// Built in every mode, though only the development branches below read it.
    /// </summary>
    private static readonly Lazy<string> _developmentRuntimePath = new(() =>
        Path.Combine(_rootPath.Value, "dev_runtime"));
    public static string DevelopmentRuntimePath => _developmentRuntimePath.Value;

    private static readonly Lazy<string> _tempPath = new(() =>
    {
        // A per-user subfolder of the system temp folder, named with the user name;
        // CreateDirectory does nothing when it already exists.
        var tempPath = Path.Combine(Path.GetTempPath(), $"Autocam-{Environment.UserName}");
        Directory.CreateDirectory(tempPath);
        return tempPath;
    });

    public static string TempPath => _tempPath.Value;

    private static readonly Lazy<string> _oncePersistentPath = new(() =>
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string path;
        if (OS == OSPlatform.Windows)
        {
            var appData = Environment.GetEnvironmentVariable("LOCALAPPDATA");
            // An empty or whitespace LOCALAPPDATA falls back to AppData/Local under the user
            // profile.
            if (string.IsNullOrWhiteSpace(appData))
                appData = Path.Combine(home, "AppData", "Local");

            path = Path.Combine(appData, "Once");
        }
        else if (OS == OSPlatform.OSX)
        {
            path = Path.Combine(home, "Library", "Application Support", "Once");
        }
        else
        {
            // Linux and unrecognised platforms use a hidden dot folder directly under the home
            // directory.
            path = Path.Combine(home, ".Once");
        }

        // Created on first read; if creation throws, the Lazy caches the exception and rethrows it
        // on every later read.
        Directory.CreateDirectory(path);
        return path;
    });

    public static string OncePersistentPath => _oncePersistentPath.Value;

    private static readonly Lazy<string> _autocamPersistentPath = new(() =>
    {
        // Reading this first forces creation of the parent folder through _oncePersistentPath.
        var path = Path.Combine(_oncePersistentPath.Value, "Autocam");
        Directory.CreateDirectory(path);
        return path;
    });

    public static string AutocamPersistentPath => _autocamPersistentPath.Value;

    private static readonly Lazy<string> _assetsPath = new(() =>
    {
        // Outside development this is an empty string rather than a path; the non-development
        // branches of the models and watermark paths use RootPath or the bundle instead.
        if (!IsDevelopmentEnvironment)
            return string.Empty; // Not applicable for production builds

        return Path.Combine(_rootPath.Value, "assets");
    });

    public static string AssetsPath => _assetsPath.Value;

    private static readonly Lazy<string> _sourcePath = new(() =>
    {
        // Same empty-string rule as the assets path.
        if (!IsDevelopmentEnvironment)
            return string.Empty; // Not applicable for production builds

        return Path.Combine(_rootPath.Value, "src");
    });

    public static string SourcePath => _sourcePath.Value;

    private static readonly Lazy<string> _norneviaPath = new(() =>
    {
        // Development takes the native folder from dev_runtime under the git root; non-development
        // macOS keeps it beside the executable in Contents/MacOS, other platforms under RootPath.
        if (IsDevelopmentEnvironment)
            return Path.Combine(_developmentRuntimePath.Value, "mio");

        if (OS == OSPlatform.Windows || OS == OSPlatform.Linux)
            return Path.Combine(_rootPath.Value, "mio");

        if (OS == OSPlatform.OSX)
            return Path.Combine(_macOSBundleBinPath.Value, "mio");

        return Path.Combine(_rootPath.Value, "mio");
    });

    public static string NorneviaPath => _norneviaPath.Value;

    private static readonly Lazy<string> _defaultLibExtension = new(() =>
    {
        // An unrecognised platform gets no extension, so library paths end in the bare name.
        if (OS == OSPlatform.Windows)
            return ".dll";
        if (OS == OSPlatform.OSX)
            return ".dylib";
        if (OS == OSPlatform.Linux)
            return ".so";

        return string.Empty;
    });

    private static readonly Lazy<string> _defaultExecutableExtension = new(() =>
    {
        // Only Windows executables carry a suffix; elsewhere the name stands alone.
        if (OS == OSPlatform.Windows)
            return ".exe";

        return string.Empty;
    });

    /// <summary>
    /// Library and tool paths are rebuilt on each access but rest on the cached NorneviaPath.
    /// </summary>
    public static string LibFFioPath => Path.Combine(NorneviaPath, $"ffio{_defaultLibExtension.Value}");
    /// <summary>
    /// On Linux this gives NorneviaPath/cyren.so, on macOS NorneviaPath/cyren.dylib.
    /// </summary>
    public static string LibCyrenPath => Path.Combine(NorneviaPath, $"cyren{_defaultLibExtension.Value}");
    /// <summary>
    /// The tool names test for Windows directly instead of reading _defaultExecutableExtension,
    /// which yields the same suffix.
    /// </summary>
    public static string FFmpegPath => Path.Combine(NorneviaPath, OS == OSPlatform.Windows ? "ffmpeg.exe" : "ffmpeg");
    public static string FFprobePath => Path.Combine(NorneviaPath, OS == OSPlatform.Windows ? "ffprobe.exe" : "ffprobe");

    private static readonly Lazy<string> _stitcherPath = new(() =>
    {
        // Each layout keeps the executable in its own stitcher subfolder, e.g. development on
        // Windows gives root/dev_runtime/stitcher/stitcher.exe.
        string stitcherExecutableName = $"stitcher{_defaultExecutableExtension.Value}";
        if (IsDevelopmentEnvironment)
            return Path.Combine(_developmentRuntimePath.Value, "stitcher", stitcherExecutableName);

        if (OS == OSPlatform.Windows || OS == OSPlatform.Linux)
            return Path.Combine(_rootPath.Value, "stitcher", stitcherExecutableName);

        if (OS == OSPlatform.OSX)
            return Path.Combine(_macOSBundleBinPath.Value, "stitcher", stitcherExecutableName);

        return Path.Combine(_rootPath.Value, "stitcher", stitcherExecutableName);
    });

    public static string StitcherPath => _stitcherPath.Value;

    private static readonly Lazy<string> _autocamCliPath = new(() =>
    {
        string autocamCliExecutableName = $"AutocamCLI{_defaultExecutableExtension.Value}";
        if (IsDevelopmentEnvironment)
        {
            // Release is probed before Debug, so when both builds exist the Release one is chosen.
            var config = new[] { "Release", "Debug" };
            // The leaf name of the base directory is used as the runtime identifier segment, e.g.
            // a base directory ending in win-x64 leads to Cli/bin/Release/win-x64.
            var runtimeIdentifier = new DirectoryInfo(_baseDir.Value).Name;

            foreach (var configuration in config)
            {
                var autocamCli = Path.Combine(_rootPath.Value, "Cli", "bin", configuration, runtimeIdentifier, autocamCliExecutableName);
                if (File.Exists(autocamCli))
                    return autocamCli;
            }

            // Default to the first configuration if neither exists
            return Path.Combine(_rootPath.Value, "Cli", "bin", config[0], runtimeIdentifier, autocamCliExecutableName);
        }

        // Outside development the tool is expected next to the running app on every platform,
        // macOS included.
        return Path.Combine(AppContext.BaseDirectory, autocamCliExecutableName);
    });

    public static string AutocamCliPath => _autocamCliPath.Value;

    private static readonly Lazy<string> _onnxModelsPath = new(() =>
    {
        // Development reads models from the assets folder; macOS keeps them under the bundle's
        // Contents/Resources, other platforms under RootPath.
        if (IsDevelopmentEnvironment)
            return Path.Combine(_assetsPath.Value, "models");

        if (OS == OSPlatform.Windows || OS == OSPlatform.Linux)
            return Path.Combine(_rootPath.Value, "onnx_models");

        if (OS == OSPlatform.OSX)
            return Path.Combine(_macOSBundleResourcesPath.Value, "onnx_models");

        return Path.Combine(_rootPath.Value, "onnx_models");
    });

    public static string OnnxModelsPath => _onnxModelsPath.Value;

    private static readonly Lazy<string> _calibrationPath = new(() =>
    {
        // Development points at calibration data in the tree's tools/stitching folder instead of a
        // top-level calibration folder.
        if (IsDevelopmentEnvironment)
            return Path.Combine(_rootPath.Value, "tools", "stitching", "calibration");

        if (OS == OSPlatform.Windows || OS == OSPlatform.Linux)
            return Path.Combine(_rootPath.Value, "calibration");

        if (OS == OSPlatform.OSX)
            return Path.Combine(_macOSBundleResourcesPath.Value, "calibration");

        return Path.Combine(_rootPath.Value, "calibration");
    });

    public static string CalibrationPath => _calibrationPath.Value;

    private static readonly Lazy<string> _onceWatermarkPath = new(() =>
    {
        // Same development, Windows or Linux, and macOS split as the models path, with the image
        // under an images folder in each.
        if (IsDevelopmentEnvironment)
            return Path.Combine(_assetsPath.Value, "images", "once_watermark.png");

        if (OS == OSPlatform.Windows || OS == OSPlatform.Linux)
            return Path.Combine(_rootPath.Value, "images", "once_watermark.png");

        if (OS == OSPlatform.OSX)
            return Path.Combine(_macOSBundleResourcesPath.Value, "images", "once_watermark.png");

        return Path.Combine(_rootPath.Value, "images", "once_watermark.png");
    });

    public static string OnceWatermarkPath => _onceWatermarkPath.Value;
}
