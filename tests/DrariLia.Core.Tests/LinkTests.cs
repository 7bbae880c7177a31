/*
 * These tests cover the link layer. DeskPeer exchanges messages, answers heartbeats and times out
 * on silence. DeskMessage parsing rejects oversized or malformed JSON, and PacketFraming checks
 * the byte layout. PskTransport authenticates two ends of a loopback TCP connection with a
 * six-digit code or a session token. Peers supplies the sockets, and the inboxes must be attached
 * before Start.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using DrariLia.Core;

namespace DrariLia.Core.Tests;

public class LinkTests
{
    [Fact]
    public async Task PeersExchangeMessagesAnswerPingsAndReportLatency()
    {
        var (a, b) = await Peers.Pair();
        var fromA = Peers.Inbox(b); var fromB = Peers.Inbox(a);
        var latency = new TaskCompletionSource<double>();
        // The latency handler is set before Start so the first pong's round trip is captured.
        a.OnLatency = ms => latency.TrySetResult(ms);
        a.Start(); b.Start();
        await a.Send(new DeskMessage { Type = "text", Text = "from a", Size = new(1920, 1080) });
        await b.Send(new DeskMessage { Type = "text", Text = "from b" });
        var received = await fromA("text");
        Assert.Equal("from a", received.Text);
        // The DeskSize field survives serialization and parsing intact.
        Assert.Equal(new DeskSize(1920, 1080), received.Size);
        Assert.Equal("from b", (await fromB("text")).Text);
        // The heartbeat pings every 2 s and the other side's pong reports the round trip.
        Assert.InRange(await latency.Task.WaitAsync(TimeSpan.FromSeconds(10)), 0, 5000);
        a.Dispose(); b.Dispose();
    }

    [Fact]
    public async Task SilenceClosesWithTheTimeoutText()
    {
        // Only one end gets a DeskPeer; the other stream is never read or written, so the peer's
        // heartbeats get no answer.
        var (a, silent) = await Peers.Streams();
        var peer = new DeskPeer(a);
        var closed = new TaskCompletionSource<string?>();
        peer.OnClosed = reason => closed.TrySetResult(reason);
        peer.Start();
        // Allows up to 30 s for the silence timeout to fire and checks the exact close reason it
        // reports.
        Assert.Equal("The connection timed out. Reconnect.", await closed.Task.WaitAsync(TimeSpan.FromSeconds(30)));
        silent.Dispose();
    }

    [Fact]
    public void ParseReturnsNullForOversizeMalformedAndTypelessInput()
    {
        // A buffer of 131073 bytes, one byte over 128 KiB, is refused before any parsing.
        Assert.Null(DeskMessage.Parse(new byte[131073]));
        Assert.Null(DeskMessage.Parse("{not json"u8.ToArray()));
        // Valid JSON that lacks a type field gives null, as does the JSON literal null.
        Assert.Null(DeskMessage.Parse("{\"text\":\"x\"}"u8.ToArray()));
        Assert.Null(DeskMessage.Parse("null"u8.ToArray()));
        var written = Encoding.UTF8.GetString(new DeskMessage { Type = "ping", PingID = 7 }.Serialize());
        // Serialize writes camel-case property names and leaves out fields that were never set.
        Assert.Equal("{\"type\":\"ping\",\"pingID\":7}", written);
    }

    [Fact]
    public void FramingChecksLengthAndKind()
    {
        var encoded = PacketFraming.Encode(new Packet(PacketKind.Video, [1, 2, 3]));
        // The frame is a 4-byte big-endian length, then the kind byte, then the payload. The
        // length 4 counts the kind byte (2 for Video) plus the 3 payload bytes.
        Assert.Equal(new byte[] { 0, 0, 0, 4, 2, 1, 2, 3 }, encoded);
        var read = PacketFraming.Read(new MemoryStream(encoded));
        Assert.Equal(PacketKind.Video, read.Kind);
        Assert.Equal(new byte[] { 1, 2, 3 }, read.Payload);
        // A length of 0 is refused because it leaves no room for the kind byte.
        Assert.Throws<InvalidDataException>(() => PacketFraming.Read(new MemoryStream([0, 0, 0, 0, 1])));
        // The header 01 00 00 01 reads as 16,777,217, which is over the size limit.
        Assert.Throws<InvalidDataException>(() => PacketFraming.Read(new MemoryStream([1, 0, 0, 1, 1])));
        // Kind byte 3 is not an accepted kind, so the frame is refused.
        Assert.Throws<InvalidDataException>(() => PacketFraming.Read(new MemoryStream([0, 0, 0, 1, 3])));
        // A 16,777,216-byte payload plus its kind byte is too large to encode.
        Assert.Throws<InvalidDataException>(() => PacketFraming.Encode(new Packet(PacketKind.Control, new byte[16777216])));
    }
}

public class PskTests
{
    /// <summary>
    /// The listener binds port 0 to get a free port, accepts a single client, then stops listening.
    /// The host authenticates that socket as the server while the controller dials the port. Both
    /// tasks are returned unawaited after at most 30 s, so callers can check whether either one
    /// faulted.
    /// </summary>
    static async Task<(Task<DeskPeer> Host, Task<DeskPeer> Controller)> Connect(string hostCode, string controllerCode)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var host = Task.Run(async () => { var socket = await listener.AcceptTcpClientAsync(); listener.Stop(); return await PskTransport.Authenticate(socket, hostCode, server: true); });
        var controller = PskTransport.Connect("localhost", controllerCode, port: port);
        await Task.WhenAny(Task.WhenAll(host, controller), Task.Delay(30_000));
        return (host, controller);
    }

    [Fact]
    public async Task RightCodeConnectsAndCarriesMessages()
    {
        var (hostTask, controllerTask) = await Connect("123456", "123456");
        using var host = await hostTask; using var controller = await controllerTask;
        var inbox = Peers.Inbox(host);
        host.Start(); controller.Start();
        await controller.Send(new DeskMessage { Type = "hello", DeviceName = "controller" });
        Assert.Equal("controller", (await inbox("hello")).DeviceName);
    }

    [Fact]
    public async Task WrongOrInvalidCodeFails()
    {
        var (host, controller) = await Connect("123456", "654321");
        // A code mismatch must fail on both sides, not just on the side that notices first.
        await Assert.ThrowsAnyAsync<Exception>(() => controller);
        await Assert.ThrowsAnyAsync<Exception>(() => host);
        // A code containing a non-digit is refused with ArgumentException instead of a network
        // error.
        await Assert.ThrowsAsync<ArgumentException>(() => PskTransport.Connect("localhost", "12345a", port: 1));
    }

    [Fact]
    public async Task SessionTokensMustMatch()
    {
        // Runs AuthenticateSession on both ends of one loopback socket pair, with the server end
        // acting as host.
        async Task<(Task<DeskPeer>, Task<DeskPeer>)> Session(string hostToken, string controllerToken)
        {
            var (client, server) = await Peers.Sockets();
            var pair = (PskTransport.AuthenticateSession(server, hostToken, true), PskTransport.AuthenticateSession(client, controllerToken, false));
            await Task.WhenAny(Task.WhenAll(pair.Item1, pair.Item2), Task.Delay(30_000));
            return pair;
        }
        // The two tokens encode 32-byte arrays of different content: all zeros and all ones.
        string token = RemoteAuthorization.Encode(new byte[32]), other = RemoteAuthorization.Encode(Enumerable.Repeat((byte)1, 32).ToArray());
        var (a, b) = await Session(token, token);
        (await a).Dispose(); (await b).Dispose();
        var (c, d) = await Session(token, other);
        // Different tokens make both ends fail.
        await Assert.ThrowsAnyAsync<Exception>(() => d);
        await Assert.ThrowsAnyAsync<Exception>(() => c);
    }
}
