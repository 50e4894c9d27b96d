/*
 * Resolves the native libraries imported by this assembly from a mio directory instead of the
 * default search. A module initializer registers Resolve before any code in the assembly runs.
 * Resolve maps each requested name to one of three logical names, then tries files in the
 * directory set by ConfigurePath before the mio folder beside the assembly. The same configured
 * directory also supplies the paths to the ffmpeg and ffprobe executables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Nornevia;

public static class NativeLibraryLoader
{
    /// <summary>
    /// These are the logical library names used by the imports; a request for any other name is
    /// left to the runtime's default resolution.
    /// </summary>
    internal const string Ffio = "ffio";
    internal const string Waveplay = "waveplay";
    internal const string Cyren = "cyren";
    private static string? _configuredMioDirectory;

    [ModuleInitializer]
    internal static void Initialize()
    {
        try
        {
            // This throws InvalidOperationException when a resolver is already set for this
            // assembly, which is ignored below.
            NativeLibrary.SetDllImportResolver(typeof(NativeLibraryLoader).Assembly, Resolve);
        }
        catch (InvalidOperationException)
        {
            // The resolver may already be registered from this assembly.
        }
    }

    public static void ConfigurePath(string mioDirectory)
    {
        if (string.IsNullOrWhiteSpace(mioDirectory))
        {
            throw new ArgumentException("Mio directory must not be empty.", nameof(mioDirectory));
        }

        // Stored as an absolute path resolved against the current directory, and read on every
        // later library resolution and executable lookup.
        _configuredMioDirectory = Path.GetFullPath(mioDirectory);
    }

    public static string? GetFFmpegPath() => GetExecutablePath("ffmpeg");
    public static string? GetFFprobePath() => GetExecutablePath("ffprobe");

    private static string? GetExecutablePath(string name)
    {
        // Construct the full path: configured mio directory + slash + name + extension
        string fullPath = _configuredMioDirectory + "/" + name;

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            fullPath += ".exe";
        }

        return fullPath;
    }

    private static nint Resolve(
        string libraryName,
        Assembly assembly,
        DllImportSearchPath? searchPath)
    {
        if (!TryGetLogicalName(libraryName, out var logicalName))
        {
            // Returning IntPtr.Zero lets the runtime fall back to its default probing for this
            // name.
            return IntPtr.Zero;
        }

        foreach (var candidate in BuildMioCandidatePaths(logicalName, assembly))
        {
            if (NativeLibrary.TryLoad(candidate, out var handle))
            {
                return handle;
            }
        }

        return IntPtr.Zero;
    }

    private static bool TryGetLogicalName(string libraryName, out string logicalName)
    {
        // For example, "libffio.dylib" becomes "ffio" after lowering and stripping, while
        // "ffio.so.1" keeps its suffix and matches nothing.
        var rawName = Path.GetFileName(libraryName).ToLowerInvariant();
        rawName = StripKnownPrefixSuffix(rawName);

        if (rawName == Ffio || rawName == Waveplay || rawName == NativeLibraryLoader.Cyren)
        {
            logicalName = rawName;
            return true;
        }

        logicalName = string.Empty;
        return false;
    }

    private static string StripKnownPrefixSuffix(string value)
    {
        // At most one lib prefix and one extension are removed, each checked case-sensitively on
        // the already-lowered name.
        if (value.StartsWith("lib", StringComparison.Ordinal))
        {
            value = value[3..];
        }

        if (value.EndsWith(".dll", StringComparison.Ordinal))
        {
            value = value[..^4];
        }
        else if (value.EndsWith(".so", StringComparison.Ordinal))
        {
            value = value[..^3];
        }
        else if (value.EndsWith(".dylib", StringComparison.Ordinal))
        {
            value = value[..^6];
        }

        return value;
    }

    private static IEnumerable<string> BuildMioCandidatePaths(string logicalName, Assembly assembly)
    {
        var configuredDirectory = _configuredMioDirectory;
        // A configured directory is tried first, then mio beside the assembly, and the first file
        // that loads wins.
        if (!string.IsNullOrWhiteSpace(configuredDirectory))
        {
            yield return Path.Combine(configuredDirectory, BuildPlatformFileName(logicalName, withLibPrefix: false));
            yield return Path.Combine(configuredDirectory, BuildPlatformFileName(logicalName, withLibPrefix: true));
        }

        // Falls back to the application base directory when the assembly location yields no
        // directory.
        var assemblyDirectory = Path.GetDirectoryName(assembly.Location) ?? AppContext.BaseDirectory;
        var mioDirectory = Path.Combine(assemblyDirectory, "mio");
        yield return Path.Combine(mioDirectory, BuildPlatformFileName(logicalName, withLibPrefix: false));
        yield return Path.Combine(mioDirectory, BuildPlatformFileName(logicalName, withLibPrefix: true));
    }

    private static string BuildPlatformFileName(string logicalName, bool withLibPrefix)
    {
        // Windows ignores withLibPrefix, so both candidates in a directory are the same ffio.dll
        // path; on Linux they are ffio.so, then libffio.so.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return logicalName + ".dll";
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return (withLibPrefix ? "lib" : string.Empty) + logicalName + ".dylib";
        }

        return (withLibPrefix ? "lib" : string.Empty) + logicalName + ".so";
    }
}
