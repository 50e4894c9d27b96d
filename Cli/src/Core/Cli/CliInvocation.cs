using Core.Runtime;

namespace Core.Cli;

/// <summary>
/// Parsed CLI command.
/// </summary>
/// <param name="Command">The command to run.</param>
/// <param name="Request">Normalized run request, or null for non-run commands.</param>
/// <param name="IncludeHiddenHelp">True for internal developer help.</param>
/// <param name="EffectiveFlags">Canonical flag tokens after config and CLI merge, for the shared settings store.</param>
/// <param name="ActivationToken">License key for the activate command.</param>
/// <param name="IsWorker">True when invoked as the integration worker (JSON event channel on stdout).</param>
public sealed record CliInvocation(
    CliCommandKind Command,
    ProcessingStartRequest? Request = null,
    bool IncludeHiddenHelp = false,
    IReadOnlyList<string>? EffectiveFlags = null,
    string? ActivationToken = null,
    bool IsWorker = false);
