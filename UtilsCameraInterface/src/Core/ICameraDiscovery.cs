namespace Utils.CameraInterface.Core;

using System.Collections.Generic;

using global::Utils.CameraInterface.Core.Models;

/// <summary>
/// Defines a contract for camera/device discovery providers (currently ONVIF).
/// </summary>
public interface ICameraDiscovery
{
    /// <summary>
    /// Discovers cameras on the network asynchronously.
    /// </summary>
    /// <param name="timeoutSeconds">Maximum time in seconds to spend discovering devices.</param>
    /// <param name="cancellationToken">Token to cancel the discovery operation early.</param>
    /// <returns>An asynchronous stream of found cameras.</returns>
    IAsyncEnumerable<DiscoveredCamera> DiscoverAsync(int timeoutSeconds, CancellationToken cancellationToken = default);
}
