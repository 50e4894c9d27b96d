// Stand-in for Microsoft.Windows.AI.MachineLearning (Windows App SDK ML), which exists on Windows only:
// the catalogue is empty, so no execution provider is downloaded or registered.
namespace Microsoft.Windows.AI.MachineLearning;

public enum ExecutionProviderReadyState { Ready, NotReady, NotPresent }
public enum ExecutionProviderCertification { Unknown, Certified, Uncertified }
public enum ExecutionProviderReadyResultState { InProgress, Success, Failure }

public sealed class ExecutionProviderReadyResult
{
    public ExecutionProviderReadyResultState Status { get; init; }
    public string DiagnosticText { get; init; } = "";
    public Exception? ExtendedError { get; init; }
}

public sealed class ExecutionProvider
{
    public string Name { get; init; } = "";
    public ExecutionProviderCertification Certification { get; init; }
    public ExecutionProviderReadyState ReadyState { get; init; } = ExecutionProviderReadyState.NotPresent;
    /// <summary>
    /// Windows ML installs a missing provider here; this stub fails for every state but Ready.
    /// </summary>
    public Task<ExecutionProviderReadyResult> EnsureReadyAsync() => Task.FromResult(new ExecutionProviderReadyResult
    {
        Status = ReadyState == ExecutionProviderReadyState.Ready ? ExecutionProviderReadyResultState.Success : ExecutionProviderReadyResultState.Failure,
        DiagnosticText = "Windows ML is not available on this system",
    });
    public bool TryRegister() => false;
}

public sealed class ExecutionProviderCatalog
{
    static readonly ExecutionProviderCatalog Default = new();
    public static ExecutionProviderCatalog GetDefault() => Default;
    public ExecutionProvider[] FindAllProviders() => [];
}
