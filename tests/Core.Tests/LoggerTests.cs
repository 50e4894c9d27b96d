/*
 * Replaces Console.Out and Console.Error with string writers and logs through Logger to stdout,
 * stderr and a file. The test checks that a registered secret is masked and that an error-stream
 * message reaches stderr and the file but not stdout. It also checks that calling ShutdownAsync
 * twice is allowed and that logging after shutdown writes nothing. The finally block restores the
 * real console writers.
 */
using Core.Utils.Logging;

public class LoggerTests
{
    [Fact]
    public async Task RedactsRoutesAndShutsDownTwice()
    {
        var file = Path.Combine(Path.GetTempPath(), $"core-tests-{Guid.NewGuid():N}.log");
        TextWriter stdout = new StringWriter(), stderr = new StringWriter(), oldOut = Console.Out, oldErr = Console.Error;
        Console.SetOut(stdout);
        Console.SetError(stderr);
        try
        {
            Logger.Initialize(new LoggerInitOptions(UpdateTimestamp: false, LogToStdout: true, LogToStderr: true, file));
            LogRedactor.Register("licence-key-98765");
            Logger.Log("activating licence-key-98765");
            Logger.Log("activation failed", logToErrorStream: true);
            await Logger.ShutdownAsync();
            await Logger.ShutdownAsync();
            Logger.Log("after shutdown");
        }
        finally
        {
            Console.SetOut(oldOut);
            Console.SetError(oldErr);
        }
        // LogRedactor.Mask replaces the registered key wherever it appears in a message.
        Assert.Contains($"activating {LogRedactor.Mask}", stdout.ToString());
        Assert.DoesNotContain("activation failed", stdout.ToString());
        Assert.Contains("activation failed", stderr.ToString());
        var log = File.ReadAllText(file);
        Assert.Contains("activation failed", log);
        Assert.DoesNotContain("licence-key-98765", log + stdout + stderr);
        Assert.DoesNotContain("after shutdown", log + stdout + stderr);
    }
}
