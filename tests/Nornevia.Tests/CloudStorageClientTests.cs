/*
 * Checks that CloudStorageClient.Connect retries a 503 answer and then throws a CloudException
 * carrying the status and reason of a later 403. An HttpListener on a free loopback port answers
 * exactly two requests in a fixed order and records their paths. The test then confirms that both
 * requests went to the session endpoint and that the renewal callback was never called.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Nornevia.CloudStorage;

public class CloudStorageClientTests
{
    [Fact]
    public async Task Connect_RetriesTransientAnswer_ThenSurfacesLicenceRefusal()
    {
        // HttpListener cannot bind port 0, so a TcpListener borrows a free port from the OS and
        // releases it for the HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var paths = new List<string>();
        var server = Task.Run(async () =>
        {
            // The 503 comes with Retry-After 0 so the client retries at once. The 403 body carries
            // the reason under data.reason.
            foreach (var (status, body) in new[] { (503, "{}"), (403, """{"message":"licence not valid","data":{"reason":"licence_invalid"}}""") })
            {
                var context = await listener.GetContextAsync();
                paths.Add(context.Request.Url!.AbsolutePath);
                context.Response.StatusCode = status;
                if (status == 503) context.Response.Headers["Retry-After"] = "0";
                var bytes = Encoding.UTF8.GetBytes(body);
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        });
        var renewed = false;
        // The renewal callback sets a flag only if it is called, which lets the test show that a
        // licence refusal does not trigger a renewal.
        var client = new CloudStorageClient($"http://127.0.0.1:{port}", "key", () => "payload", () => Task.FromResult(renewed = true));

        var e = await Assert.ThrowsAsync<CloudException>(() => client.Connect(CancellationToken.None));

        // Awaiting the server first guarantees both requests have been recorded before the paths
        // are compared.
        await server;
        Assert.Equal(403, e.Status);
        Assert.Equal("licence_invalid", e.Reason);
        Assert.Equal(["/v1/cloud/session", "/v1/cloud/session"], paths);
        Assert.False(renewed);
    }
}
