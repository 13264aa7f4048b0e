/*
 * Starts a DiscoveryResponder for name "Régie son" and port 8765. It sends a junk datagram and
 * then the real request to DiscoveryProtocol.Port over loopback, and checks that exactly one reply
 * parses back to that name and port. It also checks that RequestReceived reported the test
 * socket's endpoint once.
 */
using System.Net;
using System.Net.Sockets;
using StageLink.Common.Discovery;
using StageLink.Server.Discovery;

namespace StageLink.Server.Tests;

/// <summary>H2: the discovery responder answers a Control's search with this Host's name and video port.</summary>
public sealed class DiscoveryTests
{
    [Fact]
    public void ASearchIsAnsweredWithTheNameAndVideoPortAndAnythingElseIsIgnored()
    {
        using var responder = new DiscoveryResponder(8765, "Régie son");
        var seen = new System.Collections.Concurrent.BlockingCollection<IPEndPoint>();
        responder.RequestReceived += (_, ep) => seen.Add(ep);
        responder.Start();

        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // Without a timeout, a missing reply would leave Receive blocked forever.
        udp.Client.ReceiveTimeout = (int)Sandbox.Timeout.TotalMilliseconds;
        var target = new IPEndPoint(IPAddress.Loopback, DiscoveryProtocol.Port);
        var junk = System.Text.Encoding.UTF8.GetBytes("HELLO");
        // The junk goes first: a reply to it would still be waiting after the real reply is read.
        udp.Send(junk, junk.Length, target);
        var request = System.Text.Encoding.UTF8.GetBytes(DiscoveryProtocol.RequestMagic);
        udp.Send(request, request.Length, target);

        var from = new IPEndPoint(IPAddress.Any, 0);
        Assert.True(DiscoveryProtocol.TryParseResponse(System.Text.Encoding.UTF8.GetString(udp.Receive(ref from)), out var name, out var port));
        Assert.Equal(("Régie son", 8765), (name, port));
        Assert.True(seen.TryTake(out var sender, Sandbox.Timeout));
        Assert.Equal(udp.Client.LocalEndPoint, sender);
        // Only the real request was answered.
        Assert.Equal(0, udp.Available);
        // The junk raised no event either.
        Assert.Empty(seen);
    }
}
