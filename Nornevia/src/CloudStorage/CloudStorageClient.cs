using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Nornevia.CloudStorage;

/// <summary>Talks to the storage cloud. `Session` opens the way.</summary>
public sealed partial class CloudStorageClient
{
    /// Every request to the cloud, the bucket's aside.
    static readonly HttpClient api = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// The bucket, from a signed link: not the cloud's client.
    static readonly HttpClient bucket = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// The names in snake case, as the answers carry them.
    static readonly JsonSerializerOptions snakeCase = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    /// How many parts leave for the bucket at the same time.
    public const int Parallelism = 4;

    /// <summary>
    /// The base that every cloud path is appended to, after "/v1/cloud".
    /// </summary>
    readonly string serverUrl;
    readonly string apiKey;
    /// <summary>
    /// Read again for each session request, so a file renewed by `refreshLicenceFile` is the one
    /// sent; null sends an empty body.
    /// </summary>
    readonly Func<string?>   licenceFile;
    readonly Func<Task<bool>> refreshLicenceFile;

    /// <summary>
    /// Empty means no session yet, or one dropped after a 401; `Send` connects before the next
    /// request.
    /// </summary>
    string token    = "";
    DateTimeOffset tokenEnd;

    /// Attempts a request makes before giving up.
    public int Attempts { get; init; } = 6;

    public CloudStorageClient(string serverUrl, string apiKey, Func<string?> licenceFile, Func<Task<bool>> refreshLicenceFile)
    {
        this.serverUrl           = serverUrl;
        this.apiKey              = apiKey;
        this.licenceFile         = licenceFile;
        this.refreshLicenceFile  = refreshLicenceFile;
    }

    /// How long the `n`-th wait lasts: 1, 2, 4, ..., 30 seconds.
    public static TimeSpan Backoff(int attempt) => TimeSpan.FromSeconds(Math.Min(30, Math.Pow(2, attempt - 1)));

    /// <summary>
    /// Only gateway errors, and 429 with the reason "rate_limit", count among the cloud's answers;
    /// any other 429 or 4xx is final.
    /// </summary>
    public static bool IsTransient(Exception e) => e switch
    {
        CloudException x => x.Status is 502 or 503 or 504 || (x.Status == 429 && x.Reason == "rate_limit"),
        HttpRequestException or IOException or TimeoutException => true,
        TaskCanceledException c => c.InnerException is TimeoutException,
        _ => false,
    };

    /// Runs `action` up to `Attempts` times while its failure is transient; a request whose answer
    /// never came is repeated only with `repeatNoAnswer`.
    async Task<JsonElement> Retry(Func<Task<JsonElement>> action, bool repeatNoAnswer, CancellationToken ct, Func<Exception, bool>? isTransient = null)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return await action();
            }
            catch (Exception e) when (!ct.IsCancellationRequested && attempt < Attempts
                && (isTransient ?? IsTransient)(e) && (repeatNoAnswer || e is CloudException))
            {
                await Task.Delay((e as CloudException)?.RetryAfter ?? Backoff(attempt), ct);
            }
        }
    }

    /// Asks for the token. Asked twice if the licence file was renewed.
    public async Task Connect(CancellationToken ct)
    {
        // A licence file that expired gets one renewal and one more session request; if the
        // renewal fails, the first error stands.
        JsonElement answer;
        try
        {
            answer = await Retry(() => Session(ct), true, ct);
        }
        catch (CloudException ex) when (ex.Reason == "licence_file_expired")
        {
            if (!await refreshLicenceFile()) throw;
            answer = await Retry(() => Session(ct), true, ct);
        }
        // A missing "expires_at" throws here, after `token` is already set.
        token    = Text(answer, "token");
        tokenEnd = answer.GetProperty("expires_at").GetDateTimeOffset();
    }

    /// Asks about the limits of a kind of asset. `null` if the cloud does not say.
    public async Task<CloudLimits?> Limits(string kind, CancellationToken ct)
    {
        var answer = await Send(HttpMethod.Get, "/limits", null, ct);
        return answer.TryGetProperty(kind, out var limits) ? limits.Deserialize<CloudLimits>(snakeCase) : null;
    }

    /// A page of the assets, `before` being the last of the last page.
    public async Task<(CloudListItem[] Items, bool More)> List(string before, CancellationToken ct)
    {
        // An empty `before` asks for the first page; any other value is escaped into the query
        // string.
        var answer = await Send(HttpMethod.Get, "/assets" + (before == "" ? "" : "?before=" + Uri.EscapeDataString(before)), null, ct);
        return (answer.GetProperty("items").Deserialize<CloudListItem[]>(snakeCase) ?? [],
                answer.TryGetProperty("more", out var more) && more.GetBoolean());
    }

    /// A file of any kind. With `partSize` 0 the cloud chooses one.
    public async Task<CloudAsset> CreateFile(string kind, string title, string fileName, long bytes, bool share, CancellationToken ct, long partSize = 0)
    {
        // The cloud gets no part_size key at all when `partSize` is 0 or less, not a zero.
        var payload = partSize > 0
            ? (object)new { kind, title, file_name = fileName, bytes, share, part_size = partSize }
            : new { kind, title, file_name = fileName, bytes, share };
        // Creation is not repeated when no answer comes back, since a second POST could make a
        // second asset.
        return Asset(await Send(HttpMethod.Post, "/assets", payload, ct, false));
    }

    /// An empty playlist. It grows as it is filled.
    public async Task<CloudAsset> CreatePlaylist(string title, int segmentDuration, bool live, bool share, CancellationToken ct)
        => Asset(await Send(HttpMethod.Post, "/assets", new { kind = "playlist", title, live, segment_duration = segmentDuration, share }, ct, false));

    /// Signed links to upload the given parts of a file.
    public async Task<string[]> DeclareFileParts(string assetId, int[] numbers, CancellationToken ct)
    {
        var answer = await Send(HttpMethod.Post, $"/assets/{assetId}/declare", new { parts = numbers.Select(number => new { number }) }, ct);
        return answer.GetProperty("parts").EnumerateArray().Select(p => Text(p, "url")).ToArray();
    }

    /// Declares parts, and which were uploaded or skipped. The state of each part comes back.
    public async Task<CloudPartState[]> Declare(string assetId, CloudPart[] parts, int[] uploaded, int[] skipped, CancellationToken ct)
    {
        var body = new Dictionary<string, object?>();
        // Empty lists are left out of the body rather than sent as empty arrays.
        if (parts.Length != 0) body["parts"] = parts.Select(p => new { number = p.Number, size = p.Size, duration = p.Duration });
        if (uploaded.Length != 0) body["uploaded"] = uploaded;
        if (skipped.Length != 0)  body["skipped"]  = skipped;
        var answer = await Send(HttpMethod.Post, $"/assets/{assetId}/declare", body, ct);
        return answer.TryGetProperty("parts", out var views) && views.ValueKind == JsonValueKind.Array
            ? views.EnumerateArray().Select(p => new CloudPartState(p.GetProperty("number").GetInt32(), Text(p, "status"), Text(p, "url"))).ToArray()
            : [];
    }

    /// Hands a part to the bucket, the way she says: a single PUT, progress included.
    public Task Put(string url, Func<HttpContent> content, CancellationToken ct) => Retry(async () =>
    {
        using var body     = content();
        using var response = await bucket.PutAsync(url, body, ct);
        // A 5xx from the bucket becomes an exception with no status code, so the filter below
        // retries it like a network failure.
        if ((int)response.StatusCode >= 500) throw new HttpRequestException($"the bucket answered {(int)response.StatusCode}");
        if (!response.IsSuccessStatusCode)
        {
            // The bucket's XML error code, if any, is added to the message; an empty match leaves
            // only the status.
            var code = Regex.Match(await response.Content.ReadAsStringAsync(ct), "<Code>([A-Za-z0-9]+)</Code>").Groups[1].Value;
            throw new HttpRequestException($"the bucket refused the upload: {(int)response.StatusCode} {code}".TrimEnd(), null, response.StatusCode);
        }
        // Retry wants a result; this call has none to give.
        return default;
    }, true, ct, e => e is HttpRequestException h && h.StatusCode == null || (IsTransient(e) && e is not HttpRequestException));

    /// What the cloud has of an asset: its state and its parts.
    public async Task<CloudStatus> Status(string assetId, CancellationToken ct)
    {
        var answer   = await Send(HttpMethod.Get, $"/assets/{assetId}", null, ct);
        var uploaded = answer.TryGetProperty("uploaded", out var parts) && parts.ValueKind == JsonValueKind.Array
            ? parts.EnumerateArray().Select(p => p.GetProperty("number").GetInt32()).ToArray()
            : [];
        return new CloudStatus(Text(answer, "id"), Text(answer, "status"), answer.GetProperty("blocked").GetBoolean(), answer.GetProperty("bytes").GetInt64(), Text(answer, "expires_at"),
                               Number("highest"), Number("continuous"), uploaded);

        // -1 stands for a counter the answer leaves out, so it is not taken for part 0.
        int Number(string name) => answer.TryGetProperty(name, out var n) ? n.GetInt32() : -1;
    }

    /// Completes a file. The cloud checks that every part is there.
    public Task CompleteFile(string assetId, CancellationToken ct) => Send(HttpMethod.Post, $"/assets/{assetId}/complete", null, ct);

    /// Completes a playlist, `lastNumber` being what was played in the end. The duration comes back.
    public async Task<double> CompletePlaylist(string assetId, int lastNumber, CancellationToken ct)
    {
        var answer = await Send(HttpMethod.Post, $"/assets/{assetId}/complete", new { last_number = lastNumber }, ct);
        return answer.TryGetProperty("duration", out var d) ? d.GetDouble() : 0;
    }

    /// Removes an asset, or the rest of one cut short. A missing one is no matter.
    public async Task Delete(string assetId, CancellationToken ct)
    {
        // A 404 counts as done, so deleting twice, or deleting an asset never created, passes
        // quietly.
        try { await Send(HttpMethod.Delete, $"/assets/{assetId}", null, ct); }
        catch (CloudException ex) when (ex.Status == 404) { }
    }

    /// Signed link to download a file.
    public async Task<string> Download(string assetId, CancellationToken ct)
        => Text(await Send(HttpMethod.Get, $"/assets/{assetId}/download", null, ct), "url");

    /// A public link to an asset. `days` 0 leaves the cloud's default.
    public async Task<CloudShare> CreateShare(string assetId, int days, CancellationToken ct)
    {
        // With `days` 0 or less there is no body at all, and the cloud's default applies.
        var answer = await Send(HttpMethod.Post, $"/assets/{assetId}/shares", days > 0 ? new { expires_in_days = days } : null, ct, false);
        return new CloudShare(Text(answer, "id"), Text(answer, "url"), Text(answer, "expires_at"));
    }

    /// Takes a link down. A missing one is no matter.
    public async Task DeleteShare(string shareId, CancellationToken ct)
    {
        try { await Send(HttpMethod.Delete, $"/shares/{shareId}", null, ct); }
        catch (CloudException ex) when (ex.Status == 404) { }
    }

    /// What a shared link plays.
    public async Task<CloudPlay> Play(string linkToken, bool refresh, CancellationToken ct)
    {
        // The link token stands in for the session, so this goes through `Request` with no header
        // and never through `Send`.
        var answer = await Retry(() => Request(HttpMethod.Post, "/play", JsonSerializer.Serialize(new { token = linkToken, refresh }), "", "", ct), true, ct);
        return new CloudPlay(Text(answer, "kind"), Text(answer, "title"), answer.GetProperty("bytes").GetInt64(),
                             answer.TryGetProperty("duration", out var d) ? d.GetDouble() : 0,
                             answer.TryGetProperty("live", out var live) && live.GetBoolean(), Text(answer, "url"),
                             Text(answer, "download_url"), Text(answer, "playlist_url"), answer.GetProperty("expires_in").GetInt32(), Text(answer, "link_expires_at"));
    }

    /// Creates a file asset for the file at `path`.
    public Task<CloudAsset> Create(string kind, string title, string path, bool share, CancellationToken ct)
        => CreateFile(kind, title, Path.GetFileName(path), new FileInfo(path).Length, share, ct, 0);

    /// <summary>
    /// Uploads every part of `asset`, at most `Parallelism` at a time, then completes the file.
    /// `asset.PartSize` and `PartCount` must cover the file as it is now on disk.
    /// </summary>
    public async Task Upload(CloudAsset asset, string path, Action<double>? onProgress, CancellationToken ct)
    {
        var info = new FileInfo(path);
        var total = info.Length;

        // Each part reports what she sends; she adds, and divides by the weight.
        var sent = new long[asset.PartCount + 1];
        void Part(int n, long bytes)
        {
            lock (sent)
            {
                sent[n] = bytes;
                onProgress?.Invoke((double)sent.Sum() / total);
            }
        }

        // `Parallelism` parts at a time.
        await Parallel.ForEachAsync(Enumerable.Range(1, asset.PartCount), new ParallelOptions { MaxDegreeOfParallelism = Parallelism, CancellationToken = ct }, async (n, ct) =>
        {
            // The last part is shorter: a 25-byte file in 10-byte parts reads 10, 10 and 5.
            var position = (n - 1) * asset.PartSize;
            var buffer = new byte[Math.Min(asset.PartSize, total - position)];
            // Each part opens its own handle, so parallel reads never share a file position.
            await using (var file = File.OpenRead(path))
            {
                file.Position = position;
                await file.ReadExactlyAsync(buffer, ct);
            }

            void Progress(double fraction) => Part(n, (long)(fraction * buffer.Length));

            // The file is closed; each attempt asks for a signed link and uploads from memory.
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    ct.ThrowIfCancellationRequested();
                    // Resets this part's share, since a failed try may have reported bytes that
                    // now count for nothing.
                    Progress(0);
                    // A fresh link on every attempt, since a signed link may have expired while
                    // waiting.
                    var link = (await DeclareFileParts(asset.Id, [n], ct))[0];
                    await Put(link, () => new ProgressableStreamContent(new MemoryStream(buffer), 1 << 16, Progress), ct);
                    break;
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    Part(n, 0);
                    // Only a refusal with a status code is retried here; failures without one were
                    // already retried inside `Put`.
                    if (e is not HttpRequestException { StatusCode: not null } || attempt >= Attempts) throw;
                    await Task.Delay(Backoff(attempt), ct);
                }
            }
        });

        // Reached only after every part has been uploaded.
        await CompleteFile(asset.Id, ct);
    }

    /// Asks for a session with the API key and the licence file.
    Task<JsonElement> Session(CancellationToken ct) => Request(HttpMethod.Post, "/session", licenceFile() ?? "", "api-key", apiKey, ct);

    /// `token` drives a request, and renews itself if it is near to end.
    async Task<JsonElement> Send(HttpMethod method, string path, object? body, CancellationToken ct, bool repeatNoAnswer = true)
    {
        // One 401 drops the token and tries again with a new session; a second 401 is thrown.
        var repeated = false;
        while (true)
        {
            // Renews a minute before the end, so the token does not run out during a request.
            if (token == "" || tokenEnd < DateTimeOffset.UtcNow.AddMinutes(1)) await Connect(ct);
            try
            {
                return await Retry(() => Request(method, path, body == null ? null : JsonSerializer.Serialize(body), "Authorization", $"Bearer {token}", ct), repeatNoAnswer, ct);
            }
            catch (CloudException ex) when (ex.Status == 401 && !repeated)
            {
                token    = "";
                repeated = true;
            }
        }
    }

    async Task<JsonElement> Request(HttpMethod method, string path, string? body, string header, string value, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, serverUrl + "/v1/cloud" + path);
        if (header != "")
            request.Headers.TryAddWithoutValidation(header, value);
        if (body != null)
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");

        using var response = await api.SendAsync(request, ct);
        string rawResponse = await response.Content.ReadAsStringAsync(ct);

        JsonElement answer = default;
        // A body that is not JSON leaves `answer` as undefined; `Text` then gives empty strings,
        // so the error still carries its status.
        try { answer = JsonDocument.Parse(rawResponse).RootElement.Clone(); }
        catch (JsonException) { }

        if (response.IsSuccessStatusCode) return answer;

        var data = answer.ValueKind == JsonValueKind.Object && answer.TryGetProperty("data", out var d) ? d : default;
        // Retry-After is passed along so a retry can wait as long as the cloud asks.
        throw new CloudException((int)response.StatusCode, Text(data, "reason"), Text(answer, "message"), data, response.Headers.RetryAfter?.Delta);
    }

    static CloudAsset Asset(JsonElement a)
    {
        long Number(string name) => a.TryGetProperty(name, out var n) ? n.GetInt64() : 0;
        var share = a.TryGetProperty("share", out var s) && s.ValueKind == JsonValueKind.Object ? s : default;
        // A missing share object gives empty id and url.
        return new CloudAsset(Text(a, "id"), Number("part_size"), (int)Number("part_count"), Text(share, "id"), Text(share, "url"));
    }

    /// <summary>
    /// Empty string for a missing property, a non-string value, or an element that is not an
    /// object.
    /// </summary>
    static string Text(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
}
