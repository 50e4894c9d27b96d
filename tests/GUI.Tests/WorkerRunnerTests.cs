/*
 * Checks how WorkerRunner turns a worker process's exit code and its "@acgui" output lines into a
 * run status, progress updates and errors. A static constructor writes a shell script named
 * AutocamCLI into a per-process temp folder and makes that folder the app's base directory, where
 * the worker is looked up. The script checks its arguments, prints a plain line and one progress
 * JSON line, prints an optional status line from FAKE_STATUS, and exits with FAKE_EXIT. Run sets
 * both variables before each start, and the child process inherits them.
 */
using Core.Runtime;
using GUI.Common;

namespace GUI.Tests;

/// <summary>
/// Runs WorkerRunner against a shell script standing in for the CLI worker: it prints the
/// worker's "@acgui" JSON lines and exits with the code the test asks for.
/// </summary>
public class WorkerRunnerTests
{
    /// <summary>
    /// The process id in the folder name keeps concurrent test processes from sharing or
    /// overwriting one script.
    /// </summary>
    private static readonly string Folder = Path.Combine(Path.GetTempPath(), $"gui-worker-{Environment.ProcessId}");

    /// <summary>
    /// A static constructor runs once before the first test, so the script and base directory exist
    /// before any Run call.
    /// </summary>
    static WorkerRunnerTests()
    {
        // Outside development the worker is looked up next to the app's base directory.
        Environment.SetEnvironmentVariable("DOTNET_ENVIRONMENT", "production");
        Directory.CreateDirectory(Folder);
        // AppContext.BaseDirectory reads this data entry, so it resolves to the temp folder; the
        // trailing separator matches the usual form of BaseDirectory.
        AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", Folder + Path.DirectorySeparatorChar);
        var script = Path.Combine(Folder, "AutocamCLI");
        // The first check exits 2 unless the arguments are "worker --config <existing file>", so a
        // wrong command line shows up as a failed run. Configs containing "input" go to "$0.real"
        // instead, and everything else gets the scripted output.
        File.WriteAllText(script, """
            #!/bin/sh
            [ "$1" = worker ] && [ "$2" = --config ] && [ -f "$3" ] || exit 2
            # A job with an input is a real one: ProcessingTests links the built CLI here.
            grep -q '"input"' "$3" && exec "$0.real" "$@"
            echo "plain log line"
            echo '@acgui {"type":"progress","status":"Running","processed":120,"dropped":2,"total":300,"msPerFrame":4.5,"elapsedMs":5000,"etaMs":7500,"sourceFps":25}'
            [ -n "$FAKE_STATUS" ] && echo "@acgui {\"type\":\"status\",\"status\":\"$FAKE_STATUS\"}"
            exit $FAKE_EXIT
            """.Replace("\r", ""));
        // Without the user execute bit, Process.Start could not run the script on Unix.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    /// <summary>
    /// Passing null for status deletes FAKE_STATUS, so the script skips its status line and only
    /// the exit code decides the result.
    /// </summary>
    private static async Task<(ProcessingRunStatus, List<ProcessingProgressUpdate>, List<Exception>)> Run(int exit, string? status = null)
    {
        Environment.SetEnvironmentVariable("FAKE_EXIT", exit.ToString());
        Environment.SetEnvironmentVariable("FAKE_STATUS", status);
        var progress = new List<ProcessingProgressUpdate>();
        var errors = new List<Exception>();
        var callbacks = new ProcessingCallbacks { OnProgress = progress.Add, OnError = errors.Add };
        var result = await new WorkerRunner().RunAsync(ProcessingStartRequest.CreateDefault(), callbacks, CancellationToken.None);
        return (result, progress, errors);
    }

    /// <summary>
    /// Each exit code is paired with the matching status line, so the code and the worker's own
    /// report agree.
    /// </summary>
    [Theory]
    [InlineData(0, ProcessingRunStatus.Succeeded)]
    [InlineData(3, ProcessingRunStatus.Canceled)]
    [InlineData(4, ProcessingRunStatus.Refused)]
    [InlineData(5, ProcessingRunStatus.Limited)]
    [InlineData(1, ProcessingRunStatus.Failed)]
    public async Task ExitCodeMapsToStatus(int exit, ProcessingRunStatus expected)
    {
        var (result, _, _) = await Run(exit, expected.ToString());
        Assert.Equal(expected, result);
    }

    [Fact]
    public async Task ProgressLineIsReadAsTheWorkerWritesIt()
    {
        // The plain log line must give neither progress nor an error, and the JSON fields
        // processed, total and sourceFps arrive as DecodedFrames 120, TotalFrames 300 and
        // SourceFps 25.
        var (result, progress, errors) = await Run(5, "Limited");
        Assert.Equal(ProcessingRunStatus.Limited, result);
        Assert.Empty(errors);
        var update = Assert.Single(progress);
        Assert.Equal(120, update.DecodedFrames);
        Assert.Equal(300, update.TotalFrames);
        Assert.Equal(25, update.SourceFps);
    }

    [Fact]
    public async Task UnknownExitCodeWithoutStatusFailsWithAMessage()
    {
        // 139 is outside the mapped codes and no status line is printed, so the run falls back to
        // Failed with the code in the message.
        var (result, _, errors) = await Run(139);
        Assert.Equal(ProcessingRunStatus.Failed, result);
        Assert.Contains("139", Assert.Single(errors).Message);
    }
}
