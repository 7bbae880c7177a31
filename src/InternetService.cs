/*
 * Runs the Internet remote-control side of the app: a persistent device identity, a WebSocket
 * connection to a signaling server, invitation-based pairing, and direct RTC sessions between
 * paired computers. Nearly all state changes go through a single-reader queue. Public methods wrap
 * their work with Serial, and Publish copies the fields into an immutable snapshot after each
 * queued action. SocketLoop runs outside the queue and sends every server message back through it
 * to Handle. A "session" message leads to StartSession, which creates an RTC session whose signals
 * carry a MAC made with the pair secret. CompleteSession then gives the resulting stream either to
 * the waiting Connect call or to OnIncoming.
 */
using System.Net.WebSockets;
using System.Runtime;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;

namespace DrariLia.Core;

/// <summary>Owns local Internet identity, focused signaling, and direct authenticated connections.</summary>
public sealed class InternetService : IAsyncDisposable
{
    /// <summary>
    /// Starting server address; the server field keeps the normalized AbsoluteUri form of whatever
    /// address is in use.
    /// </summary>
    public const string DefaultServer = "https://signaling.example";

    private readonly IInternetStore store;
    private readonly Action<string> log;
    /// <summary>
    /// The actor reads this channel one action at a time, so the fields below can change without
    /// locks as long as they are only touched inside queued actions.
    /// </summary>
    private readonly Channel<Func<Task>> work = Channel.CreateUnbounded<Func<Task>>(new() { SingleReader = true });
    private readonly Task actor;
    private readonly Action prepareNative;
    private InternetIdentity? identity;
    private InternetPair[] pairs = [];
    private readonly Dictionary<string, InternetInvitation> invites = [];
    private InternetInvitation? claim;
    /// <summary>
    /// requested is the pair a controller has asked to connect to; sessionPair is the pair bound to
    /// the session that StartSession accepted.
    /// </summary>
    private InternetPair? requested, sessionPair;
    private string server = InternetIdentity.ServerURL(DefaultServer).AbsoluteUri;
    private string? sessionId;
    private InternetRtcSession? rtc;
    private TaskCompletionSource<DeskPeer>? pendingConnection;
    private ClientWebSocket? socket;
    private CancellationTokenSource? lifetime;
    private Task? socketLoop;
    /// <summary>
    /// Increased on every enable and disable; SocketLoop captures it as owner, and queued actions
    /// from a loop whose owner no longer matches change nothing.
    /// </summary>
    private long generation;
    private bool online;
    private string status = "Internet connection is off", route = "";
    private string? error;
    private string? invitation;
    private DateTimeOffset? invitationExpires;
    private bool hosting;
    /// <summary>
    /// Initial value matches the off state, so Snapshot is usable before any action has run.
    /// </summary>
    private InternetSnapshot snapshot = new(false, false, DefaultServer, "Internet connection is off", "", null, null, null, []);
    /// <summary>Thread-safe immutable current status. Call on the UI thread for platform controls.</summary>
    public InternetSnapshot Snapshot => Volatile.Read(ref snapshot);
    /// <summary>Raised after an immutable snapshot is available. Handlers must be inexpensive and thread-safe.</summary>
    public event Action? Changed;
    /// <summary>Async callback that accepts or rejects an authenticated outbound connection.</summary>
    public Func<DeskPeer, Task<bool>>? OnIncoming { get; set; }
    /// <summary>Creates the service with a durable store, native-start hook, and category-only logger.</summary>
    public InternetService(IInternetStore store, Action prepareNative, Action<string> log)
    {
        this.store = store;
        this.prepareNative = prepareNative;
        this.log = log;
        // The actor drains the queue until DisposeAsync completes the writer, awaiting each action
        // before it starts the next.
        actor = Task.Run(async () =>
        {
            await foreach (var action in work.Reader.ReadAllAsync()) await action();
        });
    }
    /// <summary>
    /// The returned task completes when the queued action finishes. Its exception is copied into
    /// error and rethrown to the caller, and Publish runs whether the action succeeds or fails.
    /// </summary>
    Task Serial(Func<Task> action)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        bool accepted = work.Writer.TryWrite(async () => { try { await action(); done.TrySetResult(); } catch (Exception ex) { error = ex.Message; done.TrySetException(ex); } finally { Publish(); } });
        // After the writer is completed, TryWrite fails, so the caller gets
        // ObjectDisposedException instead of a task that never finishes.
        if (!accepted) done.TrySetException(new ObjectDisposedException(nameof(InternetService)));
        return done.Task;
    }
    /// <summary>
    /// Fire-and-forget form used by callbacks. The inner try catches failures before Serial sees
    /// them, so they are only logged by type name and error stays unchanged.
    /// </summary>
    void Post(Func<Task> action) => _ = Serial(async () => { try { await action(); } catch (Exception ex) { log("Internet operation failed: " + ex.GetType().Name); } });
    void Publish()
    {
        // Spreading pairs makes a separate array for the snapshot, so readers never share the
        // service's array.
        Volatile.Write(ref snapshot, new InternetSnapshot(online, hosting, server, status, route, error, invitation, invitationExpires,
            [.. pairs]));
        // Observer exceptions are swallowed here so that a failing handler cannot fault the action
        // that just ran.
        try { Changed?.Invoke(); } catch (Exception ex) { log("Internet observer failed: " + ex.GetType().Name); }
    }
    void LoadIdentity()
    {
        // Runs once; later calls return right away after a successful load.
        if (identity is not null) return;
        var saved = store.Load(); var id = new InternetIdentity(saved?.PrivateKey);
        var loaded = saved?.Pairs ?? [];
        foreach (var p in loaded)
        {
            // Each record is checked: the role must be host or controller, the id must hash from
            // the 32-byte secret, the peer id must hash from the peer key, and the server must
            // already be in normalized form. If any record fails, the method throws before
            // identity is set, so the next call tries the load again.
            if (p.Role is not ("host" or "controller") || InternetIdentity.Hash(InternetIdentity.Decode(p.Secret, 32)) != p.Id ||
                InternetIdentity.Hash(InternetIdentity.Decode(p.PeerKey, 32)) != p.PeerId ||
                InternetIdentity.ServerURL(p.Server).AbsoluteUri != p.Server)
                throw new IOException("Internet pairing records are damaged. Restore this computer's encrypted backup.");
        }
        // On first run, saves the newly generated private key with no pairs.
        if (saved is null) store.Save(new InternetSavedState(id.PrivateKey, []));
        identity = id; pairs = loaded;
    }
    /// <summary>Loads the persisted identity and pairs. Call before enabling the service.</summary>
    public Task Load() => Serial(() => { LoadIdentity(); return Task.CompletedTask; });
    /// <summary>
    /// Saves first and assigns afterwards, so a failing store leaves the in-memory pairs unchanged.
    /// </summary>
    void SavePairs(InternetPair[] value)
    {
        store.Save(new InternetSavedState(identity!.PrivateKey, value));
        pairs = value;
    }
    /// <summary>Enables the signaling connection and optionally makes this computer discoverable as a host.</summary>
    public Task Enable(string address, bool allowHosting) => Serial(async () =>
    {
        // hosting is set only after EnableCore returns, so a failed enable leaves the earlier
        // hosting choice in place.
        await EnableCore(address); hosting = allowHosting;
    });
    async Task EnableCore(string address)
    {
        LoadIdentity();
        // If a loop is already running for the same normalized server, it is kept rather than
        // reconnected.
        var u = InternetIdentity.ServerURL(address).AbsoluteUri; if (lifetime is not null && server == u) return;
        await DisableCore();
        server = u; error = null;
        // Each enable gets a fresh token and generation, which the new loop captures.
        var cts = new CancellationTokenSource(); lifetime = cts; var owner = ++generation;
        status = "Connecting to the signaling server…";
        // The loop runs outside the queue and comes back into it through Serial.
        socketLoop = Task.Run(() => SocketLoop(owner, new Uri(server), cts.Token));
    }
    /// <summary>Turns off hosting, pairing requests, and signaling without forgetting pairs.</summary>
    public Task Disable() => Serial(DisableCore);
    async Task DisableCore()
    {
        // hosting and claim are cleared first, so a server message handled later cannot act on
        // them.
        hosting = false; claim = null;
        try { await EndCore(); }
        finally
        {
            // This runs even if the disconnect message fails. Bumping the generation turns the old
            // loop's queued updates into no-ops, and Abort ends its pending receive.
            ++generation; lifetime?.Cancel(); lifetime = null; var ws = socket; socket = null; ws?.Abort();
            online = false; invites.Clear(); invitation = null; invitationExpires = null; status = "Internet connection is off";
        }
    }
    /// <summary>Stops accepting remote-control requests while leaving existing pairs valid.</summary>
    public Task StopHosting() => Serial(async () => { hosting = false; try { await CancelInvites(); } finally { if (sessionPair?.Role == "host") await EndCore(); } });
    /// <summary>Creates a single-use authenticated pairing invitation and placeholder until the server responds.</summary>
    public Task CreateInvitation() => Serial(async () =>
    {
        // Requires an authenticated connection and hosting; otherwise the error goes through
        // Serial to the caller.
        if (!online || !hosting) throw new InvalidOperationException("Allow remote control and connect to the internet service first.");
        // Earlier invitations are cancelled, so at most one stays outstanding. The 32-byte random
        // value becomes the pair secret, and the link is set only when the server answers
        // invite-created.
        await CancelInvites(); var invite = new InternetInvitation(server, identity!.PublicKey, InternetIdentity.Encode(RandomNumberGenerator.GetBytes(32))); invites.Add(invite.Id, invite); error = null; await Send(new { type = "invite-create", id = invite.Id });
    });
    /// <summary>Cancels outstanding pairing invitations.</summary>
    public Task CancelInvitation() => Serial(CancelInvites);
    async Task CancelInvites()
    {
        var ids = invites.Keys.ToArray(); invites.Clear(); invitation = null; invitationExpires = null;
        // Local state is cleared even when offline; cancel messages are sent only while online.
        foreach (var id in ids) if (online) await Send(new { type = "invite-cancel", id });
    }
    /// <summary>Pairs with another computer from an invitation link.</summary>
    public Task ClaimInvitation(string link) => Serial(async () =>
    {
        var invite = InternetInvitation.Parse(link); LoadIdentity();
        // Rejects an invitation whose host key hashes to this computer's own device id.
        if (InternetIdentity.Hash(InternetIdentity.Decode(invite.HostKey, 32)) == identity!.DeviceId) throw new InvalidOperationException("This computer cannot pair with itself.");
        // If the connection is not authenticated yet, claim stays stored and the welcome handler
        // sends it.
        await EnableCore(invite.Server); claim = invite; error = null;
        if (online) await Send(new { type = "invite-claim", id = invite.Id });
    });
    /// <summary>Requests a pair to control or be controlled. Cancellation removes the pending signaling state.</summary>
    public async Task<DeskPeer> Connect(InternetPair pair, CancellationToken cancel)
    {
        // Completed by CompleteSession with the peer, or faulted by EndCore.
        var pending = new TaskCompletionSource<DeskPeer>(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            await Serial(async () =>
            {
                cancel.ThrowIfCancellationRequested(); LoadIdentity();
                // Only pairs where this computer controls the other one can start a connection.
                if (pair.Role != "controller" || !pairs.Contains(pair)) throw new InvalidOperationException("Choose a paired computer.");
                // Any current session is ended first, so at most one session exists.
                await EndCore(); await EnableCore(pair.Server); requested = pair; pendingConnection = pending; error = null;
                status = "Establishing a direct internet connection…";
                if (online) await Send(new { type = "connect", pairId = pair.Id });
            });
            // If the setup time runs out, WaitAsync throws TimeoutException, which is handled
            // below like a cancellation.
            return await pending.Task.WaitAsync(RemoteConnectionTiming.ConnectionSetup, cancel);
        }
        catch
        {
            // Cleans up only if this call's request is still the pending one. If the peer arrived
            // during the race, it is disposed because the caller will never receive it.
            try { await Serial(async () => { if (ReferenceEquals(pendingConnection, pending)) await EndCore("The connection was canceled or timed out."); }); }
            catch (Exception cleanup) { log("Connect cleanup: " + cleanup.GetType().Name); }
            finally { if (pending.Task.IsCompletedSuccessfully) pending.Task.Result.Dispose(); }
            throw;
        }
    }
    /// <summary>Ends the current Internet transport while remaining available for new authenticated requests.</summary>
    public Task EndConnection() => Serial(() => EndCore());
    /// <summary>Terminates only an authenticated inbound session.</summary>
    public Task EndHostingConnection() => Serial(() => sessionPair?.Role == "host" ? EndCore() : Task.CompletedTask);
    /// <summary>
    /// The session id is captured before it is cleared, so the disconnect message still names the
    /// session that ended.
    /// </summary>
    async Task EndCore(string? reason = null)
    {
        var id = sessionId;
        sessionId = null; sessionPair = null; requested = null; route = "";
        var session = rtc; rtc = null; session?.Close(reason);
        // A waiting Connect call fails with the given reason, or a generic cancel message if there
        // is none.
        pendingConnection?.TrySetException(new IOException(reason ?? "The connection was canceled."));
        pendingConnection = null;
        if (id is not null && online) await Send(new { type = "disconnect", sessionId = id });
    }
    /// <summary>Revokes the selected paired relationship on both computers.</summary>
    public Task Revoke(InternetPair pair) => Serial(async () =>
    {
        // Only pairs on the connected server can be revoked. The local record is removed when the
        // server sends pair-revoked.
        if (!online || pair.Server != server) throw new InvalidOperationException("Connect to this device's signaling server first.");
        await Send(new { type = "revoke", pairId = pair.Id });
    });
    async Task SocketLoop(long owner, Uri url, CancellationToken cancel)
    {
        // failures drives the reconnect backoff and is reset after each welcome.
        var failures = 0; var buffer = new byte[8192];
        while (!cancel.IsCancellationRequested)
        {
            var ws = new ClientWebSocket();
            try
            {
                ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
                bool welcomed = false;
                try
                {
                    using var authTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                    // One timer covers the connect and every receive until welcome, so a server
                    // that never authenticates is dropped.
                    authTimeout.CancelAfter(RemoteConnectionTiming.SignalingHandshake);
                    await ws.ConnectAsync(url, authTimeout.Token);
                    // The socket is published only if this loop still owns the current generation.
                    await Serial(() => { if (owner == generation) socket = ws; return Task.CompletedTask; });
                    while (!cancel.IsCancellationRequested)
                    {
                        WebSocketReceiveResult result;
                        using var message = new MemoryStream();
                        do
                        {
                            // After welcome, receives are limited only by the lifetime token.
                            result = await ws.ReceiveAsync(new(buffer), welcomed ? cancel : authTimeout.Token);
                            // Non-text frames, including close, and messages larger than 98304
                            // bytes end this connection and lead to a reconnect.
                            if (result.MessageType != WebSocketMessageType.Text || message.Length + result.Count > 98304)
                                throw new IOException("Invalid signaling server protocol.");
                            message.Write(buffer, 0, result.Count);
                        } while (!result.EndOfMessage);
                        using var document = JsonDocument.Parse(message.ToArray());
                        // Cloned because the document is disposed before the queued handler runs.
                        var data = document.RootElement.Clone();
                        await Serial(async () => { if (ReferenceEquals(socket, ws) && owner == generation) await Handle(data); });
                        // The type is read again here, so a welcome that Handle rejected still
                        // leads to an exception rather than a reset.
                        if (Text(data, "type") == "welcome") { welcomed = true; failures = 0; }
                    }
                }
                catch (Exception ex) when (!cancel.IsCancellationRequested) { log("Signaling disconnected: " + ex.GetType().Name); }
                catch (OperationCanceledException) { break; }
                catch when (cancel.IsCancellationRequested) { break; }
                if (cancel.IsCancellationRequested) break;
                try
                {
                    // Clears the connection state but keeps an established RTC session, since its
                    // direct transport no longer needs signaling. Only a session that is still
                    // negotiating is ended.
                    await Serial(async () => { if (owner != generation) return; socket = null; online = false; invites.Clear(); invitation = null; invitationExpires = null; status = "The signaling server is temporarily unavailable. Reconnecting…"; var session = rtc; if (session?.IsEstablished == false) await EndCore("The signaling server connection was interrupted. Reconnect."); });
                    // Backoff is 2^failures seconds plus up to one second of jitter, capped at
                    // 2^5: the first failure waits 2 to 3 seconds, and the fifth and later wait 32
                    // to 33.
                    var delay = (1 << Math.Min(++failures, 5)) + Random.Shared.NextDouble();
                    await Task.Delay(TimeSpan.FromSeconds(delay), cancel);
                }
                catch (OperationCanceledException) { break; }
                catch (ObjectDisposedException) { break; }
            }
            finally { ws.Dispose(); }
        }
    }
    async Task Send(object message)
    {
        // Sending requires the current socket to be open; the error reaches the queued caller.
        var ws = socket; if (ws?.State != WebSocketState.Open) throw new IOException("The signaling server is not connected.");
        // Each send has 5 seconds and is also cancelled when the lifetime ends.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime?.Token ?? CancellationToken.None); timeout.CancelAfter(TimeSpan.FromSeconds(5));
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message);
        try { await ws.SendAsync(new(bytes), WebSocketMessageType.Text, true, timeout.Token); }
        catch
        {
            // Aborting makes the loop's pending receive fail, which starts a reconnect.
            ws.Abort();
            throw new IOException("Could not send the signaling message. Try again later.");
        }
    }
    /// <summary>
    /// A missing property throws from GetProperty, and a JSON null is rejected with
    /// FormatException.
    /// </summary>
    static string Text(JsonElement m, string name) => m.GetProperty(name).GetString() ?? throw new FormatException("Invalid server message fields.");
    async Task Handle(JsonElement m)
    {
        switch (Text(m, "type"))
        {
            case "challenge":
            {
                var version = m.GetProperty("version").GetInt32();
                // The version must be 2 and the audience must equal the lowercased server host
                // before the nonce is signed.
                if (version != 2 || Text(m, "audience") != new Uri(server).Host.ToLowerInvariant()) throw new IOException("The signaling server identity or protocol does not match.");
                await Send(new
                {
                    type = "hello",
                    version = 2,
                    deviceKey = identity!.PublicKey,
                    proof = identity.SignChallenge(Text(m, "audience"), Text(m, "nonce")),
                    name = Environment.MachineName
                });
                break;
            }
            case "welcome":
            {
                var version = m.GetProperty("version").GetInt32();
                // The server must confirm the device id that belongs to the key this computer
                // presented.
                if (version != 2 || Text(m, "deviceId") != identity!.DeviceId) throw new IOException("The device identity does not match.");
                online = true; error = null;
                status = "Connected · Windows uses a direct internet connection";
                log("Signaling authenticated; Windows direct-only policy");
                var valid = m.GetProperty("pairs").EnumerateArray().Select(p => Text(p, "id")).ToHashSet();
                // Removes this server's pairs that the server no longer lists; pairs on other
                // servers are kept.
                SavePairs([.. pairs.Where(p => p.Server != server || valid.Contains(p.Id))]);
                if (sessionPair is not null && !valid.Contains(sessionPair.Id)) await EndCore("Pairing removed.");
                // Resends a claim or connect request that was made before the connection was
                // authenticated.
                if (claim is not null) await Send(new { type = "invite-claim", id = claim.Id });
                if (requested is not null && valid.Contains(requested.Id) && rtc is null) await Send(new { type = "connect", pairId = requested.Id });
                else if (requested is not null && !valid.Contains(requested.Id)) { await EndCore("Pairing was removed. Pair again."); }
                break;
            }
            case "invite-created":
                // Only invitations this instance created and has not cancelled get a link.
                if (invites.TryGetValue(Text(m, "id"), out var created))
                {
                    invitation = created.Link;
                    // expiresAt is read as Unix milliseconds.
                    invitationExpires = DateTimeOffset.FromUnixTimeMilliseconds(m.GetProperty("expiresAt").GetInt64());
                }
                break;
            case "paired":
            {
                var r = m.GetProperty("pair"); string id = Text(r, "id"), role = Text(r, "role");
                // A host matches the id among its own invitations, while a controller uses the
                // invitation it claimed.
                var invite = role == "host" ? invites.GetValueOrDefault(id) : claim;
                var peerKey = Text(r, "peerKey"); var peerId = Text(r, "peerId");
                // Rejects the message unless the id and server match the invitation, a host is
                // still hosting, a controller sees the same host key it claimed, and the peer id
                // hashes from the peer key.
                if (role is not ("host" or "controller") || invite is null || invite.Id != id || invite.Server != server ||
                    role == "host" && !hosting || role == "controller" && invite.HostKey != peerKey || InternetIdentity.Hash(InternetIdentity.Decode(peerKey, 32)) != peerId)
                    throw new IOException("Pairing authentication failed.");
                // Names longer than 160 characters are cut to 160.
                var name = Text(r, "name"); if (name.Length > 160) name = name[..160];
                // Replaces any record with the same id and server, and stores the invitation's
                // random value as the shared secret.
                SavePairs([.. pairs.Where(p => p.Id != id || p.Server != server), new InternetPair(id, server, role, peerId, peerKey, name, invite.Secret)]);
                invites.Remove(id); claim = null; invitation = null; invitationExpires = null; status = "Device paired and ready to connect";
                break;
            }
            case "pair-revoked":
            {
                var revoked = Text(m, "pairId");
                SavePairs([.. pairs.Where(p => p.Server != server || p.Id != revoked)]);
                if (sessionPair?.Id == revoked || requested?.Id == revoked) await EndCore("Pairing removed.");
                break;
            }
            case "session":
                await StartSession(m);
                break;
            case "signal":
            {
                // Signals for any other session are ignored.
                if (sessionId != Text(m, "sessionId")) break;
                var pair = sessionPair; if (pair is null || rtc is null) break;
                string kind = Text(m, "kind"), payload = Text(m, "payload");
                // The MAC text lists sender then recipient (peer id, then own id), which is the
                // reverse of the order used when sending.
                if (kind is not ("offer" or "answer" or "candidate") || Text(m, "from") != pair.PeerId ||
                    !InternetIdentity.Verify(Text(m, "mac"), InternetIdentity.SignalText(sessionId!, pair.Id, pair.PeerId, identity!.DeviceId, kind, payload), pair.Secret))
                { await EndCore("The other device's authentication failed."); break; }
                // If the payload fails to decode or parse, the session is ended and the exception
                // is rethrown, so Serial records it in error.
                try { using var document = JsonDocument.Parse(InternetIdentity.Decode(payload)); rtc.Receive(kind, document.RootElement); }
                catch { await EndCore("Could not accept the other device's negotiation data."); throw; }
                break;
            }
            case "session-ended":
                // A signaling-offline end is ignored once the direct transport is established.
                if (sessionId == Text(m, "sessionId") && (Text(m, "reason") != "signaling-offline" || rtc?.IsEstablished == false)) await EndCore("The remote connection has ended.");
                break;
            case "error":
            {
                string code = Text(m, "code");
                // Codes of 64 characters or more are logged as "invalid".
                log("Signaling request rejected: " + (code.Length < 64 ? code : "invalid"));
                error = code switch
                {
                    "peer-offline" => "The other device is offline. Enable its internet connection.",
                    "peer-busy" => "The other device is already being controlled.",
                    "invalid-invite" => "The invitation has expired or was used. Create a new invitation.",
                    "not-authorized" => "Pairing was removed. Pair again.",
                    "device-busy" => "Another instance of this computer is connected to the server. Close it and try again.",
                    "rate-limited" => "Too many requests. Try again later.",
                    _ => "The signaling server could not complete the request. Try again later."
                };
                // An error discards any claim in progress and fails a pending connect with the
                // mapped message.
                claim = null; if (pendingConnection is not null) await EndCore(error);
                break;
            }
        }
    }
    async Task StartSession(JsonElement m)
    {
        // The session id must be a GUID in "D" format.
        var id = Text(m, "sessionId"); if (!Guid.TryParseExact(id, "D", out _)) throw new FormatException("Invalid session.");
        // While busy, a different session is declined; the same id arriving again is ignored.
        if (rtc is not null) { if (sessionId != id) await Send(new { type = "disconnect", sessionId = id }); return; }
        var pair = pairs.FirstOrDefault(p => p.Server == server && p.Id == Text(m, "pairId"));
        // The controller always makes the offer, so offerer must name this device for a controller
        // and the peer for a host.
        bool offerer = pair?.Role == "controller";
        // A controller accepts only a session it requested; a host accepts only while hosting with
        // an OnIncoming handler.
        if (pair is null || Text(m, "peerId") != pair.PeerId || Text(m, "offerer") != (offerer ? identity!.DeviceId : pair.PeerId) ||
            (offerer ? requested?.Id != pair.Id : !hosting || OnIncoming is null))
        { await Send(new { type = "disconnect", sessionId = id }); return; }
        sessionId = id; sessionPair = pair;
        try
        {
            prepareNative();
            // Probes the server-supplied STUN servers, limited by the server host, and continues
            // with none if none respond.
            var servers = await InternetStun.Select(
                InternetIdentity.StunServers(m.GetProperty("iceServers"), new Uri(server).Host), lifetime!.Token);
            log(servers.Length == 0
                ? "No STUN response; attempting host/prflx connectivity"
                : "Selected responding STUN endpoint");
            var session = new InternetRtcSession(offerer, servers, log);
            rtc = session; route = "Establishing a direct internet connection…";
            // Each outgoing signal is queued, dropped if the session has been replaced or
            // signaling is offline, and otherwise sent with a MAC.
            session.OnSignal = (kind, data) => Post(async () =>
            {
                if (!ReferenceEquals(rtc, session) || !online) return;
                var payload = InternetIdentity.Encode(JsonSerializer.SerializeToUtf8Bytes(data));
                var mac = InternetIdentity.Mac(InternetIdentity.SignalText(id, pair.Id, identity!.DeviceId, pair.PeerId, kind, payload), pair.Secret);
                await Send(new { type = "signal", sessionId = id, kind, payload, mac });
            });
            session.OnRoute = text => Post(() => { if (ReferenceEquals(rtc, session)) { route = text; } return Task.CompletedTask; });
            session.OnClosed = reason => Post(async () => { if (ReferenceEquals(rtc, session)) { error = reason; await EndCore(reason); } });
            // Starts waiting for readiness before Begin starts negotiation.
            _ = CompleteSession(session, offerer);
            session.Begin();
        }
        catch (Exception ex) { await EndCore(ex.Message); error = ex.Message; }
    }
    async Task CompleteSession(InternetRtcSession owner, bool offerer)
    {
        try
        {
            // Throws TimeoutException if the transport is not ready within the handshake limit.
            var stream = await owner.Ready.WaitAsync(RemoteConnectionTiming.TransportHandshake);
            await Serial(async () =>
            {
                // A session that has already been replaced gets its stream disposed instead of
                // being used.
                if (!ReferenceEquals(rtc, owner)) { stream.Dispose(); return; }
                var peer = new DeskPeer(stream);
                owner.OnAuxiliary = extra =>
                {
                    // Auxiliary streams go to the peer's observer while one is set and the peer is
                    // open; otherwise they are disposed.
                    if (peer.IsClosed || peer.OnAuxiliary is not { } observer) extra.Dispose();
                    else observer(extra);
                };
                if (offerer)
                {
                    var waiting = pendingConnection; pendingConnection = null; requested = null;
                    // If Connect already failed or timed out, the peer is disposed because nobody
                    // will receive it.
                    if (waiting?.TrySetResult(peer) != true) peer.Dispose();
                }
                else
                {
                    bool accepted = hosting && OnIncoming is not null;
                    // Hosting and OnIncoming are checked again because they may have changed since
                    // StartSession.
                    if (accepted) accepted = await OnIncoming!(peer);
                    if (!accepted) { peer.Dispose(); await EndCore("This computer cannot accept remote control right now."); }
                }
            });
        }
        catch (Exception ex)
        {
            Post(async () =>
            {
                if (!ReferenceEquals(rtc, owner)) return;
                // A timeout means the direct connection could not be made; any other failure gets
                // a generic ending message.
                error = ex is TimeoutException
                    ? "This network could not establish a direct connection. Check STUN, UDP, and firewall settings, or use another network. This version does not use relays."
                    : "The internet connection has ended.";
                await EndCore(error);
            });
        }
    }
    /// <summary>Stops signaling, RTC, and the serialized actor.</summary>
    public async ValueTask DisposeAsync()
    {
        // Disable is queued before the writer is completed, so it runs. The actor then drains the
        // queue, and the cancelled socket loop is awaited last.
        try { await Disable(); }
        finally { work.Writer.TryComplete(); await actor; if (socketLoop is not null) await socketLoop; }
    }
}
