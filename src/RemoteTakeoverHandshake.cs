using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace DrariLia.Core;

/// <summary>Remote-account proof exchange for a connection that stays pending until the peer's authorization is accepted.</summary>
public sealed class RemoteTakeoverHandshake
{
    private readonly DeskPeer peer;
    private readonly string sessionId;
    private readonly Func<RemoteAuthWire, RemoteAuthWire> challenge;
    private readonly Action<RemoteAuthWire, RemoteAuthWire> validate;
    private readonly Func<RemoteAuthWire, Task<JsonObject>> redeem;
    private readonly Func<JsonObject, RemoteAuthWire, Task<bool>> accept;
    private readonly Func<JsonObject, Task> discard;
    private readonly HashSet<string> replacementIds;
    private readonly Channel<DeskMessage> controls;
    private RemoteAuthWire? proof;
    private int ended;
    private readonly TaskCompletionSource<bool> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <param name="sessionId">The session the peer expects for a fresh connection.</param>
    /// <param name="challenge">Creates this Windows server's proof for the peer's hello.</param>
    /// <param name="validate">Verifies the peer's authorization against the issued proof.</param>
    /// <param name="redeem">Redeems the authorization after it has validated.</param>
    /// <param name="accept">Hands the connection over to the application.</param>
    /// <param name="discard">Discards a redeemed permit that was not adopted.</param>
    /// <param name="alternateSessionIds">Permits a replacement peer to reuse its prior identity.</param>
    public RemoteTakeoverHandshake(
        DeskPeer peer,
        string sessionId,
        Func<RemoteAuthWire, RemoteAuthWire> challenge,
        Action<RemoteAuthWire, RemoteAuthWire> validate,
        Func<RemoteAuthWire, Task<JsonObject>> redeem,
        Func<JsonObject, RemoteAuthWire, Task<bool>> accept,
        Func<JsonObject, Task> discard,
        IEnumerable<string>? alternateSessionIds = null)
    {
        this.peer = peer;
        this.sessionId = sessionId;
        this.challenge = challenge;
        this.validate = validate;
        this.redeem = redeem;
        this.accept = accept;
        this.discard = discard;
        // The session's own id is always appended, so a replacing peer may name either it or an
        // alternate id; matching is ordinal and case-sensitive.
        replacementIds = new HashSet<string>(
            (alternateSessionIds ?? []).Append(this.sessionId),
            StringComparer.Ordinal);
        // At most four control messages wait for the single reader; a fifth arriving before they
        // are handled fails TryWrite and cancels the whole exchange.
        controls = Channel.CreateBounded<DeskMessage>(new BoundedChannelOptions(4)
        {
            SingleReader = true, SingleWriter = true, FullMode = BoundedChannelFullMode.Wait
        });
    }

    /// <summary>Reports exactly once whether the caller won takeover and acquired ownership of the connection.</summary>
    public Task<bool> Completion => completion.Task;

    /// <summary>Starts receiving control messages and cancels when authorization does not finish in time.</summary>
    public void Start()
    {
        peer.OnPacket = packet =>
        {
            // Packets are dropped once the exchange has ended, if they are not control packets, or
            // if their payload exceeds 131072 bytes.
            if (Volatile.Read(in ended) != 0 || packet.Kind != PacketKind.Control ||
                packet.Payload.Length > 131072)
            {
                return Task.CompletedTask;
            }

            var message = DeskMessage.Parse(packet.Payload);
            if (message is null) return Task.CompletedTask;

            if (message.Type == "disconnect") { Cancel(); return Task.CompletedTask; }
            // Only the two handshake message types are queued; every other type is ignored.
            if ((message.Type is "accountHello" or "accountAuthorize") && !controls.Writer.TryWrite(message))
            {
                Cancel();
            }
            return Task.CompletedTask;
        };
        peer.OnClosed = _ => Cancel();
        _ = Task.Run(async () =>
        {
            // Messages are handled one at a time, in arrival order, and the loop ends when the
            // writer is completed.
            await foreach (var message in controls.Reader.ReadAllAsync()) await Receive(message);
        });
        peer.AwaitingAuthorization = true;
        peer.Start();
        _ = Task.Run(async () =>
        {
            // When the exchange has already ended, this late Cancel is a no-op, so an adopted
            // connection is never closed by the timer.
            await Task.Delay(RemoteConnectionTiming.Authorization);
            Cancel();
        });
    }

    /// <summary>Ends the exchange, closes the peer and reports that takeover did not happen.</summary>
    public void Cancel()
    {
        // Cancel, Deny and adoption each set ended first, so only the first of them closes the
        // peer and settles Completion.
        if (Interlocked.Exchange(ref ended, 1) != 0) return;
        controls.Writer.TryComplete();
        peer.Dispose();
        completion.TrySetResult(false);
    }

    private async Task Receive(DeskMessage message)
    {
        if (Volatile.Read(in ended) != 0) return;
        try
        {
            // Only the first hello gets a challenge; later hellos are ignored once a proof exists.
            if (message.Type == "accountHello" && proof is null && message.RemoteAuth is { } hello)
            {
                // A hello that names no replaced session, or an unknown one, is denied as busy,
                // and the denial carries this session's id.
                if (hello.ReplacingSessionID is not { } replacing || !replacementIds.Contains(replacing))
                {
                    await Deny("host_busy", sessionId);
                    return;
                }
                proof = challenge(hello);
                await peer.Send(new DeskMessage { Type = "accountChallenge", RemoteAuth = proof });
                return;
            }

            // An authorization before the challenge, or one without data, is ignored.
            if (message.Type != "accountAuthorize" || proof is not { } expected ||
                message.RemoteAuth is not { } authorization)
            {
                return;
            }

            // A failed check throws; the catch below turns it into a denial.
            validate(authorization, expected);
            var permit = await redeem(authorization);
            // Cancellation during redeem has already reported false, so the redeemed permit is
            // discarded. Otherwise the exchange ends here, before accept, so a Cancel from the timer
            // or a closing peer cannot report false for a connection that accept may adopt.
            if (Interlocked.Exchange(ref ended, 1) != 0)
            {
                await discard(permit);
                return;
            }

            var adopted = false;
            try { adopted = await accept(permit, authorization); }
            finally
            {
                try { if (!adopted) await discard(permit); }
                finally
                {
                    // The peer stays open only when adopted, since ownership then passes on.
                    controls.Writer.TryComplete();
                    if (!adopted) peer.Dispose();
                    completion.TrySetResult(adopted);
                }
            }
        }
        catch (Exception exception)
        {
            // Exceptions other than RemoteTakeoverException are reported as revoked; Deny does
            // nothing once the exchange has ended.
            await Deny(exception is RemoteTakeoverException expected ? expected.Code : "authorization_revoked");
        }
    }

    private async Task Deny(string code, string? replacing = null)
    {
        if (Interlocked.Exchange(ref ended, 1) != 0) return;
        controls.Writer.TryComplete();
        // The peer is always disposed and false reported; only cancellation and closed-channel
        // send failures are swallowed.
        try
        {
            await peer.Send(new DeskMessage
            {
                Type = "accountDenied", Text = RemoteAuthorization.ErrorText(code),
                RemoteAuth = new RemoteAuthWire { ErrorCode = code, ReplacingSessionID = replacing }
            });
            // Give the denial time to reach the peer before the connection closes.
            await Task.Delay(150);
        }
        catch (Exception exception) when (exception is OperationCanceledException or ChannelClosedException) { }
        finally
        {
            peer.Dispose();
            completion.TrySetResult(false);
        }
    }
}
