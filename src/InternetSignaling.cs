/*
 * Turns a coordination server's session message into a checked signaling session, and declares the
 * types around it. Parse reads six string fields, checks identity, then assigns the offerer or
 * answerer role. The resulting AccountPeerScope later lets hello and permit messages be checked
 * against the same session, peer and nonce. The file also declares the RTC session contract and
 * wire records for remote app actions.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
namespace DrariLia.Core;
public sealed record AccountSignalingHello(string PublicKey, string Signature, string Ticket);
public sealed record AccountRemotePermit(string SessionId, string HostDeviceId, string ControllerDeviceId, string HostPublicKey, string ConnectionNonce, string Ticket, string SignalingSecret, double ExpiresAt);
public sealed class RemoteConnectionBusyException(string sessionId) : IOException("This computer already has a remote connection.")
{ public string SessionId { get; } = sessionId; }
public sealed record AccountPeerScope(string SessionId, string PeerId, string Nonce)
{
    /// <summary>
    /// Only the nonce and controller device are compared here; the session id is not part of a
    /// hello match.
    /// </summary>
    public bool MatchesHello(RemoteAuthWire wire) => wire.ConnectionNonce == Nonce && wire.ControllerDeviceID == PeerId;
    public bool MatchesPermit(string session, string controller, string nonce) => session == SessionId && controller == PeerId && nonce == Nonce;
}
public sealed record AccountSignalingSession(AccountPeerScope Scope, string PeerKey, string Secret, bool Offerer)
{
    public static AccountSignalingSession Parse(JsonElement message, string deviceId, AccountRemotePermit? requested)
    {
        // A missing key throws from GetProperty, and a JSON null becomes the IOException below.
        static string Text(JsonElement m, string key) =>
            m.GetProperty(key).GetString() ?? throw new IOException("Invalid coordination response.");
        var sessionId = Text(message, "sessionId");
        var nonce = Text(message, "connectionNonce");
        var peerId = Text(message, "peerId");
        var peerKey = Text(message, "peerKey");
        var secret = Text(message, "secret");
        var offerer = Text(message, "offerer");
        // The session id must be a hyphenated GUID that is echoed in remoteSessionId, the peer
        // must not be this device, and peerId must equal the hash of the decoded 32-byte peerKey.
        if (!Guid.TryParseExact(sessionId, "D", out _) || Text(message, "remoteSessionId") != sessionId || peerId == deviceId ||
            InternetIdentity.Hash(InternetIdentity.Decode(peerKey, 32)) != peerId) throw new IOException("The remote device identity does not match this connection.");
        // The decoded values are discarded, so these calls matter only for what Decode does with
        // malformed input or a length other than 32.
        _ = InternetIdentity.Decode(nonce, 32); _ = InternetIdentity.Decode(secret, 32);
        var isOfferer = offerer == deviceId;
        // The offerer must hold a permit whose session, host, controller, key, nonce and secret
        // all match; Ticket and ExpiresAt are not compared. The answerer must hold no permit, and
        // the offerer field must name the peer.
        if (isOfferer ? requested is null || requested.SessionId != sessionId ||
            requested.HostDeviceId != peerId || requested.ControllerDeviceId != deviceId || requested.HostPublicKey != peerKey ||
            requested.ConnectionNonce != nonce || requested.SignalingSecret != secret :
            offerer != peerId || requested is not null)
            throw new IOException("The remote session does not match its account authorization.");
        return new(new(sessionId, peerId, nonce), peerKey, secret, isOfferer);
    }
}
public interface IInternetRtcSession : IDisposable
{
    Action<string, object>? OnSignal { get; set; }
    Action<string>? OnRoute { get; set; }
    Action<string>? OnClosed { get; set; }
    /// <summary>
    /// Default members: the getter always returns null and the setter discards the value, so an
    /// implementer that does not override them ignores auxiliary peers.
    /// </summary>
    Action<DeskPeer>? OnAuxiliary { get => null; set { } }
    Task<Stream> Ready { get; }
    bool IsEstablished { get; }
    void Begin(); void Receive(string kind, JsonElement data); void Close(string? reason = null);
}
public sealed record RemoteAppAction(string Operation, bool Enabled)
{
    /// <summary>
    /// Any other operation, including an unknown one, maps to voiceChat; for example stopVoiceChat
    /// gives voiceChat, with RequiresMicrophone false.
    /// </summary>
    public string Id => Operation is "startDictation" or "stopDictation" ? "dictation" : "voiceChat";
    public bool RequiresMicrophone => Operation is "startDictation" or "startVoiceChat";
}
public sealed record AppActionsWire
{
    public required string Op { get; init; }
    public required string Id { get; init; }
    public string? Revision { get; init; }
    public RemoteAppAction[]? Actions { get; init; }
    public string? ActionID { get; init; }
    public string? Status { get; init; }
    public bool? IncludeApprovals { get; init; }
    public const string Capability = "appActionsV1";
}
