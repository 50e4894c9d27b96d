namespace Core.Utils.Media;

/// <summary>
/// Represents a single audio sample with timestamp.
/// </summary>
/// <param name="data">Raw PCM audio data.</param>
/// <param name="timestamp">Timestamp in seconds.</param>
public sealed class AudioSample(byte[] data, double timestamp)
{
    /// <summary>Raw PCM audio buffer.</summary>
    public byte[] Data { get; } = data;
    /// <summary>Sample timestamp in seconds.</summary>
    public double Timestamp { get; } = timestamp;
}
