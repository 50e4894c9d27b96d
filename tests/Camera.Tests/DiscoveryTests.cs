/*
 * Tests ONVIF discovery against two loopback UDP responders, which are named through the
 * ONVIF_DISCOVERY_TARGETS variable. Each responder reads the probe, takes its WS-Addressing
 * MessageID and answers with a ProbeMatches envelope whose RelatesTo carries that ID. One
 * responder first sends a reply with a fresh ID, and the results must not include it. A second
 * discovery that nobody answers runs under a 200 ms token to check cancellation.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using Utils.CameraInterface.Providers.Onvif;

namespace Camera.Tests;

[Collection("discovery")] // both classes set ONVIF_DISCOVERY_TARGETS
public class DiscoveryTests
{
    const string Wsa = "http://schemas.xmlsoap.org/ws/2004/08/addressing", Wsd = "http://schemas.xmlsoap.org/ws/2005/04/discovery";

    [Fact]
    public async Task FindsBothRespondersIgnoresUnrelatedReplyAndHonoursCancellation()
    {
        using var first = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // A second loopback address gives this responder its own IpAddress in the results, so the
        // two matches can be told apart.
        using var second = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.5"), 0));
        Environment.SetEnvironmentVariable("ONVIF_DISCOVERY_TARGETS", $"{first.Client.LocalEndPoint},{second.Client.LocalEndPoint}");
        // Each responder's scopes become its camera's manufacturer and model, and only the first
        // responder also sends the unrelated reply.
        Task[] answers = [Answer(first, "mfr/Acme hardware/Cam%20One", unrelatedFirst: true), Answer(second, "name/Other", unrelatedFirst: false)];
        var found = new List<string>();
        // The results are sorted before the comparison because the two responders may answer in
        // either order.
        await foreach (var camera in new OnvifDiscoveryService().DiscoverAsync(1))
            found.Add($"{camera.IpAddress}|{camera.Manufacturer}|{camera.Model}");
        // The scope "Cam%20One" must come back decoded as "Cam One", and "name/Other" must give
        // manufacturer Other with an empty model.
        Assert.Equal(["127.0.0.1|Acme|Cam One", "127.0.0.5|Other|"], found.Order());
        // Awaiting the responder tasks makes any exception inside them, such as a malformed probe,
        // fail the test.
        await Task.WhenAll(answers);
        using var cts = new CancellationTokenSource(200);
        // No responder is listening now, so the test passes only if the 200 ms token ends the
        // enumeration with an OperationCanceledException or a subclass of it.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(async () =>
        {
            await foreach (var _ in new OnvifDiscoveryService().DiscoverAsync(5, cts.Token)) { }
        });
    }

    static async Task Answer(UdpClient responder, string scopes, bool unrelatedFirst)
    {
        var probe = await responder.ReceiveAsync();
        // Single() throws, and so fails this task, unless the probe has exactly one MessageID.
        string id = XDocument.Parse(Encoding.UTF8.GetString(probe.Buffer)).Descendants(XName.Get("MessageID", Wsa)).Single().Value;
        // The stray reply relates to a new uuid rather than to this probe's ID, so discovery has
        // to drop it.
        if (unrelatedFirst)
            await responder.SendAsync(Reply("uuid:" + Guid.NewGuid(), "mfr/Stranger"), probe.RemoteEndPoint);
        await responder.SendAsync(Reply(id, scopes), probe.RemoteEndPoint);
    }

    static byte[] Reply(string relatesTo, string scopes) => Encoding.UTF8.GetBytes(new XDocument(new XElement(XName.Get("Envelope", "http://www.w3.org/2003/05/soap-envelope"),
        new XElement(XName.Get("Header", "http://www.w3.org/2003/05/soap-envelope"), new XElement(XName.Get("RelatesTo", Wsa), relatesTo)),
        new XElement(XName.Get("Body", "http://www.w3.org/2003/05/soap-envelope"), new XElement(XName.Get("ProbeMatches", Wsd), new XElement(XName.Get("ProbeMatch", Wsd),
            new XElement(XName.Get("Types", Wsd), "dn:NetworkVideoTransmitter"),
            new XElement(XName.Get("Scopes", Wsd), string.Join(' ', scopes.Split(' ').Select(s => "onvif://www.onvif.org/" + s)))))))).ToString());
}
