/*
 * Declares immutable records for a cloud item's status, its share links, list entries and playback
 * details. They hold data only and have no behaviour.
 */
namespace Nornevia.CloudStorage;

public sealed record CloudStatus(
    string Id,
    string Status,
    bool Blocked,
    long Bytes,
    string ExpiresAt,
    int Highest,
    int Continuous,
    int[] Uploaded);

public sealed record CloudLink(string Id, string Created, string ExpiresAt, int Views);

/// <summary>
/// Record equality compares the Shares array by reference, so two items with equal links in
/// different arrays are not equal.
/// </summary>
public sealed record CloudListItem(
    string Id,
    string Kind,
    string Title,
    string FileName,
    long Bytes,
    string Status,
    bool Blocked,
    string Created,
    string Completed,
    string ExpiresAt,
    CloudLink[] Shares);

public sealed record CloudPlay(
    string Kind,
    string Title,
    long Bytes,
    double Duration,
    bool Live,
    string Url,
    string DownloadUrl,
    string PlaylistUrl,
    int ExpiresIn,
    string LinkExpiresAt);
