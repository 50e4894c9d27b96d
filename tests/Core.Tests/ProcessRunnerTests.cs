/*
 * Runs shell commands through ProcessRunner.RunAsync and checks three things: the exit code comes
 * back, standard output and standard error lines reach separate callbacks, and cancelling the
 * token ends the child process.
 */
using System.Collections.Concurrent;
using Core.Utils.Process;

public class ProcessRunnerTests
{
    [Fact]
    public async Task ReturnsExitCodeAndHandsOnLines()
    {
        var (output, errors) = (new ConcurrentQueue<string>(), new ConcurrentQueue<string>());
        var code = await ProcessRunner.RunAsync("/bin/sh", ["-c", "echo out; echo err >&2; exit 3"], log: output.Enqueue, logError: errors.Enqueue);
        Assert.Equal(3, code);
        Assert.Equal(["out"], output);
        Assert.Equal(["err"], errors);
    }

    [Fact]
    public async Task CancelEndsTheChild()
    {
        var pid = new TaskCompletionSource<int>();
        using var cts = new CancellationTokenSource();
        // The shell prints its own pid, and then exec replaces it with sleep under the same pid,
        // so that pid is the child that cancelling must end.
        var run = ProcessRunner.RunAsync("/bin/sh", ["-c", "echo $$; exec sleep 30"], log: line => pid.TrySetResult(int.Parse(line)), ct: cts.Token);
        var childPid = await pid.Task.WaitAsync(TimeSpan.FromSeconds(10));
        cts.Cancel();
        await run.WaitAsync(TimeSpan.FromSeconds(10));
        // GetProcessById throws ArgumentException when no process with that id is running.
        Assert.Throws<ArgumentException>(() => System.Diagnostics.Process.GetProcessById(childPid));
    }
}
