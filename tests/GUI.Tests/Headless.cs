using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Nornevia;

namespace GUI.Tests;

/// <summary>
/// One headless Avalonia session (the GUI's own App, drawn with Skia so bitmaps hold real pixels)
/// shared by the tests of collection "Headless", which run one after another; Run executes a test
/// body on the session's UI thread.
/// </summary>
public sealed class Headless : IDisposable
{
    /// <summary>The checkout, where tests find the stand-ins, the models and the native libraries.</summary>
    public static readonly string Root = Path.GetFullPath(Path.Combine(SourceFolder(), "..", ".."));

    private readonly HeadlessUnitTestSession _session = HeadlessUnitTestSession.StartNew(typeof(Headless), AvaloniaTestIsolationLevel.PerAssembly);

    static Headless()
    {
        // WorkerRunnerTests makes its folder the app base directory (a release layout) first. The native libraries
        // and ffmpeg come from the checkout; presets, the session and app state go to a home of the test run.
        RuntimeHelpers.RunClassConstructor(typeof(WorkerRunnerTests).TypeHandle);
        Environment.SetEnvironmentVariable("HOME", Directory.CreateTempSubdirectory("gui-home").FullName);
        // The update check asks a closed loopback port, unless a test serves a signal.
        Environment.SetEnvironmentVariable("UPDATE_SIGNAL_BASE_URL", ClosedPort);
        NativeLibraryLoader.ConfigurePath(Path.Combine(Root, "dev_runtime", "mio"));
        FFmpegUtils.Configure(Path.Combine(Root, "dev_runtime", "mio", "ffmpeg"));
    }

    public const string ClosedPort = "http://127.0.0.1:9/";

    private static string SourceFolder([CallerFilePath] string path = "") => Path.GetDirectoryName(path)!;

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseSkia().WithInterFont().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    public Task Run(Func<Task> body) => _session.Dispatch(async () => { await body(); return 0; }, CancellationToken.None);

    public void Dispose() => _session.Dispose();
}

[CollectionDefinition("Headless")]
public sealed class HeadlessCollection : ICollectionFixture<Headless>;
