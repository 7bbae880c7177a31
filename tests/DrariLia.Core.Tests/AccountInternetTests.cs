/*
 * Exercises the account-scoped internet connection service end to end against a signaling server
 * started for each test. A host device goes online with hosting allowed, and controller devices
 * signed in to the same account connect with permits issued by the shared account service. The
 * tests check the peer identity, status and route text, replacement of a busy host and the
 * refusals the service raises. Every service is built the same way by Service, and Host returns
 * only after the host's snapshot reports online, so controllers connect to a registered host.
 */
using System.Net.WebSockets;
using DrariLia.Core;
using DrariLia.Stubs;

namespace DrariLia.Core.Tests;

public class AccountInternetTests
{
    /// <summary>
    /// A single account service is passed to each signaling server, so devices signed in and
    /// permits issued here are the ones the server sees.
    /// </summary>
    readonly AccountService accounts = new();

    /// <summary>
    /// Connection factory handed to the service: it returns the socket only after ConnectAsync
    /// completes, and the caller's token also governs that connect.
    /// </summary>
    static async Task<WebSocket> Open(Uri url, CancellationToken cancel)
    {
        var socket = new ClientWebSocket();
        await socket.ConnectAsync(url, cancel);
        return socket;
    }

    /// <summary>
    /// Every service gets the same native loader, a callback that ignores its argument, the
    /// server's address, the WebSocket factory above, real RTC sessions and the internet STUN
    /// selection, so only the device and server differ between tests.
    /// </summary>
    static AccountInternetService Service(IAccountSignaling account, SignalingServer server) =>
        new(account, Native.Load, _ => { }, server.Address, Open, (offerer, servers, log) => new InternetRtcSession(offerer, servers, log), InternetStun.Select);

    /// <summary>
    /// The returned function waits up to 20 seconds for the next incoming peer; OnIncoming queues
    /// each peer in an unbounded channel and answers true, so a peer that arrives before the test
    /// awaits it is kept.
    /// </summary>
    async Task<(AccountInternetService Host, AccountDevice Device, Func<Task<DeskPeer>> Incoming)> Host(SignalingServer server)
    {
        var device = accounts.SignIn("account-1");
        var host = Service(device, server);
        var incoming = System.Threading.Channels.Channel.CreateUnbounded<DeskPeer>();
        host.OnIncoming = peer => { incoming.Writer.TryWrite(peer); return Task.FromResult(true); };
        await host.Enable(allowHosting: true);
        await Wait.Until(() => host.Snapshot.Online);
        return (host, device, () => incoming.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(20)));
    }

    [Fact]
    public async Task ConnectWithAPermitAndEnd()
    {
        await using var server = await SignalingServer.Start(accounts);
        var (host, hostDevice, incoming) = await Host(server);
        var controllerDevice = accounts.SignIn("account-1");
        await using var controller = Service(controllerDevice, server);
        // The permit is issued to the controller device and names the host's device id, and the
        // host then sees the controller's device id as its peer id.
        var peer = await controller.Connect(accounts.IssuePermit(controllerDevice, hostDevice.DeviceId), CancellationToken.None);
        var hostPeer = await incoming();
        Assert.Equal(controllerDevice.DeviceId, hostPeer.AccountScope.PeerId);
        await Wait.Exchange(peer, hostPeer);
        Assert.Equal("Connected · Internet P2P", controller.Snapshot.Status);
        Assert.Equal("Direct P2P", controller.Snapshot.Route);

        var ended = new TaskCompletionSource<string?>();
        hostPeer.OnClosed = reason => ended.TrySetResult(reason);
        // Ending on the controller must reach the host, observed through the host peer's OnClosed
        // within 20 seconds, before hosting and then online state are switched off.
        await controller.EndConnection();
        await ended.Task.WaitAsync(TimeSpan.FromSeconds(20));
        await host.StopHosting();
        Assert.False(host.Snapshot.Hosting);
        await host.Disable();
        Assert.False(host.Snapshot.Online);
        await host.DisposeAsync();
    }

    [Fact]
    public async Task ABusyHostIsReplacedOnceTheNewPeerIsAuthorized()
    {
        await using var server = await SignalingServer.Start(accounts);
        var (host, hostDevice, incoming) = await Host(server);
        AccountDevice first = accounts.SignIn("account-1"), second = accounts.SignIn("account-1");
        await using var firstController = Service(first, server);
        await using var secondController = Service(second, server);
        var firstPermit = accounts.IssuePermit(first, hostDevice.DeviceId);
        var firstPeer = await firstController.Connect(firstPermit, CancellationToken.None);
        var firstHostPeer = await incoming();
        await Wait.Exchange(firstPeer, firstHostPeer);

        // Without a replacing id a second controller is refused while the first session is live,
        // and the refusal carries that live session's id.
        var busy = await Assert.ThrowsAsync<RemoteConnectionBusyException>(() =>
            secondController.Connect(accounts.IssuePermit(second, hostDevice.DeviceId), CancellationToken.None));
        Assert.Equal(firstPermit.SessionId, busy.SessionId);

        var firstClosed = new TaskCompletionSource<string?>();
        firstPeer.OnClosed = reason => firstClosed.TrySetResult(reason);
        // Passing the busy session's id as replacing lets the second controller through to the
        // host.
        var secondPeer = await secondController.Connect(accounts.IssuePermit(second, hostDevice.DeviceId), CancellationToken.None, replacing: busy.SessionId);
        var secondHostPeer = await incoming();
        Assert.Equal(second.DeviceId, secondHostPeer.AccountScope.PeerId);
        // Until the host authorizes the new peer, the first connection stays.
        Assert.False(firstPeer.IsClosed);
        // Authorizing the new peer is what closes the first connection, so its OnClosed is awaited
        // before data flows on the new pair.
        secondHostPeer.DidAuthorize!();
        await firstClosed.Task.WaitAsync(TimeSpan.FromSeconds(20));
        await Wait.Exchange(secondPeer, secondHostPeer);
        await host.DisposeAsync();
    }

    [Fact]
    public async Task ErrorsTheServiceChecks()
    {
        await using var server = await SignalingServer.Start(accounts);
        var (host, hostDevice, _) = await Host(server);
        AccountDevice controller = accounts.SignIn("account-1"), other = accounts.SignIn("account-1");
        await using var service = Service(controller, server);
        var permit = accounts.IssuePermit(other, hostDevice.DeviceId);
        // The permit belongs to another device of the same account, so this device's connect is
        // refused with that message.
        var wrong = await Assert.ThrowsAsync<IOException>(() => service.Connect(permit, CancellationToken.None));
        Assert.Equal("This connection belongs to another account device.", wrong.Message);
        // With the device marked signed out, Enable fails with the sign-in message.
        controller.SignedIn = false;
        var signedOut = await Assert.ThrowsAsync<IOException>(() => service.Enable(allowHosting: false));
        Assert.Equal("Sign in to DrariLia first.", signedOut.Message);
        // A device of another account cannot get a permit for this host's device id.
        Assert.Throws<IOException>(() => accounts.IssuePermit(accounts.SignIn("account-2"), hostDevice.DeviceId));
        await host.DisposeAsync();
    }
}
