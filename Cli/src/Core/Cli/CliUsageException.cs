/*
 * Marks bad command-line input; the entry point reports it and returns a usage-error exit code.
 */
namespace Core.Cli;

public sealed class CliUsageException : Exception
{
    public CliUsageException(string message) : base(message)
    {
    }
}
