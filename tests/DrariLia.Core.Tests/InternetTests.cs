/*
 * These tests drive two InternetService instances through a stub signaling server, one hosting and
 * one controlling. They pair the two with an invitation, connect, exchange messages, end the
 * connection, revoke the pairing, and check the errors the service reports. MemoryStore keeps
 * whatever the service saves so the tests can check what was persisted. Wait polls snapshot state,
 * because Enable, CreateInvitation and the pairing steps return before the snapshot reflects their
 * effect.
 */
using DrariLia.Core;
using DrariLia.Stubs;

namespace DrariLia.Core.Tests;

/// <summary>
/// Holds the last saved state in memory; Load returns Saved as it stands, so a Load before any Save
/// returns null.
/// </summary>
sealed class MemoryStore : IInternetStore
{
    public InternetSavedState? Saved;
    public InternetSavedState Load() => Saved!;
    public void Save(InternetSavedState state) => Saved = state;
}

static class Wait
{
    public static async Task Until(Func<bool> condition, int seconds = 20)
    {
        // Polls every 50 ms for seconds * 20 rounds, so the default of 20 gives 400 polls, about
        // 20 s. It stops early once the condition holds.
        for (var i = 0; i < seconds * 20 && !condition(); i++) await Task.Delay(50);
        // Checks the condition once more after the loop, so a wait that runs out fails the test
        // instead of passing silently.
        Assert.True(condition());
    }

    /// <summary>Sends a message each way between two peers that the test has not started yet.</summary>
    public static async Task Exchange(DeskPeer a, DeskPeer b)
    {
        // The inboxes are attached before Start so that no message can arrive before OnPacket is
        // hooked.
        var fromA = Peers.Inbox(b); var fromB = Peers.Inbox(a);
        a.Start(); b.Start();
        await a.Send(new DeskMessage { Type = "text", Text = "from a" });
        await b.Send(new DeskMessage { Type = "text", Text = "from b" });
        Assert.Equal("from a", (await fromA("text")).Text);
        Assert.Equal("from b", (await fromB("text")).Text);
    }
}

public class InternetServiceTests
{
    [Fact]
    public async Task PairConnectExchangeAndRevoke()
    {
        await using var server = await SignalingServer.Start();
        MemoryStore hostStore = new(), controllerStore = new();
        await using var host = new InternetService(hostStore, Native.Load, _ => { });
        await using var controller = new InternetService(controllerStore, Native.Load, _ => { });
        var incoming = new TaskCompletionSource<DeskPeer>();
        // Records the host-side peer when the controller connects; the handler completes with true
        // for every incoming peer.
        host.OnIncoming = peer => { incoming.TrySetResult(peer); return Task.FromResult(true); };
        await host.Load();
        await host.Enable(server.Address, allowHosting: true);
        // Enable returns before the service is connected, so the test waits for Online before
        // asking for an invitation.
        await Wait.Until(() => host.Snapshot.Online);
        await host.CreateInvitation();
        await Wait.Until(() => host.Snapshot.Invitation is not null);

        // The controller claims the invitation text that the host published in its snapshot.
        await controller.ClaimInvitation(host.Snapshot.Invitation!);
        await Wait.Until(() => host.Snapshot.Pairs.Length == 1 && controller.Snapshot.Pairs.Length == 1);
        var pair = controller.Snapshot.Pairs[0];
        Assert.Equal("controller", pair.Role);
        Assert.Equal("host", host.Snapshot.Pairs[0].Role);
        // The controller's store must hold exactly the pair its snapshot shows, which proves the
        // pairing was saved.
        Assert.Equal([pair], controllerStore.Saved!.Pairs);
        // Once the invitation is claimed, the host's snapshot no longer carries it.
        Assert.Null(host.Snapshot.Invitation);

        var peer = await controller.Connect(pair, CancellationToken.None);
        var hostPeer = await incoming.Task.WaitAsync(TimeSpan.FromSeconds(20));
        await Wait.Exchange(peer, hostPeer);
        // The route text reports that the connection went directly between the two peers.
        Assert.Equal("Direct P2P", controller.Snapshot.Route);

        var ended = new TaskCompletionSource<string?>();
        // The close handler is set before EndConnection, so the host-side close reason cannot be
        // missed.
        hostPeer.OnClosed = reason => ended.TrySetResult(reason);
        await controller.EndConnection();
        await ended.Task.WaitAsync(TimeSpan.FromSeconds(20));
        await controller.Revoke(pair);
        // Revoking on the controller side must also remove the pair on the host, and both removals
        // arrive asynchronously.
        await Wait.Until(() => host.Snapshot.Pairs.Length == 0 && controller.Snapshot.Pairs.Length == 0);
        Assert.Empty(hostStore.Saved!.Pairs);
        await host.StopHosting();
        Assert.False(host.Snapshot.Hosting);
        await host.Disable();
        Assert.False(host.Snapshot.Online);
    }

    [Fact]
    public async Task ErrorsTheServiceChecks()
    {
        await using var server = await SignalingServer.Start();
        await using var host = new InternetService(new MemoryStore(), Native.Load, _ => { });
        await host.Enable(server.Address, allowHosting: false);
        await Wait.Until(() => host.Snapshot.Online);
        // Creating an invitation is refused while the service is enabled without hosting.
        var notHosting = await Assert.ThrowsAsync<InvalidOperationException>(host.CreateInvitation);
        Assert.Equal("Allow remote control and connect to the internet service first.", notHosting.Message);
        await host.Enable(server.Address, allowHosting: true);
        await host.CreateInvitation();
        await Wait.Until(() => host.Snapshot.Invitation is not null);
        var self = await Assert.ThrowsAsync<InvalidOperationException>(() => host.ClaimInvitation(host.Snapshot.Invitation!));
        Assert.Equal("This computer cannot pair with itself.", self.Message);
        // The same error text is also published in the snapshot's Error field.
        Assert.Equal(self.Message, host.Snapshot.Error);
        // An invitation link missing its other fields fails with FormatException.
        await Assert.ThrowsAsync<FormatException>(() => host.ClaimInvitation("drarilia://pair?server=x"));
        // A pair the service never stored is refused by Connect with InvalidOperationException.
        var stranger = new InternetPair("id", host.Snapshot.Server, "controller", "p", "k", "n", "s");
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Connect(stranger, CancellationToken.None));
    }
}
