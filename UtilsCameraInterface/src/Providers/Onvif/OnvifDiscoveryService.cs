using System.Runtime.CompilerServices;
using System.Collections.Generic;

using Utils.CameraInterface.Core;
using Utils.CameraInterface.Core.Models;

using OnvifDiscovery;

namespace Utils.CameraInterface.Providers.Onvif;

/// <summary>
/// ONVIF-backed machine discovery adapter.
/// </summary>
public class OnvifDiscoveryService : ICameraDiscovery
{
    private readonly Discovery _probe = new();

    /// <summary>
    /// Discovers ONVIF devices and maps them to app-level <see cref="DiscoveredCamera"/> records.
    /// </summary>
    public async IAsyncEnumerable<DiscoveredCamera> DiscoverAsync(
        int timeoutSeconds,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Cancellation and the timeout are both handed to the probe; devices are yielded as they
        // arrive rather than collected first.
        await foreach (var device in _probe.DiscoverAsync(timeoutSeconds, cancellationToken))
        {
            // DiscoveredCamera throws if any of these three values is null, which ends the
            // enumeration.
            yield return new DiscoveredCamera(device.Address, device.Mfr, device.Model);
        }
    }
}
