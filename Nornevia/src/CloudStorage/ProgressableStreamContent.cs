/*
 * Streams its source into the request in fixed-size blocks and calls the progress callback with
 * the fraction read after each block, e.g. 0.5 once 65536 of 131072 bytes are read. The source
 * stream is disposed when sending ends.
 */
using System.Net;

namespace Nornevia.CloudStorage;

/// HttpContent that copies a stream in blocks and reports the fraction sent after every block.
public class ProgressableStreamContent : HttpContent
{
    private const int DefaultBufferSize = 4096;
    private readonly Stream content;
    private readonly int bufferSize;

    // Optional progress callback with fraction uploaded in 0..1.
    private readonly Action<double>? progress;

    public ProgressableStreamContent(Stream content, int bufferSize, Action<double>? progress)
    {
        this.content = content;
        // A zero or negative size falls back to 4096 bytes.
        this.bufferSize = bufferSize > 0 ? bufferSize : DefaultBufferSize;
        this.progress = progress;
    }

    protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
    {
        byte[] buffer = new byte[bufferSize];
        long size = content.Length;
        long uploaded = 0;

        // Disposing here means one instance can be sent only once, so a retry needs a fresh
        // instance.
        using (content)
        {
            while (true)
            {
                int length = await content.ReadAsync(buffer);
                if (length <= 0) break;

                uploaded += length;
                progress?.Invoke((double)uploaded / size);
                await stream.WriteAsync(buffer.AsMemory(0, length));
                await stream.FlushAsync();
            }
        }
    }

    protected override bool TryComputeLength(out long length)
    {
        // The whole stream's length is announced up front, so the source must support Length.
        length = content.Length;
        return true;
    }
}
