/*
 * Builds connected loopback TCP sockets, wraps them as streams or as a DeskPeer pair, and provides
 * an inbox that waits for a received control message of a given type.
 */
using System.Net;
using System.Net.Sockets;
using DrariLia.Core;

namespace DrariLia.Core.Tests;

/// <summary>Connected streams and peers over loopback TCP, and a wait for what a peer receives.</summary>
static class Peers
{
    public static async Task<(TcpClient Client, TcpClient Server)> Sockets()
    {
        // Port 0 lets the system pick a free port, which is then read back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        var server = await listener.AcceptTcpClientAsync();
        // The listener stops after its single accept; the accepted connection stays open.
        listener.Stop();
        return (client, server);
    }

    public static async Task<(Stream, Stream)> Streams()
    {
        var (client, server) = await Sockets();
        return (client.GetStream(), server.GetStream());
    }

    public static async Task<(DeskPeer, DeskPeer)> Pair()
    {
        var (a, b) = await Streams();
        return (new DeskPeer(a), new DeskPeer(b));
    }

    /// <summary>Collects the control messages a peer receives; call before Start.</summary>
    public static Func<string, Task<DeskMessage>> Inbox(DeskPeer peer)
    {
        var messages = System.Threading.Channels.Channel.CreateUnbounded<DeskMessage>();
        // Parses every packet payload as a DeskMessage and queues it in an unbounded channel, so
        // no message is dropped while no caller is waiting.
        peer.OnPacket = packet => { messages.Writer.TryWrite(DeskMessage.Parse(packet.Payload)!); return Task.CompletedTask; };
        return async type =>
        {
            // Each call waits at most 20 s; when that runs out, ReadAsync throws
            // OperationCanceledException.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            while (true)
            {
                var message = await messages.Reader.ReadAsync(timeout.Token);
                // Messages of other types are read and discarded, so a later call for one of those
                // types will not see them.
                if (message.Type == type) return message;
            }
        };
    }
}
