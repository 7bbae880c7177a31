/*
 * Sets up a TLS 1.2 pre-shared-key channel over an already connected TCP socket and builds the
 * signed texts used to authorize remote sessions. Connect checks the code and opens the socket,
 * then hands it to Authenticate. Authenticate and AuthenticateSession each derive the key their
 * own way, then share one blocking handshake that runs on the thread pool and returns a DeskPeer
 * holding the socket and the encrypted stream. RemoteAuthorization joins fields with newlines into
 * canonical texts for Ed25519 signing and verification, encodes keys and signatures as base64url
 * without padding, and turns server error codes into user messages. RemoteConnectionTiming holds
 * the shared time limits, and RemoteTakeoverException carries an error code with its message.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math.EC.Rfc7748;
using Org.BouncyCastle.Security;
using System.Globalization;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace DrariLia.Core;

public static class PskTransport
{
    /// <summary>
    /// Both sides use these bytes as the PSK identity; the server's identity manager only returns a
    /// key when the client sends exactly this value.
    /// </summary>
    static readonly byte[] Identity = Encoding.UTF8.GetBytes("MobileDesk/1");
    /// <summary>
    /// Client and server must offer the same single suite and version, or negotiation fails. The
    /// suite adds an ephemeral ECDH exchange to the key, so a recorded handshake cannot be tested
    /// offline against the million possible codes.
    /// </summary>
    sealed class Client(byte[] key) : Org.BouncyCastle.Tls.PskTlsClient(new Org.BouncyCastle.Tls.Crypto.Impl.BC.BcTlsCrypto(new SecureRandom()), Identity, key)
    {
        protected override int[] GetSupportedCipherSuites() => [Org.BouncyCastle.Tls.CipherSuite.TLS_ECDHE_PSK_WITH_AES_128_GCM_SHA256];
        protected override Org.BouncyCastle.Tls.ProtocolVersion[] GetSupportedVersions() => [Org.BouncyCastle.Tls.ProtocolVersion.TLSv12];
    }

    sealed class IdentityManager(byte[] key) : Org.BouncyCastle.Tls.TlsPskIdentityManager
    {
        public byte[]? GetHint() => null;
        /// <summary>
        /// Any other identity gets a null key, so the server has no PSK to complete the handshake
        /// with.
        /// </summary>
        public byte[]? GetPsk(byte[] identity) => identity.AsSpan().SequenceEqual(Identity) ? key : null;
    }

    sealed class Server(byte[] key) : Org.BouncyCastle.Tls.PskTlsServer(new Org.BouncyCastle.Tls.Crypto.Impl.BC.BcTlsCrypto(new SecureRandom()), new IdentityManager(key))
    {
        /// <summary>
        /// PSK suites carry no certificate, so certificate status (OCSP) is not offered.
        /// </summary>
        protected override bool AllowCertificateStatus() => false;
        protected override int[] GetSupportedCipherSuites() => [Org.BouncyCastle.Tls.CipherSuite.TLS_ECDHE_PSK_WITH_AES_128_GCM_SHA256];
        protected override Org.BouncyCastle.Tls.ProtocolVersion[] GetSupportedVersions() => [Org.BouncyCastle.Tls.ProtocolVersion.TLSv12];
    }

    public static Task<DeskPeer> Authenticate(TcpClient socket, string code,
        bool server, CancellationToken cancel = default) =>
        AuthenticateCore(socket, () => DeskProtocol.Psk(code), server, cancel);

    /// <summary>
    /// The token must be a 43-character base64url nonce. The key is SHA-256 of "MobileDesk/1/" plus
    /// the token, which is always 32 bytes. The check runs inside the handshake task, so a bad
    /// token fails the returned Task and the socket is disposed.
    /// </summary>
    public static Task<DeskPeer> AuthenticateSession(TcpClient socket, string token,
        bool server, CancellationToken cancel = default) => AuthenticateCore(socket, () =>
    {
        if (!RemoteAuthorization.ValidNonce(token))
            throw new ArgumentException("Invalid audio session secret.");
        var input = Encoding.UTF8.GetBytes("MobileDesk/1/" + token);
        return SHA256.HashData(input);
    }, server, cancel);

    /// <summary>
    /// The BouncyCastle handshake blocks, so it runs through Task.Run. Cancelling the linked token,
    /// either by the caller or after the 60 s handshake limit, disposes the socket, which makes the
    /// blocked read or write throw and ends the handshake.
    /// </summary>
    static Task<DeskPeer> AuthenticateCore(TcpClient socket, Func<byte[]> deriveKey, bool server,
        CancellationToken cancel) => Task.Run(() =>
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        timeout.CancelAfter(RemoteConnectionTiming.TransportHandshake);
        using var cancellation = timeout.Token.Register(socket.Dispose);
        try
        {
            // Skips the key derivation and the handshake when cancellation has already happened.
            timeout.Token.ThrowIfCancellationRequested();
            var key = deriveKey();
            socket.NoDelay = true;
            // The socket timeouts are a second bound at the same 60 s, in case a read blocks
            // without the cancellation callback firing.
            socket.ReceiveTimeout = socket.SendTimeout = (int)RemoteConnectionTiming.TransportHandshake.TotalMilliseconds;
            Stream stream;
            if (server)
            {
                var protocol = new Org.BouncyCastle.Tls.TlsServerProtocol(socket.GetStream());
                protocol.Accept(new Server(key));
                stream = protocol.Stream;
            }
            else
            {
                var protocol = new Org.BouncyCastle.Tls.TlsClientProtocol(socket.GetStream());
                protocol.Connect(new Client(key));
                stream = protocol.Stream;
            }
            // Removes the dispose callback so a later timeout cannot close the socket of a working
            // session. If the callback is already running, disposing the registration waits for it
            // to finish.
            cancellation.Dispose();
            // If the timeout fired just before the callback was removed, the socket is already
            // gone, so this throws instead of returning a dead peer.
            timeout.Token.ThrowIfCancellationRequested();
            // A receive timeout of 0 means no limit, so an established session may sit idle; sends
            // still fail after 10 s.
            socket.ReceiveTimeout = 0;
            socket.SendTimeout = 10_000;
            return new DeskPeer(socket, stream);
        }
        catch
        {
            // Every failure, including the one caused by cancellation disposing the socket, leaves
            // the socket closed before the exception goes to the caller.
            socket.Dispose();
            throw;
        }
    });

    /// <summary>
    /// One 60 s timeout covers both the TCP connect and the handshake. Authenticate links it with
    /// its own 60 s limit, so the whole call still ends within about 60 s of starting.
    /// </summary>
    public static async Task<DeskPeer> Connect(string host, string code,
        CancellationToken cancel = default, int port = 9876)
    {
        if (!DeskProtocol.ValidCode(code)) throw new ArgumentException("Enter the six-digit connection code.");
        var socket = new TcpClient();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        timeout.CancelAfter(RemoteConnectionTiming.TransportHandshake);
        try
        {
            // Removes brackets from an IPv6 literal, so "[::1]" becomes "::1".
            await socket.ConnectAsync(host.Trim().Trim('[', ']'), port, timeout.Token);
            return await Authenticate(socket, code, false, timeout.Token);
        }
        catch { socket.Dispose(); throw; }
    }
}

/// <summary>
/// Every member is nullable, so a message that carries only some fields still deserializes.
/// JsonPropertyName pins the "ID" spelling of the identifier fields whatever naming policy the
/// serializer uses.
/// </summary>
public sealed record RemoteAuthWire
{
    [JsonPropertyName("hostDeviceID")] public string? HostDeviceID { get; init; }
    public string? HostPublicKey { get; init; }
    [JsonPropertyName("controllerDeviceID")] public string? ControllerDeviceID { get; init; }
    public string? ConnectionNonce { get; init; }
    public string? HostChallengeNonce { get; init; }
    public long? CodeVersion { get; init; }
    public string? Signature { get; init; }
    public string? Ticket { get; init; }
    public string? Code { get; init; }
    [JsonPropertyName("sessionID")] public string? SessionID { get; init; }
    public string? ErrorCode { get; init; }
    public bool? OfflineContinuation { get; init; }
    [JsonPropertyName("replacingSessionID")] public string? ReplacingSessionID { get; init; }
}

public static class RemoteAuthorization
{
    public const string Capability = "accountRemoteV1";
    /// <summary>
    /// Base64url without padding: 32 bytes encode to 44 base64 characters with one "=", leaving 43,
    /// which is the length ValidNonce expects.
    /// </summary>
    public static string Encode(byte[] value) => Convert.ToBase64String(value).TrimEnd('=')
        .Replace('+', '-').Replace('/', '_');
    /// <summary>
    /// Puts the padding back: for 43 characters, (4 - 43 % 4) % 4 = 1, so one "=" is added. A
    /// length where length % 4 is 1 gets three "=" and FromBase64String throws FormatException.
    /// </summary>
    public static byte[] Decode(string value) => Convert.FromBase64String(
        value.Replace('-', '+').Replace('_', '/') + new string('=', (4 - value.Length % 4) % 4));
    public static bool ValidNonce(string? value) => value is { Length: 43 } && value.All(c =>
        char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
    /// <summary>
    /// Lists the message types a side may handle before the session is permitted. The host takes
    /// only the opening account messages, and the controller takes challenge, denial and basic
    /// control messages.
    /// </summary>
    public static bool AllowsBeforePermit(string type, bool host) => host
        ? type is "accountHello" or "accountAuthorize"
        : type is "accountChallenge" or "accountDenied" or "welcome" or "error" or "ping" or "pong";
    /// <summary>
    /// Counts a 4xx status as a real refusal, except 408 and 429, which are timeout and rate limit.
    /// For example, 403 gives true, while 429 and 503 give false.
    /// </summary>
    public static bool ExplicitDenial(int status) => status >= 400 && status < 500 &&
        status != 408 && status != 429;
    /// <summary>
    /// currentVersion is never null, so a null CodeVersion in the authorization never matches. Both
    /// nonces must equal the ones in the challenge, which ties the code to this one challenge.
    /// </summary>
    public static bool MatchesCurrentCode(RemoteAuthWire challenge, RemoteAuthWire authorization,
        string currentCode, long currentVersion) => DeskProtocol.ValidCode(currentCode) &&
        authorization.Code == currentCode && authorization.CodeVersion == currentVersion &&
        authorization.CodeVersion == challenge.CodeVersion &&
        authorization.ConnectionNonce == challenge.ConnectionNonce &&
        authorization.HostChallengeNonce == challenge.HostChallengeNonce;
    /// <summary>
    /// The texts are joined with newlines, so an empty value or one containing a line break would
    /// shift the lines. Rejecting these keeps each text mapped to exactly one set of fields.
    /// </summary>
    static string Field(string value) => value.Contains('\n') || value.Contains('\r') || value.Length == 0
        ? throw new ArgumentException("Invalid authorization field.") : value;
    public static string RequestText(string environment, string origin, string loginSessionID,
        string operation, params string[] fields) => string.Join("\n", new[]
    {
        "DrariLiaRemote/1", Field(environment), Field(origin), Field(loginSessionID), Field(operation)
    }.Concat(fields.Select(Field)));
    /// <summary>
    /// A missing device ID or public key becomes "" and is rejected by Field. The nonces are
    /// checked with ValidNonce instead, and the version is written in invariant culture, so 7
    /// always gives "7".
    /// </summary>
    public static string HostText(string environment, string origin, RemoteAuthWire challenge)
    {
        if (!ValidNonce(challenge.ConnectionNonce) || !ValidNonce(challenge.HostChallengeNonce) ||
            challenge.CodeVersion is not >= 0) throw new ArgumentException("Invalid host challenge.");
        string[] lines =
        [
            "DrariLiaHost/1", Field(environment), Field(origin), Field(challenge.HostDeviceID ?? ""),
            Field(challenge.HostPublicKey ?? ""), challenge.ConnectionNonce!,
            challenge.HostChallengeNonce!,
            challenge.CodeVersion!.Value.ToString(CultureInfo.InvariantCulture)
        ];
        return string.Join("\n", lines);
    }
    /// <summary>
    /// Signs the UTF-8 bytes of the text. The 64-byte Ed25519 signature encodes to 86 characters.
    /// </summary>
    public static string Sign(Ed25519PrivateKeyParameters key, string text)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, key);
        var bytes = Encoding.UTF8.GetBytes(text);
        signer.BlockUpdate(bytes, 0, bytes.Length);
        return Encode(signer.GenerateSignature());
    }
    /// <summary>
    /// The nonce and public key must match what the caller expects before any cryptographic check
    /// runs. An invalid challenge makes HostText throw ArgumentException and bad base64 makes
    /// Decode throw FormatException; both give false instead of an exception.
    /// </summary>
    public static bool VerifyHost(string environment, string origin, RemoteAuthWire challenge,
        string expectedPublicKey, string nonce)
    {
        try
        {
            if (challenge.ConnectionNonce != nonce || challenge.HostPublicKey != expectedPublicKey ||
                challenge.Signature is null) return false;
            var signer = new Ed25519Signer();
            signer.Init(false, new Ed25519PublicKeyParameters(Decode(expectedPublicKey), 0));
            var bytes = Encoding.UTF8.GetBytes(HostText(environment, origin, challenge));
            signer.BlockUpdate(bytes, 0, bytes.Length);
            return signer.VerifySignature(Decode(challenge.Signature));
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException) { return false; }
    }
    /// <summary>
    /// Codes not listed here, including new ones from the service, fall back to the generic
    /// service-unavailable message.
    /// </summary>
    public static string ErrorText(string code) => code switch
    {
        "quota_exhausted" => "Your account’s monthly mobile free time is used up. Subscribe to DrariLia Mobile or wait for the monthly reset.",
        "concurrency_limit" => "Your account already has 20 active connections. End a connection and try again.",
        "host_busy" => "This computer is already serving its maximum number of connections.",
        "session_replaced" => "Another device connected to this computer and ended this connection.",
        "host_offline" => "This computer is offline. Open DrariLia and enable remote control on it.",
        "host_unavailable" or "host_required" => "This device cannot host a remote connection. Open DrariLia on your computer and enable remote control.",
        "device_context_required" or "platform_context_conflict" => "This device’s account registration needs attention. Sign out and sign in again.",
        "report_conflict" or "invalid_elapsed" => "Remote usage could not be confirmed securely. Reconnect and try again.",
        "authorization_revoked" or "device_not_registered" or "invalid_device_proof" => "Remote access was revoked. Sign in again and check that both devices belong to your account.",
        "ticket_consumed" or "ticket_expired" => "The connection authorization expired. Start a new connection.",
        "code_changed" or "invalid_code" => "The host authorization code changed or is incorrect. Enter the current six-digit code.",
        "rate_limited" => "Too many authorization code attempts. Wait before trying again.",
        "reauthentication_required" => "Sign in again before managing another device.",
        _ => "The account service is unavailable. New connections require internet access."
    };
}

public static class RemoteConnectionTiming
{
    public static readonly TimeSpan AccountRequest = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan SignalingHandshake = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan TransportHandshake = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan Authorization = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Both derived limits come to 120 s: 60 s of signaling plus 60 s of transport, or 60 s of
    /// transport plus 60 s of authorization.
    /// </summary>
    public static readonly TimeSpan ConnectionSetup = SignalingHandshake + TransportHandshake;
    public static readonly TimeSpan PeerSetup = TransportHandshake + Authorization;
    public static readonly TimeSpan EstablishedIdle = TimeSpan.FromSeconds(15);
}

/// <summary>
/// Keeps the raw code, such as "session_replaced", so callers can branch on it, while Message holds
/// the text from ErrorText.
/// </summary>
public sealed class RemoteTakeoverException(string code) : IOException(RemoteAuthorization.ErrorText(code))
{
    public string Code { get; } = code;
}
