using System;
using System.Text.Json;

namespace Nornevia.CloudStorage;

/// <summary>
/// A cloud-storage failure: the status plus the server's reason and
/// message, so callers can branch on the reason rather than on text.
/// </summary>
public sealed class CloudException : Exception
{
    public CloudException(int status, string reason, string message,
        JsonElement data = default, TimeSpan? retryAfter = null) : base(message)
    {
        Status = status;
        Reason = reason;
        Data = data;
        RetryAfter = retryAfter;
    }

    public int Status { get; }
    public string Reason { get; }
    /// <summary>
    /// Hides Exception.Data with the server's JSON payload, and stays default when none was sent.
    /// </summary>
    public new JsonElement Data { get; }
    /// <summary>
    /// Null when the server gave no retry delay.
    /// </summary>
    public TimeSpan? RetryAfter { get; }
};

/// <summary>
/// Cloud-storage plan limits (bytes/counts) with the caller's current usage.
/// </summary>
public sealed record CloudLimits(long MaxFileBytes, long MonthlyUploadBytes,
    int RetentionDays, int AssetsPerDay, long UsedBytes, int AssetsToday, int MaxParts = 0);

/// <summary>
/// Parts split the asset by PartSize into PartCount pieces. The share fields link to its public
/// share.
/// </summary>
public sealed record CloudAsset(string Id, long PartSize, int PartCount, string ShareId, string ShareUrl);
public sealed record CloudShare(string Id, string Url, string ExpiresAt);
public sealed record CloudPart(int Number, long Size, double Duration);

/// <summary>
/// One asset part's state and its current download URL.
/// </summary>
public sealed record CloudPartState(int Number, string Status, string Url);
