/*
 * Runs pairing through a real ControlServer on a loopback port, and also calls PairingManager
 * directly for the rules of the code. Every code the manager shows or withdraws lands in a queue
 * through PendingCodeChanged, where null means no code is on screen. NextCode takes from that
 * queue with the sandbox timeout, so each test reads codes in the order they were published. Send
 * writes one message and expects a PairingResult back. Pairings are kept in the data folder
 * Sandbox sets up, which lets a fresh PairingStore see them.
 */
using System.Collections.Concurrent;
using System.Reflection;
using StageLink.Common.Protocol;
using StageLink.Server.Net;
using StageLink.Server.Security;

namespace StageLink.Server.Tests;

/// <summary>H3: a Control pairs over the control channel as ServerForm runs it (ControlServer on a
/// PairingManager), then the rules of the pairing code.</summary>
public sealed class PairingTests : IDisposable
{
    private readonly PairingManager _pairing = new();
    private readonly ControlServer _server;
    private readonly int _port = Sandbox.FreePort();
    /// <summary>
    /// Thread-safe, so it can be filled from whichever thread raises PendingCodeChanged while the
    /// test thread waits in TryTake.
    /// </summary>
    private readonly BlockingCollection<string?> _codes = new();

    public PairingTests()
    {
        _server = new ControlServer(_port, _pairing);
        _pairing.PendingCodeChanged += (_, code) => _codes.Add(code);
        _server.Start();
    }

    public void Dispose()
    {
        _server.Dispose();
        _pairing.Dispose();
    }

    /// <summary>
    /// Fails the test if the reply is any other message type, so each call must be a request the
    /// server answers with a PairingResult.
    /// </summary>
    private static PairingResult Send(Stream stream, MessageType type, byte[] payload)
    {
        stream.Write(type, payload);
        var (t, p) = stream.Read();
        Assert.Equal(MessageType.PairingResult, t);
        return PairingResult.FromBytes(p);
    }

    private string NextCode()
    {
        Assert.True(_codes.TryTake(out var code, Sandbox.Timeout));
        // A null in the queue is a withdrawn code and is returned as it is; only the timeout
        // fails.
        return code!;
    }

    [Fact]
    public void ACodePairsTheDeviceWhichThenReconnectsWithItsKeyUntilRevoked()
    {
        var id = Guid.NewGuid();
        byte[] key;
        using (var client = Sandbox.Connect(_port))
        {
            var stream = client.GetStream();
            Assert.Equal(PairingStatus.NeedsCode, Send(stream, MessageType.PairingHello, new PairingHello(id, null, "régie").ToBytes()).Status);
            var code = NextCode();
            Assert.Matches("^[0-9]{6}$", code);
            // Picks a wrong code that is sure to differ from the real one, whatever six digits
            // were drawn.
            var wrong = code == "000000" ? "000001" : "000000";
            Assert.Equal(PairingStatus.InvalidCode, Send(stream, MessageType.PairingCodeSubmit, new PairingCodeSubmit(id, wrong).ToBytes()).Status);
            var approved = Send(stream, MessageType.PairingCodeSubmit, new PairingCodeSubmit(id, code).ToBytes());
            Assert.Equal(PairingStatus.Approved, approved.Status);
            key = approved.Key!;
            // Approval withdraws the code, which is published as null.
            Assert.Null(NextCode());
        }

        // Kept on disk: a new store (a restarted Host) knows the device and its name.
        Assert.Contains(new PairingStore().List(), d => d.DeviceId == id && d.DeviceName == "régie");

        using var again = Sandbox.Connect(_port);
        Assert.Equal(PairingStatus.Approved, Send(again.GetStream(), MessageType.PairingHello, new PairingHello(id, key, "régie").ToBytes()).Status);
        // An authorized connection answers pings; revoking the device (ServerForm's Revoke) cuts it.
        again.GetStream().Write(MessageType.Ping, [1, 2, 3]);
        Assert.Equal(MessageType.Pong, again.GetStream().Read().Type);
        _pairing.Store.Revoke(id);
        _server.DisconnectDevice(id);
        Assert.True(again.Closes());

        using var revoked = Sandbox.Connect(_port);
        // Once revoked, the old key no longer counts: the hello is treated as coming from an
        // unknown device and is asked for a code.
        Assert.Equal(PairingStatus.NeedsCode, Send(revoked.GetStream(), MessageType.PairingHello, new PairingHello(id, key, "régie").ToBytes()).Status);
    }

    [Fact]
    public void ClosingTheServerCutsItsPairedConnections()
    {
        var (id, key) = Sandbox.Pair(_pairing);
        using var client = Sandbox.Connect(_port);
        Assert.Equal(PairingStatus.Approved, Send(client.GetStream(), MessageType.PairingHello, new PairingHello(id, key, "régie").ToBytes()).Status);

        // The server is disposed while a paired client is still connected; the client must then
        // see EOF or a reset within the timeout.
        _server.Dispose();
        Assert.True(client.Closes());
    }

    [Fact]
    public void TenWrongCodesBurnTheCodeUntilTheOperatorAsksForANewOne()
    {
        var id = Guid.NewGuid();
        _pairing.HandleHello(new PairingHello(id, null, "x"));
        var code = NextCode();
        var wrong = code == "999999" ? "999998" : "999999";
        // After these ten failed submissions the code is withdrawn and published as null.
        for (var i = 0; i < 10; i++)
        {
            Assert.Equal(PairingStatus.InvalidCode, _pairing.HandleCodeSubmit(new PairingCodeSubmit(id, wrong)).Status);
        }
        Assert.Null(NextCode());
        // Burned: even the right code is refused, and a new hello gets no new code during the cooldown.
        Assert.Equal(PairingStatus.Denied, _pairing.HandleCodeSubmit(new PairingCodeSubmit(id, code)).Status);
        // This hello falls within the cooldown, so no new code is published and the old one is
        // still refused.
        _pairing.HandleHello(new PairingHello(id, null, "x"));
        Assert.Equal(PairingStatus.Denied, _pairing.HandleCodeSubmit(new PairingCodeSubmit(id, code)).Status);

        // RequestNewCode is the operator's path; it is not held back by the cooldown and returns
        // the new code directly.
        var fresh = _pairing.RequestNewCode()!;
        Assert.Equal(PairingStatus.Approved, _pairing.HandleCodeSubmit(new PairingCodeSubmit(id, fresh)).Status);
    }

    [Fact]
    public void AnExpiredCodeIsWithdrawnAndRefused()
    {
        var id = Guid.NewGuid();
        _pairing.HandleHello(new PairingHello(id, null, "x"));
        var code = NextCode();
        // Five minutes later, as far as the manager can tell.
        typeof(PairingManager).GetField("_pendingCodeExpiresAt", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(_pairing, DateTime.UtcNow.AddSeconds(-1));

        // With the expiry moved into the past through the private field, the submission is refused
        // as Denied, not InvalidCode, even though the digits match.
        Assert.Equal(PairingStatus.Denied, _pairing.HandleCodeSubmit(new PairingCodeSubmit(id, code)).Status);
        Assert.False(_pairing.IsCurrentCode(code));
        // The expiry check (every 5 s) takes the code off the screen.
        Assert.Null(NextCode());
    }
}
