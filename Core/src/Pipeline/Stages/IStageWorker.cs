/*
 * Declares a named pipeline stage worker run asynchronously with a cancellation token.
 */
using System.Threading.Channels;
using Core.Utils.Logging;

namespace Core.Pipeline.Stages;

public interface IStageWorker
{
    string Name { get; }

    Task RunAsync(CancellationToken cancellationToken);
}
