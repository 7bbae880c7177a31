/*
 * Keeps one account-bound signaling WebSocket open and uses it to set up, track and tear down
 * direct peer sessions, both outgoing (this device offers) and incoming (this device answers while
 * hosting). Every change to the mutable state runs one action at a time on a single-reader
 * channel: Serial queues an action and awaits it, and Post queues it without waiting. SocketLoop
 * reads and reconnects off that actor, then hands each parsed message to Handle through Serial. A
 * generation counter and ReferenceEquals checks drop messages and callbacks that belong to an
 * older socket or session. After each action, a new Snapshot is published and Changed is raised.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace DrariLia.Core;

/// <summary>
/// Holds at most one active session (rtc and session) and, while hosting, at most one extra
/// incoming candidate; the mutable fields are assigned only inside actions run through Serial or
/// Post.
/// </summary>
public sealed class AccountInternetService : IAsyncDisposable
{
    private readonly IAccountSignaling account;
    private readonly Action prepareNative;
    private readonly Action<string> log;
    private readonly Uri server;
    private readonly Func<Uri, CancellationToken, Task<WebSocket>> openSocket;
    private readonly Func<bool, string[], Action<string>, IInternetRtcSession> makeRtc;
    private readonly Func<string[], CancellationToken, Task<string[]>> selectStun;
    /// <summary>
    /// The channel is unbounded, so TryWrite fails only after the writer is completed in
    /// DisposeAsync.
    /// </summary>
    private readonly Channel<Func<Task>> work = Channel.CreateUnbounded<Func<Task>>(new UnboundedChannelOptions { SingleReader = true });
    /// <summary>
    /// Runs queued actions strictly in order, awaiting each one; an action that awaited Serial
    /// itself would wait forever, so nested steps call the Core methods directly.
    /// </summary>
    private readonly Task actor;
    private WebSocket? socket;
    private CancellationTokenSource? lifetime;
    private Task? socketLoop;
    /// <summary>
    /// Incremented on every enable and disable; socket loops capture it as owner, and any queued
    /// work whose owner no longer matches is ignored.
    /// </summary>
    private long generation;
    private string scope = "", deviceId = "";
    private string? error;
    private bool online, hosting;
    private AccountRemotePermit? requested;
    private AccountSignalingSession? session;
    private IInternetRtcSession? rtc;
    private string status = "Internet P2P is off", route = "";
    /// <summary>
    /// Session ids this device ended; persisted, resent as disconnects after every welcome, and
    /// removed once the server reports the session ended.
    /// </summary>
    private HashSet<string> ended = [];
    private string? replacingSessionId;
    /// <summary>
    /// Completed with the peer by CompleteSession for an outgoing session, or faulted by EndCore.
    /// </summary>
    private TaskCompletionSource<DeskPeer>? pendingConnection;
    /// <summary>
    /// Incoming sessions set up while an incoming session is already active, keyed by session id.
    /// </summary>
    private readonly Dictionary<string, (IInternetRtcSession Rtc, AccountSignalingSession Session)> candidates = new();
    private AccountInternetSnapshot snapshot = new(false, false, "Internet P2P is off", "", null);
    /// <summary>
    /// The record is replaced whole at the end of each action, so a volatile read gives any thread
    /// a consistent view without a lock.
    /// </summary>
    public AccountInternetSnapshot Snapshot => Volatile.Read(ref snapshot);
    public event Action? Changed;
    /// <summary>
    /// Awaited on the actor for each incoming peer; returning false rejects and ends that session.
    /// </summary>
    public Func<DeskPeer, Task<bool>>? OnIncoming { get; set; }
    public AccountInternetService(IAccountSignaling account, Action prepareNative, Action<string> log)
        : this(account, prepareNative, log, "https://coordination.example", OpenSocket, (offerer, servers, logger) => new InternetRtcSession(offerer, servers, logger), InternetStun.Select) { }
    /// <summary>
    /// Lets the caller substitute the socket, session and STUN factories; the actor starts at once,
    /// before any other call.
    /// </summary>
    internal AccountInternetService(IAccountSignaling account, Action prepareNative, Action<string> log, string address,
        Func<Uri, CancellationToken, Task<WebSocket>> openSocket, Func<bool, string[], Action<string>, IInternetRtcSession> makeRtc,
        Func<string[], CancellationToken, Task<string[]>> selectStun)
    { this.account = account; this.prepareNative = prepareNative; this.log = log; server = InternetIdentity.ServerURL(address); this.openSocket = openSocket; this.makeRtc = makeRtc; this.selectStun = selectStun; actor = Task.Run(async () => { await foreach (var action in work.Reader.ReadAllAsync()) await action(); }); }

    static async Task<WebSocket> OpenSocket(Uri url, CancellationToken cancel)
    {
        // The socket is disposed on a failed connect, so a failed attempt does not leak it.
        var ws = new ClientWebSocket { Options = { KeepAliveInterval = TimeSpan.FromSeconds(15) } };
        try { await ws.ConnectAsync(url, cancel); return ws; }
        catch { ws.Dispose(); throw; }
    }
    /// <summary>
    /// True only while the signed-in account still matches the scope and device captured at enable
    /// time; steps that resume after an await check it again.
    /// </summary>
    bool CurrentAccount => account.SignedIn && account.SignalingScope == scope && account.DeviceId == deviceId;
    /// <summary>
    /// Returns a task that completes when the action has run on the actor; the exception's message
    /// is copied to error and the exception is rethrown to the caller, and the snapshot is
    /// published even on failure.
    /// </summary>
    Task Serial(Func<Task> action)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!work.Writer.TryWrite(async () =>
        {
            try { await action(); done.TrySetResult(); }
            catch (Exception ex) { error = ex.Message; done.TrySetException(ex); }
            finally
            {
                Volatile.Write(ref snapshot, new(online, hosting, status, route, error));
                try { Changed?.Invoke(); } catch (Exception ex) { log("Internet observer: " + ex.GetType().Name); }
            }
        })) done.TrySetException(new ObjectDisposedException(nameof(AccountInternetService)));
        return done.Task;
    }
    /// <summary>
    /// Fire-and-forget form for callbacks that run outside the actor; failures are only logged, by
    /// exception type.
    /// </summary>
    void Post(Func<Task> action)
    {
        _ = Run();
        async Task Run()
        {
            try { await Serial(action); }
            catch (Exception ex) { log("Internet operation: " + ex.GetType().Name); }
        }
    }
    /// <summary>
    /// hosting is set only after EnableCore succeeds; enabling again with the same account keeps
    /// the connection and just updates hosting.
    /// </summary>
    public Task Enable(bool allowHosting) => Serial(async () => { await EnableCore(); hosting = allowHosting; });
    async Task EnableCore()
    {
        if (!account.SignedIn) throw new IOException("Sign in to DrariLia first.");
        // Already running for this same account, so the socket is left alone.
        if (lifetime is not null && CurrentAccount) return;
        // The account changed or the service was off, so any old state is torn down before
        // rebinding.
        await DisableCore();
        scope = account.SignalingScope; deviceId = account.DeviceId;
        // Only ids in GUID "D" format are kept; malformed stored entries are dropped.
        ended = account.LoadSignalingEnds().Where(id => Guid.TryParseExact(id, "D", out _)).ToHashSet();
        var run = new CancellationTokenSource();
        var owner = ++generation;
        lifetime = run; status = "Connecting to the coordination service…"; error = null;
        // The loop runs off the actor and touches state only through Serial, with owner tying it
        // to this generation.
        socketLoop = Task.Run(() => SocketLoop(owner, run.Token));
    }
    public Task Disable() => Serial(DisableCore);
    async Task DisableCore()
    {
        // Candidates are ended first, so their disconnects go out while the socket is still open.
        foreach (var id in candidates.Keys.ToArray()) await EndCandidate(id);
        try { await EndCore(null); }
        finally
        {
            // Runs even if EndCore throws; bumping generation orphans the old loop, and Abort ends
            // its pending receive at once.
            generation++; lifetime?.Cancel(); lifetime = null; socket?.Abort(); socket = null;
            online = hosting = false; status = "Internet P2P is off";
        }
    }
    public Task StopHosting() => Serial(async () =>
    {
        // Only an incoming session (Offerer false) is ended; an outgoing connection from this
        // device stays up.
        hosting = false;
        foreach (var id in candidates.Keys.ToArray()) await EndCandidate(id);
        if (session is { Offerer: false }) await EndCore(null);
    });
    /// <summary>
    /// Same teardown as StopHosting but leaves hosting on, so later incoming sessions are still
    /// accepted.
    /// </summary>
    public Task EndHostingConnection() => Serial(async () =>
    {
        foreach (var id in candidates.Keys.ToArray()) await EndCandidate(id);
        if (session is { Offerer: false }) await EndCore(null);
    });
    public Task EndConnection() => Serial(() => EndCore(null));
    /// <summary>
    /// Setup runs on the actor, then the wait for pending happens outside it, bounded by
    /// ConnectionSetup and cancel.
    /// </summary>
    public async Task<DeskPeer> Connect(AccountRemotePermit permit, CancellationToken cancel, string? replacing = null)
    {
        var pending = new TaskCompletionSource<DeskPeer>(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            await Serial(async () =>
            {
                cancel.ThrowIfCancellationRequested();
                // The permit must name this device as controller.
                if (!account.SignedIn || permit.ControllerDeviceId != account.DeviceId)
                    throw new IOException("This connection belongs to another account device.");
                // Only one outgoing attempt or active session at a time.
                if (rtc is not null || pendingConnection is not null) throw new IOException("End the current internet connection first.");
                prepareNative();
                await EnableCore(); requested = permit; pendingConnection = pending; error = null; status = "Connecting over the internet…"; replacingSessionId = replacing;
                // When still offline, the welcome handler sends the request later from requested.
                if (online) await RequestConnection(permit);
            });
            return await pending.Task.WaitAsync(RemoteConnectionTiming.ConnectionSetup, cancel);
        }
        catch
        {
            // Ends the attempt only if it is still this call's pending, so a newer attempt started
            // meanwhile is not torn down.
            try { await Serial(async () => { if (ReferenceEquals(pendingConnection, pending)) await EndCore("Connection cancelled or timed out."); }); }
            catch (ObjectDisposedException) { }
            finally { if (pending.Task.IsCompletedSuccessfully) pending.Task.Result.Dispose(); }
            throw;
        }
    }
    /// <summary>
    /// Clears the active session and the outgoing attempt, closes the peer session with reason,
    /// faults any pending connect, then records the id and sends a disconnect; a failed send is
    /// ignored because the id stays in ended and is resent after the next welcome.
    /// </summary>
    async Task EndCore(string? reason)
    {
        var id = session?.Scope.SessionId ?? requested?.SessionId;
        session = null; requested = null; route = ""; replacingSessionId = null; error = reason;
        // Example: online gives "Online", a disabled service (lifetime null) gives "off", and an
        // enabled but offline service gives "Reconnecting".
        status = online ? "Online · Internet P2P" : lifetime is null ? "Internet P2P is off" : "Coordination service unavailable · Reconnecting";
        // rtc is cleared before Close, so an OnClosed callback raised by Close no longer matches
        // it and does not end anything twice.
        var active = rtc; rtc = null; active?.Close(reason);
        pendingConnection?.TrySetException(new IOException(reason ?? "Connection cancelled.")); pendingConnection = null;
        if (id is not null)
        {
            ended.Add(id); SaveEnds();
            if (online) { try { await Send(new { type = "disconnect", sessionId = id }); } catch (IOException) { } }
        }
    }
    /// <summary>
    /// Uses the replacingSessionId field as set by Connect, not a value carried in the permit.
    /// </summary>
    Task RequestConnection(AccountRemotePermit permit) => Send(new { type = "connect", targetDeviceId = permit.HostDeviceId, replacingSessionId });
    /// <summary>
    /// True when owner is the active session for id or the registered candidate for id; callbacks
    /// from replaced sessions fail this check.
    /// </summary>
    bool Owns(IInternetRtcSession owner, string id) => ReferenceEquals(rtc, owner) && session?.Scope.SessionId == id
        || candidates.TryGetValue(id, out var candidate) && ReferenceEquals(candidate.Rtc, owner);
    async Task EndCandidate(string id)
    {
        // Unknown ids return at once, so ending the same candidate twice does nothing.
        if (!candidates.Remove(id, out var candidate)) return;
        candidate.Rtc.Close(null);
        ended.Add(id); SaveEnds();
        if (online)
        {
            try { await Send(new { type = "disconnect", sessionId = id }); }
            catch (IOException) { }
        }
    }
    /// <summary>
    /// Ends the current active session first (recording its id as ended), then moves the candidate
    /// into the active slot; an id that is no longer a candidate changes nothing.
    /// </summary>
    async Task PromoteCandidate(string id)
    {
        if (!candidates.Remove(id, out var next)) return;
        await EndCore(null);
        rtc = next.Rtc;
        session = next.Session;
        error = null;
        status = "Connected · Internet P2P";
    }
    /// <summary>
    /// Skipped after an account switch, so one account's ended ids are never saved under another.
    /// </summary>
    void SaveEnds() { if (account.SignalingScope == scope && account.DeviceId == deviceId) account.SaveSignalingEnds(ended.ToArray()); }

    /// <summary>
    /// Reconnects until cancelled. Before welcome, connect and receives are bounded by the
    /// handshake timeout, and after it only by cancel. failures counts attempts since the last
    /// welcome, so the delays are 2, 4, 8, 16 and then 32 seconds.
    /// </summary>
    async Task SocketLoop(long owner, CancellationToken cancel)
    {
        int failures = 0;
        while (!cancel.IsCancellationRequested)
        {
            try
            {
                using var authTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                authTimeout.CancelAfter(RemoteConnectionTiming.SignalingHandshake);
                using var ws = await openSocket(server, authTimeout.Token);
                await Serial(() =>
                {
                    // A socket from a stale generation is not installed, so its messages are
                    // dropped by the check inside the read loop.
                    if (owner == generation && CurrentAccount) socket = ws;
                    return Task.CompletedTask;
                });
                bool welcomed = false;
                var buffer = new byte[8192];
                while (!cancel.IsCancellationRequested)
                {
                    using var message = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await ws.ReceiveAsync(buffer, welcomed ? cancel : authTimeout.Token);
                        // Messages over 96 KiB or of any non-text kind, including a close frame,
                        // end this connection and lead to a reconnect.
                        if (result.MessageType != WebSocketMessageType.Text || message.Length + result.Count > 96 * 1024) throw new IOException("Invalid coordination response.");
                        message.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);
                    using var document = JsonDocument.Parse(message.ToArray());
                    // Cloned so the element outlives the disposed document while it is handled on
                    // the actor.
                    var data = document.RootElement.Clone();
                    await Serial(async () =>
                    {
                        // Drops messages from a replaced socket or an older generation.
                        if (!ReferenceEquals(socket, ws) || owner != generation) return;
                        if (!CurrentAccount) { await DisableCore(); return; }
                        await Handle(data);
                    });
                    // Reached only when Handle did not throw, because Serial rethrows; a rejected
                    // welcome breaks the connection and counts toward the backoff.
                    if (Text(data, "type") == "welcome") { welcomed = true; failures = 0; }
                }
            }
            catch (Exception ex) when (!cancel.IsCancellationRequested) { log("Signaling disconnected: " + ex.GetType().Name); }
            catch when (cancel.IsCancellationRequested) { break; }
            if (cancel.IsCancellationRequested) break;
            try
            {
                await Serial(async () =>
                {
                    if (owner != generation) return;
                    socket = null; online = false; status = "Coordination service unavailable · Reconnecting";
                    // A session not yet established cannot finish without signaling, so it is
                    // ended; an established one keeps running and is resumed after the next
                    // welcome.
                    if (rtc is { IsEstablished: false }) await EndCore("Coordination interrupted. Please reconnect.");
                });
                await Task.Delay(TimeSpan.FromSeconds(1 << Math.Min(++failures, 5)), cancel);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
        }
    }
    /// <summary>
    /// Any send failure, including the 5 second timeout, aborts the socket so the read loop fails
    /// and reconnects, and the caller gets an IOException.
    /// </summary>
    async Task Send(object message)
    {
        var ws = socket;
        if (ws is null || ws.State != WebSocketState.Open) throw new IOException("The coordination service is not connected.");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime?.Token ?? CancellationToken.None);
        timeout.CancelAfter(TimeSpan.FromSeconds(5));
        try { await ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, timeout.Token); }
        catch { ws.Abort(); throw new IOException("Could not contact the coordination service."); }
    }
    /// <summary>
    /// A missing property throws from GetProperty, and a null string throws IOException.
    /// </summary>
    static string Text(JsonElement m, string name) => m.GetProperty(name).GetString() ?? throw new IOException("Invalid coordination field.");
    async Task Handle(JsonElement m)
    {
        switch (Text(m, "type"))
        {
            case "challenge":
            {
                // Only protocol version 3 is accepted, with an audience equal to the lowercased
                // server host.
                if (m.GetProperty("version").GetInt32() != 3 || Text(m, "audience") != server.Host.ToLowerInvariant())
                    throw new IOException("Update DrariLia and its coordination service to the account protocol.");
                var hello = await account.SignalingHello(Text(m, "audience"), Text(m, "nonce"));
                // The account may have changed while the hello was being built.
                if (!CurrentAccount) { await DisableCore(); break; }
                await Send(new { type = "hello", version = 3, publicKey = hello.PublicKey, signature = hello.Signature, ticket = hello.Ticket });
                break;
            }
            case "welcome":
                if (m.GetProperty("version").GetInt32() != 3 || Text(m, "deviceId") != deviceId) throw new IOException("The coordination service returned another device identity.");
                online = true; error = null; status = "Online · Internet P2P";
                // Resends every id ended while offline so the server learns of those disconnects.
                foreach (var id in ended) await Send(new { type = "disconnect", sessionId = id });
                // An established session is resumed; otherwise an outgoing attempt that is still
                // waiting is requested again.
                if (session is not null && rtc?.IsEstablished == true) await Send(new { type = "resume", sessionId = session.Scope.SessionId });
                else if (requested is not null) await RequestConnection(requested);
                break;
            case "session": await StartSession(m); break;
            case "signal":
            {
                var id = Text(m, "sessionId");
                // A candidate with this id takes precedence over the active session; signals for
                // unknown ids are ignored.
                var peerSession = candidates.TryGetValue(id, out var candidate) ? candidate.Session
                    : session?.Scope.SessionId == id ? session : null;
                var owner = candidates.TryGetValue(id, out candidate) ? candidate.Rtc : session?.Scope.SessionId == id ? rtc : null;
                if (peerSession is null || owner is null) break;
                var kind = Text(m, "kind"); var payload = Text(m, "payload");
                // The sender must be the session's peer, and the MAC must verify with the session
                // secret; on failure only that candidate, or else the active session, is ended.
                if (Text(m, "from") != peerSession.Scope.PeerId || !InternetIdentity.Verify(Text(m, "mac"),
                    InternetIdentity.SignalText(peerSession.Scope.SessionId, peerSession.Scope.SessionId, peerSession.Scope.PeerId, deviceId, kind, payload),
                    peerSession.Secret))
                { if (candidates.ContainsKey(id)) await EndCandidate(id); else await EndCore("Peer authentication failed."); break; }
                // The document is disposed right after Receive, so the element is valid only
                // during that call.
                using var data = JsonDocument.Parse(InternetIdentity.Decode(payload));
                owner.Receive(kind, data.RootElement);
                break;
            }
            case "session-ended":
            {
                var id = Text(m, "sessionId");
                // The server confirmed the end, so the id no longer needs resending.
                if (ended.Remove(id)) SaveEnds();
                if (candidates.ContainsKey(id)) { await EndCandidate(id); break; }
                var reason = Text(m, "reason");
                if (session?.Scope.SessionId == id || requested?.SessionId == id)
                {
                    // A signaling-offline end is ignored while the peer session is established;
                    // normal reasons end quietly with no error text.
                    if (reason != "signaling-offline" || rtc is not { IsEstablished: true })
                        await EndCore(reason is "disconnected" or "already-ended" or "closed" ? null : "This remote connection has ended.");
                }
                break;
            }
            case "error":
            {
                var code = Text(m, "code");
                // Errors naming a session apply only to a candidate, the active session or the
                // outgoing attempt, and others are ignored.
                if (m.TryGetProperty("sessionId", out var sid))
                {
                    var failed = sid.GetString();
                    if (failed is not null && candidates.ContainsKey(failed)) { await EndCandidate(failed); break; }
                    if (failed is null || failed != session?.Scope.SessionId && failed != requested?.SessionId) break;
                }
                else if (online && pendingConnection is null && (!m.TryGetProperty("scope", out var unscoped) || unscoped.GetString() != "connection")) break;
                // A busy peer with a valid replacing id faults the waiting connect with
                // RemoteConnectionBusyException carrying that id, then ends without error text.
                if (code == "peer-busy" && pendingConnection is not null
                    && m.TryGetProperty("replacingSessionId", out var replacing)
                    && Guid.TryParseExact(replacing.GetString(), "D", out _))
                { pendingConnection.TrySetException(new RemoteConnectionBusyException(replacing.GetString()!)); pendingConnection = null; await EndCore(null); break; }
                error = code switch
                {
                    "peer-offline" => "This computer is offline. Enable remote control on it and try again.",
                    "peer-busy" => "This computer already has a remote connection.",
                    "not-authorized" or "authorization_revoked" or "session-revoked" => "This connection is no longer authorized. Reconnect from your account device list.",
                    "rate-limited" => "Too many attempts. Please try again later.",
                    _ => "The coordination service could not complete this request."
                };
                // Tears down only while connecting or when authorization was revoked; otherwise
                // the error text just appears in the snapshot.
                if (pendingConnection is not null || code is "not-authorized" or "authorization_revoked" or "session-revoked")
                {
                    if (m.TryGetProperty("scope", out var errorScope) && errorScope.GetString() == "connection")
                        foreach (var id in candidates.Keys.ToArray()) await EndCandidate(id);
                    await EndCore(error);
                }
                break;
            }
        }
    }
    async Task StartSession(JsonElement m)
    {
        var id = Text(m, "sessionId");
        // Duplicate session announcements are ignored.
        if (session?.Scope.SessionId == id || candidates.ContainsKey(id)) return;
        var nextSession = AccountSignalingSession.Parse(m, deviceId, requested);
        var candidate = rtc is not null;
        // With a session already active, the new one can become a candidate only if both it and
        // the active one are incoming and no candidate exists yet. Example: hosting one viewer, a
        // second viewer becomes the candidate, and while this device has an outgoing connection
        // every new session is refused.
        if (candidate && (nextSession.Offerer || session?.Offerer != false || candidates.Count > 0))
        { await Send(new { type = "disconnect", sessionId = id }); return; }
        // Incoming sessions need hosting on and an OnIncoming handler.
        if (!nextSession.Offerer && (!hosting || OnIncoming is null)) { await Send(new { type = "disconnect", sessionId = id }); return; }
        // Assigned before the awaits below, so a repeated announcement for this id returns early.
        if (!candidate) { session = nextSession; error = null; }
        try
        {
            prepareNative();
            var advertised = InternetIdentity.StunServers(m.GetProperty("iceServers"), server.Host);
            var servers = await selectStun(advertised, lifetime!.Token);
            // The account may have changed during STUN selection.
            if (!CurrentAccount) { await DisableCore(); return; }
            var next = makeRtc(nextSession.Offerer, servers, log);
            if (candidate) candidates[id] = (next, nextSession);
            else { rtc = next; route = "Establishing a direct connection…"; }
            // Signals are sent only while this session still owns the id and the service is
            // online, and are dropped otherwise; the MAC names this device before the peer, the
            // reverse of the order checked on receipt.
            next.OnSignal = (kind, data) => Post(() => Owns(next, id) && online
                ? Send(new { type = "signal", sessionId = id, kind, payload = InternetIdentity.Encode(JsonSerializer.SerializeToUtf8Bytes(data)), mac = InternetIdentity.Mac(InternetIdentity.SignalText(id, id, deviceId, nextSession.Scope.PeerId, kind, InternetIdentity.Encode(JsonSerializer.SerializeToUtf8Bytes(data))), nextSession.Secret) })
                : Task.CompletedTask);
            // Only the active session updates the route text.
            next.OnRoute = text => Post(() =>
            {
                if (ReferenceEquals(rtc, next)) route = text;
                return Task.CompletedTask;
            });
            next.OnClosed = reason => Post(async () =>
            {
                if (candidates.TryGetValue(id, out var entry) && ReferenceEquals(entry.Rtc, next)) await EndCandidate(id);
                else if (ReferenceEquals(rtc, next)) await EndCore(reason);
            });
            // A candidate not promoted within PeerSetup is ended; promotion removes it from
            // candidates, so this check then does nothing.
            if (candidate)
                _ = Task.Run(async () =>
                {
                    await Task.Delay(RemoteConnectionTiming.PeerSetup);
                    Post(async () =>
                    {
                        if (candidates.TryGetValue(id, out var entry) && ReferenceEquals(entry.Rtc, next)) await EndCandidate(id);
                    });
                });
            // Waits for readiness concurrently while Begin starts negotiation.
            _ = CompleteSession(next, nextSession);
            next.Begin();
        }
        catch (Exception ex)
        {
            // A failed candidate ends silently, while a failed active session ends with the error
            // message.
            if (candidate) await EndCandidate(id);
            else { error = ex.Message; await EndCore(ex.Message); }
        }
    }
    /// <summary>
    /// Waits off the actor for the transport, up to TransportHandshake, then on the actor wraps it
    /// in a DeskPeer. A candidate is promoted only when the peer invokes DidAuthorize; for the
    /// active session, PromoteCandidate finds no candidate and does nothing.
    /// </summary>
    async Task CompleteSession(IInternetRtcSession owner, AccountSignalingSession binding)
    {
        try
        {
            var stream = await owner.Ready.WaitAsync(RemoteConnectionTiming.TransportHandshake);
            void Promote() => Post(() => PromoteCandidate(binding.Scope.SessionId));
            await Serial(async () =>
            {
                // The session was replaced or the account changed, so the stream is discarded.
                if (!Owns(owner, binding.Scope.SessionId) || !CurrentAccount) { stream.Dispose(); return; }
                if (ReferenceEquals(rtc, owner)) { error = null; status = online ? "Connected · Internet P2P" : "Coordination service unavailable · Reconnecting"; }
                var peer = new DeskPeer(stream) { AccountScope = binding.Scope, DidAuthorize = Promote };
                owner.OnAuxiliary = extra =>
                {
                    // Extra streams are forwarded only while the peer is open and has a handler,
                    // and are disposed otherwise.
                    if (!peer.IsClosed && peer.OnAuxiliary is { } extraHandler) extraHandler(extra);
                    else extra.Dispose();
                };
                if (binding.Offerer)
                {
                    // Hands the peer to Connect; if that call already gave up, the peer is
                    // disposed.
                    var pending = pendingConnection; pendingConnection = null; requested = null;
                    if (pending is null || !pending.TrySetResult(peer)) peer.Dispose();
                }
                else if (!hosting || OnIncoming is null || !await OnIncoming(peer))
                {
                    peer.Dispose();
                    if (candidates.ContainsKey(binding.Scope.SessionId)) await EndCandidate(binding.Scope.SessionId);
                    else await EndCore("This computer is not accepting remote connections.");
                }
            });
        }
        catch (Exception ex)
        {
            // Handled on the actor; a TimeoutException from the readiness wait gets a network hint
            // as its message.
            Post(async () =>
            {
                if (candidates.TryGetValue(binding.Scope.SessionId, out var candidate) && ReferenceEquals(candidate.Rtc, owner)) await EndCandidate(binding.Scope.SessionId);
                else if (ReferenceEquals(rtc, owner)) { error = ex is TimeoutException ? "A direct connection could not be established. Check UDP/firewall access or try another network." : ex.Message; await EndCore(error); }
            });
        }
    }
    public async ValueTask DisposeAsync()
    {
        // Completing the writer lets the actor finish the work already queued; after that, Serial
        // calls fault with ObjectDisposedException.
        try { await Disable(); } finally { work.Writer.TryComplete(); await actor; if (socketLoop is not null) await socketLoop; }
    }
}
