using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using GUI.Controls;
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

    public static bool Shows(Control control, string text) => control.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text);

    public static T Find<T>(Control root, Func<T, bool>? match = null) where T : Control =>
        root.GetLogicalDescendants().OfType<T>().First(match ?? (_ => true));

    public static void Click(Control root, string text) => Find<AcButton>(root, b => b.Text == text).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Waits up to 30 s on the UI thread for a condition.</summary>
    public static async Task Until(Func<bool> done)
    {
        for (int i = 0; i < 600 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }
}

[CollectionDefinition("Headless")]
public sealed class HeadlessCollection : ICollectionFixture<Headless>;
