/*
 * These tests exercise InternetRtcSession on the native data-channel library copied next to the
 * test assembly. Two sessions are wired so each signal reaches the other as JSON, as a signaling
 * server would pass it. The tests check message exchange, the direct route, joint close, and the
 * refusal of descriptions that don't fit the session's role or format.
 */
using System.Text.Json;
using DrariLia.Core;

namespace DrariLia.Core.Tests;

static class Native
{
    public static readonly string Path = System.IO.Path.Combine(AppContext.BaseDirectory, "libdrarilia-datachannel.so");
    public static void Load() => InternetRtcSession.LoadNativeLibrary(Path);
}

public class RtcTests
{
    /// <summary>Hands each signal to the other session as a signaling server would, as JSON.</summary>
    static void Wire(InternetRtcSession from, InternetRtcSession to) =>
        from.OnSignal = (kind, data) => to.Receive(kind, JsonSerializer.SerializeToElement(data));

    [Fact]
    public async Task TwoSessionsCarryMessagesBothWaysAndCloseTogether()
    {
        Native.Load();
        // The offerer, constructed with true, gets a loopback STUN URL; the answerer gets none.
        var offerer = new InternetRtcSession(true, ["stun:127.0.0.1:3478"], _ => { });
        var answerer = new InternetRtcSession(false, [], _ => { });
        Wire(offerer, answerer); Wire(answerer, offerer);
        var route = new TaskCompletionSource<string>();
        offerer.OnRoute = text => route.TrySetResult(text);
        var answererClosed = new TaskCompletionSource<string?>();
        answerer.OnClosed = reason => answererClosed.TrySetResult(reason);
        answerer.Begin();
        offerer.Begin();
        // Ready yields the data-channel stream, which each side then wraps in a DeskPeer.
        var a = new DeskPeer(await offerer.Ready.WaitAsync(TimeSpan.FromSeconds(10)));
        var b = new DeskPeer(await answerer.Ready.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.True(offerer.IsEstablished && answerer.IsEstablished);
        Assert.Equal("Direct P2P", await route.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        var fromA = Peers.Inbox(b); var fromB = Peers.Inbox(a);
        a.Start(); b.Start();
        // A 40,000-character text checks that a large message arrives intact.
        var large = new string('x', 40_000);
        await a.Send(new DeskMessage { Type = "text", Text = large });
        await b.Send(new DeskMessage { Type = "text", Text = "reply" });
        Assert.Equal(large, (await fromA("text")).Text);
        Assert.Equal("reply", (await fromB("text")).Text);

        // Closing the offerer with no reason reaches the answerer's OnClosed as null.
        offerer.Close(null);
        Assert.Null(await answererClosed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        var bytes = new byte[1];
        // After the close, reading the answerer's stream throws IOException.
        Assert.Throws<IOException>(() => (answerer.Ready.Result).Read(bytes));
    }

    [Fact]
    public void AWrongRoleDescriptionIsRefused()
    {
        Native.Load();
        using var offerer = new InternetRtcSession(true, [], _ => { });
        var offer = JsonSerializer.SerializeToElement(new { type = "offer", sdp = "v=0\r\n" });
        // An offer delivered to the session that makes offers is refused with the role error.
        Assert.Equal("Invalid negotiation role.", Assert.Throws<FormatException>(() => offerer.Receive("offer", offer)).Message);
        using var answerer = new InternetRtcSession(false, [], _ => { });
        var bad = JsonSerializer.SerializeToElement(new { type = "offer", sdp = "x=0\r\n" });
        // A description whose text does not start with "v=" is refused with FormatException.
        Assert.Throws<FormatException>(() => answerer.Receive("offer", bad));
    }
}
