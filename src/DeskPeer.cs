/*
 * Runs one framed connection to a peer with three background loops launched by Start. ReadLoop
 * dispatches incoming packets and answers pings, and WriteLoop drains a bounded outgoing queue to
 * the stream. Heartbeat pings every two seconds and closes the peer after too long without
 * receiving anything. Round-trip latency comes from matching pong IDs against probe timestamps
 * shared under pingLock. Each loop's failure path calls Finish, which closes the connection once
 * and reports the reason through OnClosed.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading.Channels;

namespace DrariLia.Core;
public sealed class DeskPeer : IDisposable
{
    /// <summary>
    /// closed is 0 while open and is set to 1 exactly once by Finish.
    /// </summary>
    private readonly Stream tls; private readonly IDisposable transport; private long pingID; private int closed;
    private int awaitingAuthorization;
    /// <summary>
    /// WriteLoop is the single reader; when 64 packets are queued, Send waits for room.
    /// </summary>
    private readonly Channel<Packet> outgoing = Channel.CreateBounded<Packet>(new BoundedChannelOptions(64) { SingleReader = true, FullMode = BoundedChannelFullMode.Wait });
    private readonly CancellationTokenSource lifetime = new();
    private readonly object pingLock = new();
    /// <summary>
    /// Maps each ping ID to the Stopwatch timestamp taken when it was queued.
    /// </summary>
    private readonly Dictionary<ulong, long> probes = new();
    private long receivedAt = Stopwatch.GetTimestamp();
    public DeskPeer(TcpClient socket, Stream tls) { this.tls = tls; transport = socket; }
    public DeskPeer(Stream stream) { tls = stream; transport = stream; }
    public bool AwaitingAuthorization {
        get => Volatile.Read(ref awaitingAuthorization) != 0;
        set {
            // Reset the silence timer when the waiting phase ends. Otherwise the
            // next timed phase inherits an obsolete timestamp and can close the
            // connection before its first peer message can arrive.
            if (!value && Volatile.Read(ref awaitingAuthorization) != 0)
                Interlocked.Exchange(ref receivedAt, Stopwatch.GetTimestamp());
            Volatile.Write(ref awaitingAuthorization, value ? 1 : 0);
        }
    }
    public Func<Packet, Task>? OnPacket { get; set; }
    public Action<string?>? OnClosed { get; set; }
    public Action<double>? OnLatency { get; set; }
    public AccountPeerScope AccountScope { get; init; }
    public Action? DidAuthorize { get; set; }
    public Action<DeskPeer>? OnAuxiliary { get; set; }
    /// <summary>
    /// Realtime packets are refused with false when four or more packets are already waiting or the
    /// peer is closed, rather than waiting for queue space.
    /// </summary>
    public bool TrySendRealtime(Packet packet) => !IsClosed && outgoing.Reader.Count < 4 && outgoing.Writer.TryWrite(packet);
    public bool IsClosed => Volatile.Read(ref closed) != 0;
    public TimeSpan TimeSinceReceive => Stopwatch.GetElapsedTime(Interlocked.Read(ref receivedAt));
    public ValueTask Send(DeskMessage message) => Send(new Packet(PacketKind.Control, message.Serialize()));
    public ValueTask Send(Packet packet) => outgoing.Writer.WriteAsync(packet, lifetime.Token);
    public ValueTask Send(Packet packet, CancellationToken cancel) => outgoing.Writer.WriteAsync(packet, cancel);
    public void Start() { _ = Task.Run(ReadLoop); _ = Task.Run(WriteLoop); _ = Task.Run(Heartbeat); }
    private async Task ReadLoop()
    {
        // Once closing has begun, exceptions caused by the shutdown are reported with a null
        // reason instead of an error message.
        try { while (!IsClosed) {
            // Any received packet, pings and pongs included, resets the silence timer that
            // Heartbeat checks.
            Packet packet = PacketFraming.Read(tls); Interlocked.Exchange(ref receivedAt, Stopwatch.GetTimestamp()); DeskMessage? control = packet.Kind == PacketKind.Control ? DeskMessage.Parse(packet.Payload) : null;
            if (control?.Type == "ping") await Send(new DeskMessage { Type = "pong", PingID = control.PingID });
            else if (control?.Type == "pong") {
                // A pong whose ID is unknown or was already pruned is skipped via continue.
                long started; lock (pingLock) { if (control.PingID is { } id && probes.Remove(id, out started)) { } else continue; }
                OnLatency?.Invoke(Stopwatch.GetElapsedTime(started).TotalMilliseconds);
            } else await (OnPacket?.Invoke(packet) ?? Task.CompletedTask);
        } } catch (Exception ex) { Finish(IsClosed ? null : "Disconnected: " + ex.Message); }
    }
    private async Task WriteLoop()
    {
        // Each packet is encoded, written and flushed in queue order.
        try { await foreach (Packet packet in outgoing.Reader.ReadAllAsync(lifetime.Token)) { tls.Write(PacketFraming.Encode(packet)); tls.Flush(); } }
        catch (Exception ex) { Finish(IsClosed ? null : "Send failed: " + ex.Message); }
    }
    private async Task Heartbeat() {
        try { using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));
            while (await timer.WaitForNextTickAsync(lifetime.Token)) {
                // The silence limit is the authorization limit while AwaitingAuthorization is set
                // and the idle limit otherwise.
                TimeSpan limit = AwaitingAuthorization ? RemoteConnectionTiming.Authorization : RemoteConnectionTiming.EstablishedIdle;
                if (Stopwatch.GetElapsedTime(Interlocked.Read(ref receivedAt)) > limit) { Finish("The connection timed out. Reconnect."); return; }
                ulong id = (ulong)Interlocked.Increment(ref pingID);
                // Probes older than 6 seconds are dropped so unanswered pings do not accumulate;
                // the new timestamp is stored before sending, so measured latency includes queue
                // time.
                lock (pingLock) { foreach (ulong staleProbe in probes.Where(x => Stopwatch.GetElapsedTime(x.Value).TotalSeconds > 6).Select(x => x.Key).ToArray()) probes.Remove(staleProbe); probes[id] = Stopwatch.GetTimestamp(); }
                await Send(new DeskMessage { Type = "ping", PingID = id });
            }
        } catch (OperationCanceledException) { } catch (Exception ex) { Finish(IsClosed ? null : ex.Message); }
    }
    /// <summary>
    /// The exchange makes Finish idempotent: later calls from other loops or Dispose return early,
    /// so OnClosed fires once. Completing the queue and cancelling lifetime end WriteLoop and
    /// Heartbeat, and disposing the transport ends the stream ReadLoop reads from.
    /// </summary>
    private void Finish(string? reason) { if (Interlocked.Exchange(ref closed, 1) != 0) return; outgoing.Writer.TryComplete(); lifetime.Cancel(); transport.Dispose(); OnClosed?.Invoke(reason); }
    public void Dispose() => Finish(null);
}
