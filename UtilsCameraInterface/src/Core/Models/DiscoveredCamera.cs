namespace Utils.CameraInterface.Core.Models;

/// <summary>
/// Represents a camera/device found during network machine discovery.
/// </summary>
public class DiscoveredCamera
{
    /// <summary>
    /// Discovered device IP address.
    /// </summary>
    public string IpAddress { get; }

    /// <summary>
    /// Manufacturer name returned by discovery.
    /// </summary>
    public string Manufacturer { get; }

    /// <summary>
    /// Model name returned by discovery.
    /// </summary>
    public string Model { get; }

    /// <summary>
    /// Initializes a new discovery result model.
    /// </summary>
    /// <param name="ipAddress">Discovered IP address.</param>
    /// <param name="manufacturer">Manufacturer name.</param>
    /// <param name="model">Model name.</param>
    public DiscoveredCamera(string ipAddress, string manufacturer, string model)
    {
        // All three values are required; an empty string is accepted, but null throws
        // ArgumentNullException.
        IpAddress = ipAddress ?? throw new ArgumentNullException(nameof(ipAddress));
        Manufacturer = manufacturer ?? throw new ArgumentNullException(nameof(manufacturer));
        Model = model ?? throw new ArgumentNullException(nameof(model));
    }
}
