/*
 * These tests cover remote authorization. The host challenge is signed and verified with Ed25519
 * keys from BouncyCastle. A code reply is matched against its challenge and the current code
 * version. The signed text formats reject broken fields, and error codes map to texts.
 * TakeoverTests runs RemoteTakeoverHandshake over a loopback peer pair through the hello,
 * challenge, authorize and deny steps.
 */
using System.Text.Json.Nodes;
using DrariLia.Core;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace DrariLia.Core.Tests;

public class RemoteAuthorizationTests
{
    /// <summary>
    /// Nonce and HostNonce are two different encoded 32-byte values, so the tests can swap one for
    /// the other.
    /// </summary>
    static readonly string Nonce = RemoteAuthorization.Encode(new byte[32]);
    static readonly string HostNonce = RemoteAuthorization.Encode(Enumerable.Repeat((byte)9, 32).ToArray());

    /// <summary>
    /// Creates a fresh key on each call and signs the HostText built for the "production"
    /// environment and the given origin. The `with` expression then returns the challenge with that
    /// signature added.
    /// </summary>
    static (Ed25519PrivateKeyParameters Key, RemoteAuthWire Challenge) Signed()
    {
        var key = new Ed25519PrivateKeyParameters(new SecureRandom());
        var challenge = new RemoteAuthWire
        {
            HostDeviceID = "host-1", HostPublicKey = RemoteAuthorization.Encode(key.GeneratePublicKey().GetEncoded()),
            ConnectionNonce = Nonce, HostChallengeNonce = HostNonce, CodeVersion = 3
        };
        return (key, challenge with { Signature = RemoteAuthorization.Sign(key, RemoteAuthorization.HostText("production", "https://a.example", challenge)) });
    }

    [Fact]
    public void HostChallengeSignsAndVerifies()
    {
        var (_, challenge) = Signed();
        // Verification holds only when the environment, origin, key and expected connection nonce
        // all match the signed challenge.
        Assert.True(RemoteAuthorization.VerifyHost("production", "https://a.example", challenge, challenge.HostPublicKey!, Nonce));
        Assert.False(RemoteAuthorization.VerifyHost("staging", "https://a.example", challenge, challenge.HostPublicKey!, Nonce));
        // The expected nonce differs from the challenge's ConnectionNonce, so verification fails.
        Assert.False(RemoteAuthorization.VerifyHost("production", "https://a.example", challenge, challenge.HostPublicKey!, HostNonce));
        // CodeVersion is part of the signed text, so changing it breaks the signature.
        Assert.False(RemoteAuthorization.VerifyHost("production", "https://a.example", challenge with { CodeVersion = 4 }, challenge.HostPublicKey!, Nonce));
        var other = RemoteAuthorization.Encode(new Ed25519PrivateKeyParameters(new SecureRandom()).GeneratePublicKey().GetEncoded());
        // Swapping the public key both in the challenge and as the argument still fails, because
        // the signature came from the other key.
        Assert.False(RemoteAuthorization.VerifyHost("production", "https://a.example", challenge with { HostPublicKey = other }, other, Nonce));
        // A missing signature gives false instead of an exception.
        Assert.False(RemoteAuthorization.VerifyHost("production", "https://a.example", challenge with { Signature = null }, challenge.HostPublicKey!, Nonce));
    }

    [Fact]
    public void CodeMustMatchTheChallengeAndTheCurrentCode()
    {
        var challenge = new RemoteAuthWire { ConnectionNonce = Nonce, HostChallengeNonce = HostNonce, CodeVersion = 2 };
        var reply = challenge with { Code = "123456" };
        // A match needs equal nonces, the same code, and a CodeVersion equal to the current
        // version: here 2 matches 2, while 3 fails.
        Assert.True(RemoteAuthorization.MatchesCurrentCode(challenge, reply, "123456", 2));
        Assert.False(RemoteAuthorization.MatchesCurrentCode(challenge, reply, "123456", 3));
        Assert.False(RemoteAuthorization.MatchesCurrentCode(challenge, reply with { Code = "654321" }, "123456", 2));
        // The reply's HostChallengeNonce must equal the challenge's; replacing it with Nonce
        // fails.
        Assert.False(RemoteAuthorization.MatchesCurrentCode(challenge, reply with { HostChallengeNonce = Nonce }, "123456", 2));
        // A five-digit code is refused even when it equals the current code.
        Assert.False(RemoteAuthorization.MatchesCurrentCode(challenge, reply with { Code = "12345" }, "12345", 2));
    }

    [Fact]
    public void TextsRefuseBrokenFields()
    {
        // Joins a version line and the five fields with newline separators, in argument order.
        Assert.Equal("DrariLiaRemote/1\nprod\no\ns\nredeem\nx", RemoteAuthorization.RequestText("prod", "o", "s", "redeem", "x"));
        // A field containing a newline would break the line format, so it is refused.
        Assert.Throws<ArgumentException>(() => RemoteAuthorization.RequestText("prod", "o", "s", "redeem", "a\nb"));
        Assert.Throws<ArgumentException>(() => RemoteAuthorization.RequestText("prod", "", "s", "redeem"));
        // A too-short connection nonce makes HostText throw.
        Assert.Throws<ArgumentException>(() => RemoteAuthorization.HostText("p", "o", new RemoteAuthWire { ConnectionNonce = "short", HostChallengeNonce = HostNonce, CodeVersion = 1 }));
        // An unknown error code maps to the same generic text as the known code "unknown_code".
        Assert.Equal(RemoteAuthorization.ErrorText("anything"), RemoteAuthorization.ErrorText("unknown_code"));
        // HTTP 403 counts as an explicit denial, while 429 does not.
        Assert.True(RemoteAuthorization.ExplicitDenial(403));
        Assert.False(RemoteAuthorization.ExplicitDenial(429));
    }
}

public class TakeoverTests
{
    /// <summary>
    /// This ID is the handshake's own session, and hellos must name it as ReplacingSessionID.
    /// </summary>
    const string SessionId = "11111111-1111-1111-1111-111111111111";

    /// <summary>With cancelInAccept, the timeout's Cancel runs while accept is adopting the peer.</summary>
    static async Task<(RemoteTakeoverHandshake Handshake, DeskPeer Controller, Func<string, Task<DeskMessage>> Inbox)> Start(Action<RemoteAuthWire, RemoteAuthWire> validate, bool cancelInAccept = false)
    {
        var (host, controller) = await Peers.Pair();
        // Declared as null first so that the accept callback can capture the variable and call
        // Cancel on it.
        RemoteTakeoverHandshake handshake = null!;
        handshake = new RemoteTakeoverHandshake(host, SessionId,
            hello => new RemoteAuthWire { HostDeviceID = "host", ConnectionNonce = hello.ConnectionNonce, CodeVersion = 1 },
            validate,
            _ => Task.FromResult(new JsonObject { ["permit"] = "p" }),
            (permit, _) =>
            {
                if (cancelInAccept) handshake.Cancel();
                return Task.FromResult(permit["permit"]!.GetValue<string>() == "p");
            },
            _ => Task.CompletedTask);
        var inbox = Peers.Inbox(controller);
        // The inbox and the controller start before the handshake, so the controller is already
        // listening when the handshake begins.
        controller.Start();
        handshake.Start();
        return (handshake, controller, inbox);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task HelloChallengeAuthorizeAccept(bool cancelInAccept)
    {
        // The validator checks that the proof carries the same connection nonce as the
        // authorization. Completion must be true even when Cancel runs inside accept.
        var (handshake, controller, inbox) = await Start((authorization, proof) => Assert.Equal(proof.ConnectionNonce, authorization.ConnectionNonce), cancelInAccept);
        await controller.Send(new DeskMessage { Type = "accountHello", RemoteAuth = new() { ConnectionNonce = "n1", ReplacingSessionID = SessionId } });
        var challenge = await inbox("accountChallenge");
        Assert.Equal("host", challenge.RemoteAuth!.HostDeviceID);
        await controller.Send(new DeskMessage { Type = "accountAuthorize", RemoteAuth = new() { ConnectionNonce = "n1", Code = "123456" } });
        Assert.True(await handshake.Completion.WaitAsync(TimeSpan.FromSeconds(10)));
        controller.Dispose();
    }

    [Fact]
    public async Task UnknownReplacedSessionIsDeniedBusy()
    {
        var (handshake, controller, inbox) = await Start((_, _) => { });
        // A hello that names another session is denied with host_busy, and the denial echoes the
        // session the host actually has.
        await controller.Send(new DeskMessage { Type = "accountHello", RemoteAuth = new() { ReplacingSessionID = "other" } });
        var denied = await inbox("accountDenied");
        Assert.Equal("host_busy", denied.RemoteAuth!.ErrorCode);
        Assert.Equal(SessionId, denied.RemoteAuth.ReplacingSessionID);
        Assert.False(await handshake.Completion.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task FailedValidationCarriesItsCode()
    {
        // The validator throws, so the denial carries the exception's code and the matching
        // ErrorText, and Completion ends false.
        var (handshake, controller, inbox) = await Start((_, _) => throw new RemoteTakeoverException("code_changed"));
        await controller.Send(new DeskMessage { Type = "accountHello", RemoteAuth = new() { ReplacingSessionID = SessionId } });
        await inbox("accountChallenge");
        await controller.Send(new DeskMessage { Type = "accountAuthorize", RemoteAuth = new() { Code = "000000" } });
        var denied = await inbox("accountDenied");
        Assert.Equal("code_changed", denied.RemoteAuth!.ErrorCode);
        Assert.Equal(RemoteAuthorization.ErrorText("code_changed"), denied.Text);
        Assert.False(await handshake.Completion);
    }
}
