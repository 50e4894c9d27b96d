using System.Text.RegularExpressions;

namespace Core.Utils.Logging;

// Log scrubber: keeps secrets out of logs by masking registered secret values and
// credentials inside messages that carry them.
public static class LogRedactor
{
    public const string Mask = "********";

    // Values shorter than this are not registered: short stock/visitor codes and numeric IDs
    // would otherwise mask unrelated identical tokens everywhere they appear.
    private const int MinRegisteredSecretLength = 6;

    private static readonly object RegistryGate = new();
    /// <summary>
    /// Replaced whole under the lock and never mutated, so Scrub can iterate a snapshot without
    /// locking.
    /// </summary>
    private static volatile string[] _secrets = [];

    // user:pass@ inside URLs and connection strings (rtmp, rtsps, http, mqtt, srt, ftp...).
    private static readonly Regex UrlCredentials = new(@"(?<=://)(?<user>[^:/?#@\s]+):(?<pass>[^@\s]+)@", RegexOptions.Compiled);

    // known keys followed by a secret; covers JSON/YAML ("password": "x"), env lines
    // (PASSWORD=x), URL query params (?sid=...) and Log-Level style "key": value pairs
    private static readonly Regex KeyValueSecret = new(@"(?i)\b(?<key>password|passwd|pwd|pass|token|secret|api[-_]?key|access[-_]?key|authorization|auth|stream[-_]?key|streamid)(?<sep>""?\s*[=:]\s*(?<q>"")?)(?<val>(?:bearer\s+|basic\s+|digest\s+)?(?(q)[^""]+|[^""&\s]+))", RegexOptions.Compiled);

    // live encoder targets leak the secret as the final path segment of an ingest URL
    // (rtmp(s)://, rtsp(s)://, srt://, udp:///tcp://, http(s)://); masks only that segment
    private static readonly Regex LiveStreamKey = new(@"(?i)(?<prefix>(?:rtmps?|rtsps?|srt|udp|tcp|https?)://[^\s'"",]*/)(?<key>[^\s'"",/?#]+)", RegexOptions.Compiled);

    // Registers a secret to scrub from all subsequent log output, wherever it appears. Call with
    // the actual secret value (e.g. an S3 access key, a stream ingest key). Ignores empty/short values.
    public static void Register(string? secret)
    {
        if (string.IsNullOrWhiteSpace(secret) || secret.Length < MinRegisteredSecretLength) return;

        lock (RegistryGate)
        {
            // Duplicates are dropped so each secret is replaced once.
            if (Array.IndexOf(_secrets, secret) >= 0) return;

            var next = new List<string>(_secrets) { secret };
            // Example: with "abcdef" and "abcdefgh" registered, replacing the shorter first would
            // leave "gh" visible after the mask.
            next.Sort((a, b) => b.Length.CompareTo(a.Length)); // longest first prevents partial replacement
            _secrets = next.ToArray();
        }
    }

    // Returns the message with registered secrets and known credential patterns masked.
    public static string Scrub(string? message)
    {
        // Null and empty input are returned unchanged.
        if (string.IsNullOrEmpty(message)) return message!;

        foreach (string secret in _secrets)
        {
            if (message.Contains(secret, StringComparison.Ordinal))
                message = message.Replace(secret, Mask, StringComparison.Ordinal);
        }

        // Credential-in-URL runs before the stream-key rule so the user:pass part is masked while
        // the URL is still intact.
        if (message.Contains("://", StringComparison.Ordinal))
        {
            // The user name is kept and only the password is masked.
            message = UrlCredentials.Replace(message, static m => m.Groups["user"].Value + ":" + Mask + "@");
            message = LiveStreamKey.Replace(message, static m => m.Groups["prefix"].Value + Mask);
        }

        // key=value pairs only ever appear alongside '=' or ':' in transported secrets
        if (message.Contains('=') || message.Contains(':'))
            message = KeyValueSecret.Replace(message, static m => m.Groups["key"].Value + m.Groups["sep"].Value + Mask);

        return message;
    }
}
