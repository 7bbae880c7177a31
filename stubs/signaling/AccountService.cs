// Stand-in for the account (sign-in) service: a plain replacement, not a sign-in service. It signs
// devices in to an account with a fresh Ed25519 key and ticket, gives each an IAccountSignaling
// whose hello the coordination stand-in can verify, and issues AccountRemotePermits from a
// controller device to an online host device of the same account.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using DrariLia.Core;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace DrariLia.Stubs;

public sealed class AccountService
{
    readonly ConcurrentDictionary<string, AccountDevice> devices = new();
    /// <summary>The latest permit from each controller to each host.</summary>
    readonly ConcurrentDictionary<(string Controller, string Host), AccountRemotePermit> permits = new();

    /// <summary>Whether a device is online at the coordination server; the server sets it.</summary>
    public Func<string, bool> Presence { get; set; } = _ => false;

    public static string HelloText(string audience, string nonce, string ticket) => $"DrariLiaAccount/3\n{audience}\n{nonce}\n{ticket}";

    public AccountDevice SignIn(string account)
    {
        var device = new AccountDevice(account);
        devices[device.DeviceId] = device;
        return device;
    }

    public AccountRemotePermit IssuePermit(AccountDevice controller, string hostDeviceId)
    {
        if (!controller.SignedIn || !devices.TryGetValue(hostDeviceId, out var host) || host.SignalingScope != controller.SignalingScope || host == controller)
            throw new IOException("This device cannot host a remote connection.");
        if (!Presence(hostDeviceId)) throw new IOException("This computer is offline.");
        var permit = new AccountRemotePermit(Guid.NewGuid().ToString(), hostDeviceId, controller.DeviceId, host.PublicKey,
            InternetIdentity.Encode(RandomNumberGenerator.GetBytes(32)), InternetIdentity.Encode(RandomNumberGenerator.GetBytes(32)),
            InternetIdentity.Encode(RandomNumberGenerator.GetBytes(32)), DateTimeOffset.UtcNow.AddMinutes(5).ToUnixTimeSeconds());
        permits[(controller.DeviceId, hostDeviceId)] = permit;
        return permit;
    }

    internal AccountDevice? Device(string ticket) => devices.Values.FirstOrDefault(d => d.Ticket == ticket && d.SignedIn);

    internal AccountRemotePermit? Permit(string controllerDeviceId, string hostDeviceId) =>
        permits.TryGetValue((controllerDeviceId, hostDeviceId), out var permit) && permit.ExpiresAt > DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? permit : null;
}

public sealed class AccountDevice : IAccountSignaling
{
    readonly Ed25519PrivateKeyParameters key = new(new SecureRandom());
    string[] ends = [];

    public AccountDevice(string account)
    {
        SignalingScope = account;
        var publicKey = key.GeneratePublicKey().GetEncoded();
        PublicKey = InternetIdentity.Encode(publicKey);
        DeviceId = InternetIdentity.Hash(publicKey);
    }

    public bool SignedIn { get; set; } = true;
    public string DeviceId { get; }
    public string PublicKey { get; }
    public string SignalingScope { get; }
    public string Ticket { get; } = InternetIdentity.Encode(RandomNumberGenerator.GetBytes(32));

    public Task<AccountSignalingHello> SignalingHello(string audience, string nonce) =>
        Task.FromResult(new AccountSignalingHello(PublicKey, RemoteAuthorization.Sign(key, AccountService.HelloText(audience, nonce, Ticket)), Ticket));

    public string[] LoadSignalingEnds() => ends;
    public void SaveSignalingEnds(string[] sessions) => ends = sessions;
}
