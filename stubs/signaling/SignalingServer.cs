// Stand-in for the signaling server that InternetService speaks to (protocol 2) and the
// coordination server that AccountInternetService speaks to (protocol 3). A small working
// replacement: a wss server on localhost (certificate localhost.crt beside this file) with its own
// STUN responder. Protocol 2 checks each device's Ed25519 proof, pairs computers through single-use
// invitations, starts sessions between paired computers and relays their signals. Protocol 3
// checks the account hello, starts a session when a controller names a host device it holds an
// AccountService permit for, answers a busy host with the session to replace, and relays signals.
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using DrariLia.Core;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace DrariLia.Stubs;

public sealed class SignalingServer : IAsyncDisposable
{
    sealed class Client(WebSocket socket, string audience)
    {
        public WebSocket Socket { get; } = socket;
        public string Audience { get; } = audience;
        public string Nonce { get; } = InternetIdentity.Encode(RandomNumberGenerator.GetBytes(32));
        public string? DeviceId, Key, Name;
    }
    sealed record Device(string Id, string Key, string Name);
    sealed record Invite(string Id, Device Host, DateTimeOffset Expires);
    sealed record Pair(string Id, Device Host, Device Controller);
    sealed record Session(string Id, string ControllerId, string HostId);

    readonly int protocol;
    readonly AccountService? accounts;
    readonly StunResponder stun = new();
    readonly SemaphoreSlim gate = new(1, 1);
    readonly ConcurrentDictionary<string, Client> online = new();
    readonly Dictionary<string, Invite> invites = [];
    readonly Dictionary<string, Pair> pairs = [];
    readonly Dictionary<string, Session> sessions = [];
    WebApplication? app;

    /// <summary>The https address that the library's clients take.</summary>
    public string Address { get; private set; } = "";
    public string StunUrl => stun.Url;

    SignalingServer(int protocol, AccountService? accounts) { this.protocol = protocol; this.accounts = accounts; }

    /// <summary>Starts a protocol 2 signaling server, or with accounts a protocol 3 coordination server.</summary>
    public static async Task<SignalingServer> Start(AccountService? accounts = null, int port = 0)
    {
        var server = new SignalingServer(accounts is null ? 2 : 3, accounts);
        if (accounts is not null) accounts.Presence = server.online.ContainsKey;
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        var folder = AppContext.BaseDirectory;
        var certificate = X509Certificate2.CreateFromPemFile(Path.Combine(folder, "localhost.crt"), Path.Combine(folder, "localhost.key"));
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
        var app = server.app = builder.Build();
        app.UseWebSockets();
        app.Map("/ws", async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            await server.Serve(new Client(socket, context.Request.Host.Host.ToLowerInvariant()));
        });
        await app.StartAsync();
        server.Address = $"https://localhost:{new Uri(app.Urls.First()).Port}";
        return server;
    }

    async Task Serve(Client client)
    {
        await Send(client, new { type = "challenge", version = protocol, audience = client.Audience, nonce = client.Nonce });
        var buffer = new byte[100_000];
        try
        {
            while (client.Socket.State == WebSocketState.Open)
            {
                int length = 0; WebSocketReceiveResult result;
                do
                {
                    result = await client.Socket.ReceiveAsync(new ArraySegment<byte>(buffer, length, buffer.Length - length), CancellationToken.None);
                    length += result.Count;
                } while (!result.EndOfMessage && length < buffer.Length);
                if (result.MessageType != WebSocketMessageType.Text) break;
                using var message = JsonDocument.Parse(buffer.AsMemory(0, length));
                await gate.WaitAsync();
                try { await Handle(client, message.RootElement); }
                catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException or FormatException) { await Error(client, "invalid-request"); }
                finally { gate.Release(); }
            }
        }
        catch (WebSocketException) { }
        finally
        {
            await gate.WaitAsync();
            try { await Drop(client); } finally { gate.Release(); }
        }
    }

    static async Task Send(Client? client, object message)
    {
        if (client is null || client.Socket.State != WebSocketState.Open) return;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try { await client.Socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, timeout.Token); }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { client.Socket.Abort(); }
    }

    static Task Error(Client client, string code) => Send(client, new { type = "error", code });

    static string Text(JsonElement m, string name) => m.GetProperty(name).GetString() ?? throw new FormatException();

    Client? Online(string id) => online.GetValueOrDefault(id);

    static bool Verify(string key, string signature, string text)
    {
        try
        {
            var verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(InternetIdentity.Decode(key, 32), 0));
            var bytes = Encoding.UTF8.GetBytes(text);
            verifier.BlockUpdate(bytes, 0, bytes.Length);
            return verifier.VerifySignature(InternetIdentity.Decode(signature, 64));
        }
        catch (FormatException) { return false; }
    }

    async Task Handle(Client client, JsonElement m)
    {
        var type = Text(m, "type");
        if (type == "hello") { await Hello(client, m); return; }
        if (client.DeviceId is null) { await Error(client, "not-authorized"); return; }
        switch (type)
        {
            case "invite-create" when protocol == 2:
            {
                var id = Text(m, "id");
                var expires = DateTimeOffset.UtcNow.AddMinutes(10);
                invites[id] = new(id, new(client.DeviceId, client.Key!, client.Name!), expires);
                await Send(client, new { type = "invite-created", id, expiresAt = expires.ToUnixTimeMilliseconds() });
                break;
            }
            case "invite-cancel" when protocol == 2:
                if (invites.TryGetValue(Text(m, "id"), out var cancelled) && cancelled.Host.Id == client.DeviceId) invites.Remove(cancelled.Id);
                break;
            case "invite-claim" when protocol == 2:
            {
                if (!invites.TryGetValue(Text(m, "id"), out var invite) || invite.Expires < DateTimeOffset.UtcNow || invite.Host.Id == client.DeviceId)
                { await Error(client, "invalid-invite"); break; }
                if (Online(invite.Host.Id) is not { } host) { await Error(client, "peer-offline"); break; }
                invites.Remove(invite.Id);
                var controller = new Device(client.DeviceId, client.Key!, client.Name!);
                pairs[invite.Id] = new(invite.Id, invite.Host, controller);
                await Send(host, new { type = "paired", pair = new { id = invite.Id, role = "host", peerKey = controller.Key, peerId = controller.Id, name = controller.Name } });
                await Send(client, new { type = "paired", pair = new { id = invite.Id, role = "controller", peerKey = invite.Host.Key, peerId = invite.Host.Id, name = invite.Host.Name } });
                break;
            }
            case "revoke" when protocol == 2:
            {
                if (!pairs.TryGetValue(Text(m, "pairId"), out var pair) || client.DeviceId != pair.Host.Id && client.DeviceId != pair.Controller.Id)
                { await Error(client, "not-authorized"); break; }
                pairs.Remove(pair.Id);
                foreach (var id in new[] { pair.Host.Id, pair.Controller.Id }) await Send(Online(id), new { type = "pair-revoked", pairId = pair.Id });
                break;
            }
            case "connect" when protocol == 2: await ConnectPair(client, Text(m, "pairId")); break;
            case "connect" when protocol == 3:
                await ConnectPermit(client, Text(m, "targetDeviceId"), m.TryGetProperty("replacingSessionId", out var replacing) ? replacing.GetString() : null);
                break;
            case "signal":
            {
                if (!sessions.TryGetValue(Text(m, "sessionId"), out var session) || Other(session, client.DeviceId) is not { } to) break;
                await Send(Online(to), new { type = "signal", sessionId = session.Id, kind = Text(m, "kind"), payload = Text(m, "payload"), mac = Text(m, "mac"), from = client.DeviceId });
                break;
            }
            case "disconnect":
            {
                var id = Text(m, "sessionId");
                if (sessions.TryGetValue(id, out var session) && Other(session, client.DeviceId) is { } to)
                {
                    sessions.Remove(id);
                    await Send(Online(to), new { type = "session-ended", sessionId = id, reason = "disconnected" });
                    if (protocol == 3) await Send(client, new { type = "session-ended", sessionId = id, reason = "disconnected" });
                }
                // The coordination protocol confirms every ended id, so the device stops resending it.
                else if (protocol == 3) await Send(client, new { type = "session-ended", sessionId = id, reason = "already-ended" });
                break;
            }
            case "resume" when protocol == 3: break;
            default: await Error(client, "invalid-request"); break;
        }
    }

    static string? Other(Session session, string deviceId) =>
        session.ControllerId == deviceId ? session.HostId : session.HostId == deviceId ? session.ControllerId : null;

    async Task Hello(Client client, JsonElement m)
    {
        string key, proof, text;
        if (m.GetProperty("version").GetInt32() != protocol) { await Error(client, "invalid-request"); return; }
        if (protocol == 2)
        {
            key = Text(m, "deviceKey"); proof = Text(m, "proof");
            text = "DrariLiaAuth/2\n" + client.Audience + "\n" + client.Nonce;
            client.Name = Text(m, "name");
        }
        else
        {
            key = Text(m, "publicKey"); proof = Text(m, "signature");
            var ticket = Text(m, "ticket");
            text = AccountService.HelloText(client.Audience, client.Nonce, ticket);
            if (accounts!.Device(ticket)?.PublicKey != key) { await Error(client, "not-authorized"); return; }
        }
        if (!Verify(key, proof, text)) { await Error(client, "not-authorized"); return; }
        client.Key = key;
        client.DeviceId = InternetIdentity.Hash(InternetIdentity.Decode(key, 32));
        // A device that reconnects replaces its older socket.
        if (online.TryGetValue(client.DeviceId, out var previous) && previous != client) previous.Socket.Abort();
        online[client.DeviceId] = client;
        if (protocol == 2)
            await Send(client, new { type = "welcome", version = 2, deviceId = client.DeviceId,
                pairs = pairs.Values.Where(p => p.Host.Id == client.DeviceId || p.Controller.Id == client.DeviceId).Select(p => new { id = p.Id }).ToArray() });
        else await Send(client, new { type = "welcome", version = 3, deviceId = client.DeviceId });
    }

    object IceServers => new[] { new { urls = new[] { stun.Url } } };

    async Task ConnectPair(Client client, string pairId)
    {
        if (!pairs.TryGetValue(pairId, out var pair) || client.DeviceId != pair.Host.Id && client.DeviceId != pair.Controller.Id)
        { await Error(client, "not-authorized"); return; }
        var otherId = client.DeviceId == pair.Host.Id ? pair.Controller.Id : pair.Host.Id;
        if (Online(otherId) is not { } other) { await Error(client, "peer-offline"); return; }
        if (sessions.Values.Any(s => s.HostId == otherId || s.ControllerId == otherId)) { await Error(client, "peer-busy"); return; }
        var session = new Session(Guid.NewGuid().ToString(), pair.Controller.Id, pair.Host.Id);
        sessions[session.Id] = session;
        foreach (var (to, peer) in new[] { (client, otherId), (other, client.DeviceId!) })
            await Send(to, new { type = "session", sessionId = session.Id, pairId, peerId = peer, offerer = pair.Controller.Id, iceServers = IceServers });
    }

    /// <summary>A controller names the host device; its latest permit for that host gives the session.</summary>
    async Task ConnectPermit(Client client, string targetDeviceId, string? replacing)
    {
        if (accounts!.Permit(client.DeviceId!, targetDeviceId) is not { } permit) { await Send(client, new { type = "error", code = "not-authorized" }); return; }
        var sessionId = permit.SessionId;
        if (Online(permit.HostDeviceId) is not { } host) { await Send(client, new { type = "error", code = "peer-offline", sessionId }); return; }
        if (sessions.ContainsKey(sessionId)) return;
        // A host serves one session; a new one must name it as the session it replaces.
        if (sessions.Values.FirstOrDefault(s => s.HostId == host.DeviceId) is { } current && current.Id != replacing)
        { await Send(client, new { type = "error", code = "peer-busy", scope = "connection", sessionId, replacingSessionId = current.Id }); return; }
        sessions[sessionId] = new(sessionId, client.DeviceId!, host.DeviceId!);
        foreach (var (to, peer) in new[] { (client, host), (host, client) })
            await Send(to, new { type = "session", sessionId, remoteSessionId = sessionId, connectionNonce = permit.ConnectionNonce, peerId = peer.DeviceId,
                peerKey = peer.Key, secret = permit.SignalingSecret, offerer = client.DeviceId, iceServers = IceServers });
    }

    /// <summary>A dropped socket ends the sessions of its device.</summary>
    async Task Drop(Client client)
    {
        if (client.DeviceId is null || !online.TryRemove(new(client.DeviceId, client))) return;
        foreach (var session in sessions.Values.Where(s => s.HostId == client.DeviceId || s.ControllerId == client.DeviceId).ToArray())
        {
            sessions.Remove(session.Id);
            await Send(Online(Other(session, client.DeviceId)!), new { type = "session-ended", sessionId = session.Id, reason = "signaling-offline" });
        }
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var client in online.Values) client.Socket.Abort();
        if (app is not null) await app.DisposeAsync();
        stun.Dispose();
    }
}
