/*
 * Exposes a nullable error text for output reported as incomplete.
 */
namespace Core.Pipeline.Stages;

public interface IIncompleteOutputReporter
{
    string? IncompleteOutputError { get; }
}
