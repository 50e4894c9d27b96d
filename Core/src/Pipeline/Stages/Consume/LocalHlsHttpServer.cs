/*
 * Serves files from one folder over plain HTTP/1.0 on a loopback port chosen by the operating
 * system. Start binds the listener, publishes BaseUrl and runs an accept loop that hands each
 * connection to its own task, tracked in a set guarded by a lock. Each connection reads one GET
 * request line, maps the target to a single file name directly inside the folder, answers with the
 * file or a 404, then closes. Dispose cancels the shared token, stops the listener and waits a
 * bounded time for the accept loop and the tracked client tasks.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace Core.Pipeline.Stages.Consume;

internal sealed class LocalHlsHttpServer : IDisposable
{
    private readonly string _folder;
    private readonly Action<string> _log;
    private readonly TcpListener _listener;
    /// <summary>
    /// Shared by the accept loop and every client task; cancelling it is how Dispose stops them.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private readonly object _clientTasksGate = new();
    /// <summary>
    /// Completed tasks are pruned only when a new client is accepted. The set therefore holds the
    /// running tasks plus any that finished since the last accept.
    /// </summary>
    private readonly HashSet<Task> _clientTasks = new();

    private Task? _acceptLoop;
    private bool _disposed;

    /// <summary>
    /// Empty until Start runs.
    /// </summary>
    public string BaseUrl { get; private set; } = string.Empty;

    public LocalHlsHttpServer(string folder, Action<string> log = null)
    {
        _folder = folder ?? throw new ArgumentNullException(nameof(folder));
        _log = log ?? (_ => { });
        // Port 0 lets the operating system choose a free port, which Start reads back.
        _listener = new TcpListener(IPAddress.Loopback, 0);
    }

    public void Start()
    {
        _listener.Start();
        var port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        BaseUrl = $"http://127.0.0.1:{port}";
        // BaseUrl is already set when the loop starts accepting; Dispose waits on this task.
        _acceptLoop = Task.Run(() => AcceptLoopAsync(_cts.Token));
    }

    private async Task AcceptLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception) when (cancellationToken.IsCancellationRequested)
            {
                // Reached when stopping the listener surfaces as some other exception while the
                // token is already cancelled.
                break;
            }
            catch (SocketException)
            {
                // Failed accept; keep listening.
                continue;
            }

            // Each client runs on its own, so a slow transfer does not hold up accepting the next
            // connection.
            var task = Task.Run(() => HandleClientAsync(client, cancellationToken), cancellationToken);
            lock (_clientTasksGate)
            {
                _clientTasks.RemoveWhere(t => t.IsCompleted);
                _clientTasks.Add(task);
            }
        }
    }

    private async Task HandleClientAsync(TcpClient client, CancellationToken cancellationToken)
    {
        using (client)
        {
            try
            {
                client.NoDelay = true;
                using var stream = client.GetStream();

                var requestTarget = await ReadRequestTargetAsync(stream, cancellationToken).ConfigureAwait(false);
                // A non-GET or empty request closes the connection with no response at all.
                if (requestTarget == null)
                    return;

                var path = ResolveSafePath(requestTarget);
                if (path == null || !File.Exists(path))
                {
                    // Rejected targets and missing files get the same 404.
                    await WriteSimpleResponseAsync(stream, 404, "Not Found", cancellationToken).ConfigureAwait(false);
                    return;
                }

                await WriteFileResponseAsync(stream, path, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (IOException)
            {
                // Client went away mid-transfer.
            }
            catch (SocketException)
            {
            }
            catch (Exception ex)
            {
                _log("[uploader][http] error serving request: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Reads just enough to find "GET /path HTTP/1.x" on the request line. Requests with any
    /// other method are rejected and headers are ignored.
    /// </summary>
    private static async Task<string?> ReadRequestTargetAsync(NetworkStream stream, CancellationToken cancellationToken)
    {
        // 8 KiB is far more than any sane FFmpeg request line needs.
        var buffer = new byte[8192];
        var total = 0;

        while (total < buffer.Length)
        {
            // Reads accumulate until the blank line that ends the headers, the end of the stream
            // or a full buffer. A longer request is parsed from its first 8192 bytes.
            var read = await stream.ReadAsync(buffer.AsMemory(total, buffer.Length - total), cancellationToken)
                .ConfigureAwait(false);
            if (read == 0)
                break;
            total += read;

            if (IndexOfHeaderEnd(buffer, total) >= 0)
                break;
        }

        if (total == 0)
            return null;

        var text = Encoding.ASCII.GetString(buffer, 0, total);
        var lineEnd = text.IndexOf('\n');
        // Example: "GET /live.m3u8 HTTP/1.1" splits into three parts and yields "/live.m3u8"; the
        // method match ignores case.
        var requestLine = (lineEnd >= 0 ? text[..lineEnd] : text).Trim();
        var parts = requestLine.Split(' ');
        if (parts.Length < 2 || !parts[0].Equals("GET", StringComparison.OrdinalIgnoreCase))
            return null;

        return parts[1];
    }

    private static int IndexOfHeaderEnd(byte[] buffer, int length)
    {
        // Look for \r\n\r\n (end of headers).
        for (var i = 3; i < length; i++)
        {
            // Each read rescans from the start. The returned index is that of the final '\n'.
            if (buffer[i - 3] == '\r' && buffer[i - 2] == '\n' && buffer[i - 1] == '\r' && buffer[i] == '\n')
                return i;
        }

        return -1;
    }

    /// <summary>Resolves a request target to a file under the serve folder, or null if unsafe.</summary>
    private string? ResolveSafePath(string requestTarget)
    {
        // Strip any query string and URL-decode the path.
        var path = requestTarget;
        var queryStart = path.IndexOf('?');
        if (queryStart >= 0)
            path = path[..queryStart];

        // Example: "/seg%201.ts?x=1" loses its query and becomes "seg 1.ts". Every leading slash
        // is trimmed, not just one.
        path = Uri.UnescapeDataString(path).TrimStart('/');

        if (string.IsNullOrEmpty(path))
            return null;

        // Reject any traversal: only plain, single-segment file names are served.
        var fileName = Path.GetFileName(path);
        // A file name that differs from the whole path, such as "sub/a.ts" giving "a.ts", means a
        // directory part was present, and the request is refused.
        if (string.IsNullOrEmpty(fileName) || !string.Equals(fileName, path, StringComparison.Ordinal))
            return null;

        var fullPath = Path.GetFullPath(Path.Combine(_folder, fileName));
        var fullRoot = Path.GetFullPath(_folder);
        // The prefix comparison ignores case.
        if (!fullPath.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
            return null;

        return fullPath;
    }

    private static async Task WriteFileResponseAsync(NetworkStream stream, string path, CancellationToken cancellationToken)
    {
        await using var file = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            // FFmpeg keeps the generated HLS files open and replaces them via rename during
            // rotation; readers must tolerate writers/renamers on the same file.
            FileShare.ReadWrite | FileShare.Delete,
            bufferSize: 64 * 1024,
            FileOptions.SequentialScan | FileOptions.Asynchronous);

        var contentType = ContentTypeFor(path);

        // Content-Length is the size when the file was opened. Connection: close tells the client
        // the response ends when the socket closes.
        var header = Encoding.ASCII.GetBytes(
            "HTTP/1.0 200 OK\r\n" +
            $"Content-Type: {contentType}\r\n" +
            $"Content-Length: {file.Length}\r\n" +
            "Cache-Control: no-cache\r\n" +
            "Connection: close\r\n\r\n");

        await stream.WriteAsync(header, cancellationToken).ConfigureAwait(false);
        await file.CopyToAsync(stream, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async Task WriteSimpleResponseAsync(NetworkStream stream, int code, string reason, CancellationToken cancellationToken)
    {
        var response = Encoding.ASCII.GetBytes(
            $"HTTP/1.0 {code} {reason}\r\n" +
            "Content-Length: 0\r\n" +
            "Connection: close\r\n\r\n");

        await stream.WriteAsync(response, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    private static string ContentTypeFor(string path)
    {
        // Matching is by extension and ignores case; any other file is sent as generic bytes.
        if (path.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase))
            return "application/vnd.apple.mpegurl";
        if (path.EndsWith(".ts", StringComparison.OrdinalIgnoreCase))
            return "video/mp2t";
        return "application/octet-stream";
    }

    public void Dispose()
    {
        // Repeated Dispose calls do nothing.
        if (_disposed)
            return;

        _disposed = true;

        try
        {
            _cts.Cancel();
        }
        catch
        {
            // Already disposed.
        }

        try
        {
            // Stopping the listener also wakes a pending accept, so the loop can see the
            // cancellation.
            _listener.Stop();
        }
        catch
        {
            // Not started or already stopped.
        }

        try
        {
            // Each wait is capped at two seconds, so shutdown does not block on a stuck task.
            _acceptLoop?.Wait(TimeSpan.FromSeconds(2));
        }
        catch
        {
            // Accept loop may already be gone.
        }

        Task[] pending;
        lock (_clientTasksGate)
        {
            // The set is copied under the lock, so the wait below runs without holding it.
            pending = _clientTasks.ToArray();
            _clientTasks.Clear();
        }

        try
        {
            Task.WaitAll(pending, TimeSpan.FromSeconds(2));
        }
        catch
        {
            // Avoid hanging or failing shutdown on client tasks.
        }

        // Disposed last, after the tasks that use its token have had their chance to finish.
        _cts.Dispose();
    }
}
