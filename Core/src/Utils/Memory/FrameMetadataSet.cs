using Core.Pipeline.Stages.Detect;
using Core.Pipeline.Stages.Track;

namespace Core.Utils.Memory;

/// <summary>Detection and track results of one frame.</summary>
public sealed record FrameMetadata(DetectionObservation? DetectionObservation, TrackParameters? TrackParameters)
{
    public double TimestampSeconds => DetectionObservation?.TimestampSeconds ?? TrackParameters?.TimestampSeconds ?? double.NaN;
}

/// <summary>
/// Per-frame metadata by frame id. The track stage writes and prunes it while the draw stage reads
/// it, so every member takes the lock.
/// </summary>
public sealed class FrameMetadataSet
{
    private readonly SortedDictionary<long, FrameMetadata> _items = [];

    /// <summary>Merges the given parts into the frame's entry.</summary>
    public void Insert(long frameId, DetectionObservation? observation = null, TrackParameters? trackParameters = null)
    {
        lock (_items)
        {
            _items.TryGetValue(frameId, out var old);
            _items[frameId] = new FrameMetadata(observation ?? old?.DetectionObservation, trackParameters ?? old?.TrackParameters);
        }
    }

    public bool TryGet(long frameId, out FrameMetadata metadata)
    {
        lock (_items)
            return _items.TryGetValue(frameId, out metadata!);
    }

    public IEnumerable<FrameMetadata> CollectRange(long startInclusive, long endInclusive)
    {
        lock (_items)
            return _items.Where(p => p.Key >= startInclusive && p.Key <= endInclusive).Select(p => p.Value).ToList();
    }

    public void DeleteOlderThan(long frameIdExclusive)
    {
        lock (_items)
            while (_items.Count > 0 && _items.Keys.First() < frameIdExclusive)
                _items.Remove(_items.Keys.First());
    }
}
