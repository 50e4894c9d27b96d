/*
 * Serves a fixed update signal naming version 2.4.0 from a small HTTP responder on a loopback
 * port, and points UPDATE_SIGNAL_BASE_URL at it. The test checks that version 2.3.9 sees an update
 * while 2.4.0 does not. It also records each request line, which shows that both checks fetch the
 * Linux x86_64 signal path.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Core.Utils.Update;

public class AutoUpdaterTests
{
    [Fact]
    public async Task ReportsOnlyANewerVersion()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var requests = new List<string>();
        // Each connection gets one read and one fixed reply. Content-Length equals the signal's
        // length because the text is ASCII, and "Connection: close" ends each exchange.
        _ = Task.Run(async () =>
        {
            const string signal = "2.4.0\nhttp://127.0.0.1/Autocam.zip\n";
            while (true)
            {
                using var client = await listener.AcceptTcpClientAsync();
                var stream = client.GetStream();
                var buffer = new byte[4096];
                var read = await stream.ReadAsync(buffer);
                // Only the request line is kept. Other test threads read this list, so it is
                // locked.
                lock (requests) requests.Add(Encoding.ASCII.GetString(buffer, 0, read).Split("\r\n")[0]);
                await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {signal.Length}\r\nConnection: close\r\n\r\n{signal}"));
            }
        });
        // The base URL ends in a slash, so the signal path is appended to it.
        Environment.SetEnvironmentVariable("UPDATE_SIGNAL_BASE_URL", $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/");
        try
        {
            var newer = await AutoUpdater.CheckForUpdateAvailabilityAsync("2.3.9");
            Assert.True(newer.IsUpdateAvailable);
            Assert.Equal("2.4.0", newer.LatestVersion);
            Assert.False((await AutoUpdater.CheckForUpdateAvailabilityAsync("2.4.0")).IsUpdateAvailable);
            Assert.Equal(["GET /lnx/x86_64.update_signal.txt HTTP/1.1", "GET /lnx/x86_64.update_signal.txt HTTP/1.1"], requests);
        }
        finally
        {
            listener.Stop();
        }
    }
}
